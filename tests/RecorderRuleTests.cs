/*
 * The rules the recorder rests on: the log lines LogFormat writes (and VoyageExport
 * reads back), IslandLandfalls' bookkeeping of which landfalls count, Plugin.AllowsPosition for
 * each recording area, the still check on timed readings, undo of the last mark, and the upgrade
 * of an old config's "Only while aboard" to a Recording area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ExampleHost;
using UnityEngine.StandIn;
using Xunit;
using static VoyageRecorder.Tests.RecorderTestLog;

namespace VoyageRecorder.Tests
{
    /// <summary>
    /// Most tests build a fresh host from TestWorld and play acts through it, while the pure cases
    /// call LogFormat, IslandLandfalls and the log reader directly.
    /// </summary>
    public class RecorderRuleTests
    {
        /// <summary>
        /// Lines are parsed with the same SimpleJson the reader uses, so each test checks what the
        /// written text holds, not the objects behind it.
        /// </summary>
        static Dictionary<string, object> Parse(string line) => SimpleJson.ParseObject(line);

        // --- the log lines ---

        [Fact]
        public void SessionLineCarriesKeysWorldPluginsClimateAndTerraAsObjects()
        {
            // Day 2, hour 6.5 and game id "abc123", with every optional part filled in so that
            // each one shows up as a nested object or array.
            string session = LogFormat.Session(2, 6.5, "abc123",
                new WorldInfo { Scrambled = true, Seed = 7, IslandOffsets = new[] { 12.3456, -900.0 } },
                new List<LoadedPlugin> { new LoadedPlugin { Guid = "g", Name = "N", Version = "1.0" } },
                new RecorderKeys { Record = "J", Location = "V", Marker = "V + LeftShift" },
                new ClimateInfo { Version = "1.1.0", YearLength = 120, CustomWinds = false, MaxWindSpeed = 12 },
                new TerraInfo { Seed = 5, Islands = { new TerraIsland { Id = "terra incognita kalo", Name = "kalo", Prefab = "reef", Yaw = 90, Lon = -4.25 } } });
            Dictionary<string, object> line = Parse(session);
            Dictionary<string, object> world = SimpleJson.Obj(line, "world");
            Dictionary<string, object> climate = SimpleJson.Obj(line, "climate");
            // One tuple compares four fields from four different objects at once: keys, world,
            // climate. The wind speed 12 reads back as the double 12.0.
            Assert.Equal(("V + LeftShift", "scrambled", false, 12.0),
                (Str(SimpleJson.Obj(line, "keys"), "marker"), Str(world, "kind"), SimpleJson.Bool(climate, "customWinds").Value, Num(climate, "maxWindSpeed")));
            // The offset 12.3456 comes back as 12.35, so offsets are written rounded to two
            // decimals, while -900.0 passes through unchanged.
            Assert.Equal(new object[] { 12.35, -900.0 }, SimpleJson.Arr(world, "islandOffsets"));
            Assert.Equal("g", Str((Dictionary<string, object>)Assert.Single(SimpleJson.Arr(line, "plugins")), "guid"));
            var island = (Dictionary<string, object>)Assert.Single(SimpleJson.Arr(SimpleJson.Obj(line, "terraIncognita"), "islands"));
            Assert.Equal(("reef", 90.0, -4.25), (Str(island, "prefab"), Num(island, "yaw"), Num(island, "lon")));

            // The voyage board's reader takes the game, world, plugins and Terra Incognita back.
            VoyageExport.ParsedLog log = VoyageExport.ParseJsonl(session);
            // The same text goes through VoyageExport, so writer and reader must agree on key
            // names. One plugin comes back, and Terra Incognita's seed 5 returns as a number.
            Assert.Equal(("abc123", "scrambled", 1, 5.0),
                (log.GameId, Str(log.World, "kind"), log.Plugins.Count, Num(log.TerraIncognita, "seed")));
        }

        /// <summary>
        /// With no game id, world, keys or Terra Incognita given, those keys are left out entirely
        /// rather than written as nulls.
        /// </summary>
        [Fact]
        public void SessionLineLeavesOutWhatIsNotKnown()
        {
            var line = Parse(LogFormat.Session(1, 12, null, plugins: new List<LoadedPlugin>(), climate: new ClimateInfo()));
            // Assert.Equal compares the key sequences in order, so this also pins the order the
            // parser yields the written keys in. An empty plugins list and a climate with nothing
            // set are still written, as an empty array and an empty object.
            Assert.Equal(new[] { "type", "utc", "day", "hour", "plugins", "climate" }, line.Keys);
            Assert.Empty(SimpleJson.Arr(line, "plugins"));
            Assert.Empty(SimpleJson.Obj(line, "climate"));
        }

        [Fact]
        public void PositionLineWritesTheAnemometersWindSpeedForTheReader()
        {
            // A wind speed of 5.04 is written as 5, and the reader's point carries the same 5.0.
            string position = LogFormat.Position(new Reading { Day = 1, Hour = 12, Lat = 31, Lon = -4.9, WindSpeed = 5.04 });
            Assert.Equal(5, Num(Parse(position), "windSpeed"));
            Assert.Equal(5.0, Assert.Single(VoyageExport.ParseJsonl(position).Points).WindSpeed);
        }

        [Fact]
        public void FixLineCarriesToolPositionErrorNavigatorSkyAndTheReading()
        {
            // The fix's own latitude (31.25) differs from its reading's (31.21). That tells the
            // navigator's answer apart from the true place nested under "reading".
            var line = Parse(LogFormat.Fix(new NavigatorFix
            {
                Day = 2, Hour = 5.5, Tool = "sextant", Lat = 31.25, Error = 0.5, Navigator = "Ada", Sky = "dawn twilight",
                Details = new Reading { Day = 2, Hour = 5.5, Lat = 31.21, Lon = -4.93, Boat = "Dhow" }
            }));
            Assert.Equal(("fix", "sextant", 31.25, 0.5, "Ada", "dawn twilight"),
                (Str(line, "type"), Str(line, "tool"), Num(line, "lat"), Num(line, "error"), Str(line, "navigator"), Str(line, "sky")));
            // A fix states only a latitude, so no top-level lon is written, though the nested
            // reading keeps its lon.
            Assert.False(line.ContainsKey("lon"));
            var reading = SimpleJson.Obj(line, "reading");
            Assert.Equal((31.21, -4.93, "Dhow"), (Num(reading, "lat"), Num(reading, "lon"), Str(reading, "boat")));
            // The nested reading is the bare reading object, without the "type" a position line
            // carries.
            Assert.False(reading.ContainsKey("type"));
        }

        /// <summary>
        /// 31.13 is 0.12 from 31.25 and 0.13 from 31.0, so it goes up. -4.9 is 0.1 from -5.0 and
        /// 0.15 from -4.75, so it goes down.
        /// </summary>
        [Theory]
        [InlineData(31.13, 31.25)]
        [InlineData(-4.9, -5.0)]
        public void QuarterDegreeRoundsToTheNearestQuarter(double degrees, double rounded) =>
            Assert.Equal(rounded, LogFormat.QuarterDegree(degrees));

        /// <summary>
        /// A null method gives a null name rather than throwing.
        /// </summary>
        [Theory]
        [InlineData("DeadReckoning", "dead-reckoning")]
        [InlineData("Sextant", "sextant")]
        [InlineData(null, null)]
        public void ToolNameIsLowerCaseWithDashesBetweenWords(string method, string name) =>
            Assert.Equal(name, LogFormat.ToolName(method));

        /// <summary>
        /// The expected errors are 1.0 at skill 0, 0.5 at skill 2 and 0.125 at skill 20.
        /// </summary>
        [Theory]
        [InlineData(0, 1.0)]
        [InlineData(2, 0.5)]
        [InlineData(20, 0.125)]
        public void NavigatorErrorShrinksWithSkillDownToTheQuarterDegreeFloor(int skill, double error) =>
            Assert.Equal(error, LogFormat.NavigatorError(skill));

        /// <summary>
        /// An elevation of exactly 0 already counts as day. For the same twilight band, hour 5
        /// reads as dawn and hour 12 as dusk, so the hour picks the side. Fog appends " fog" to the
        /// label.
        /// </summary>
        [Theory]
        [InlineData(-10, 3, false, "night")]
        [InlineData(-6, 5, false, "dawn twilight")]
        [InlineData(-0.5, 12, false, "dusk twilight")]
        [InlineData(0, 18, false, "day")]
        [InlineData(30, 12, true, "day fog")]
        public void SkyTimeLabelNamesTheSkyBySunElevation(double elevation, double hour, bool fog, string label) =>
            Assert.Equal(label, LogFormat.SkyTimeLabel(elevation, hour, fog));

        /// <summary>
        /// Only the native landfall's numeric id 9 reaches VisitedIslands. The Terra Incognita
        /// landfall, whose id is a name, is left out.
        /// </summary>
        [Fact]
        public void LandfallLinesReadBackAsVisitedIslandsWhenNumbered()
        {
            string native = LogFormat.Landfall(new LandfallVisit { Day = 1, Hour = 12, Source = "native", IslandId = "9" });
            string terra = LogFormat.Landfall(new LandfallVisit { Day = 1, Hour = 13, Source = "terra-incognita", IslandId = "terra incognita kalo" });
            Assert.Equal(new[] { 9 }, VoyageExport.ParseJsonl(native + terra).VisitedIslands);
        }

        // --- IslandLandfalls ---

        // Steps: reset, rebase, off (afloat), shallows, or a look at an island underfoot by its
        // number ("m" before it for a Location key press). Each look gives 1 when it is a landfall,
        // which is then recorded as the plugin does, else 0.
        [Theory]
        [InlineData("reset 1 1", "00")]              // the first island after a reset is a baseline
        [InlineData("off 2 2 2", "010")]             // a new island counts on its second look in a row, once
        [InlineData("off 2 3 2 3", "0000")]          // two islands in turn never confirm
        [InlineData("reset m1 m1", "10")]            // a Location press reports the baseline island, once
        [InlineData("off 2 2 shallows 2", "010")]    // wading keeps the island: no new landfall
        [InlineData("off 2 shallows 2 2", "001")]    // ...but forgets one seen once
        [InlineData("off 2 2 off 2 2", "0101")]      // leaving and coming back is a new landfall
        [InlineData("off 2 2 rebase 2 m2", "0100")]  // a rebaseline does not report the visit again
        public void LandfallsCountFromTheLooksAtTheIslandUnderfoot(string steps, string reported)
        {
            // One tracker for the whole step string, so each step sees the state the earlier ones
            // left.
            IslandLandfalls visits = new IslandLandfalls();
            string said = "";
            foreach (string step in steps.Split(' '))
            {
                if (step == "reset") visits.Reset();
                else if (step == "rebase") visits.Rebaseline();
                else if (step == "off") visits.ObserveOffIsland();
                else if (step == "shallows") visits.ObserveShallows();
                else
                {
                    // Any step word not handled above falls through to int.Parse, so a mistyped
                    // step word throws and fails the case.
                    int island = int.Parse(step.TrimStart('m'));
                    bool landfall = visits.ObserveIsland(island, step[0] == 'm');
                    // Recorded is called only after a reported landfall, as the plugin does. Later
                    // looks therefore see the island as already recorded.
                    if (landfall) visits.Recorded(island, 0, 0);
                    said += landfall ? "1" : "0";
                }
            }
            Assert.Equal(reported, said);
        }

        /// <summary>
        /// The landing is stored as (2.92, 28.11) for island 27, and each check asks against a
        /// threshold of 0.03.
        /// </summary>
        [Fact]
        public void FarFromLandingOnlyMeasuresFromThisStaysLanding()
        {
            IslandLandfalls visits = new IslandLandfalls();
            visits.Recorded(27, 2.92, 28.11);
            // 0.02 off in one coordinate is within 0.03, so the walker is still at the landing.
            Assert.False(visits.FarFromLanding(27, 2.94, 28.11, 0.03));
            Assert.True(visits.FarFromLanding(27, 2.95, 28.13, 0.03));
            // Island 26 never had a landing recorded, so nothing counts as far from it.
            Assert.False(visits.FarFromLanding(26, 2.95, 28.13, 0.03));
            visits.ObserveOffIsland();
            // After ObserveOffIsland the stay has ended, and the same far point no longer counts
            // against island 27.
            Assert.False(visits.FarFromLanding(27, 2.95, 28.13, 0.03));
        }

        [Theory]
        [InlineData("walk 28.11 2.92", "walk 28.11 2.965", 2)]    // Kicia Bay has islets: 0.045° on is another landfall
        [InlineData("walk 28.11 2.92", "walk 28.11 2.94", 1)]     // 0.02° on is the same landing
        [InlineData("walk 31.08 -4.89", "walk 31.08 -4.845", 1)]  // Gold Rock City has none
        public void AWalkToAnIsletFarFromTheLandingIsAnotherLandfall(string landing, string walk, int landfalls)
        {
            // Recording is started so the landfalls are written. The first wait 7 leaves time for
            // the two looks in a row a landfall needs.
            Host host = TestWorld.Fresh();
            host.PlayAll("press J\n" + landing + "\nwait 7");
            Assert.Single(host.Typed("landfall"));
            host.PlayAll(walk + "\nwait 7");
            Assert.Equal(landfalls, host.Typed("landfall").Count);
        }

        // --- Plugin.AllowsPosition ---

        [Theory]
        [InlineData("Anywhere", "swim", false, true)]
        [InlineData("AboardOnly", "", false, true)]
        [InlineData("AboardOnly", "ashore 1", false, false)]
        [InlineData("AboardOnly", "ashore 1", true, true)]
        [InlineData("AshoreOnly", "", true, false)]
        [InlineData("AshoreOnly", "ashore 1", false, true)]
        [InlineData("AshoreOnly", "ashore 1\nsleep tavern", false, true)]
        [InlineData("AshoreOnly", "ashore 1\nsleep tavern", true, false)]
        public void AllowsPositionFollowsTheRecordingArea(string area, string acts, bool manual, bool allowed)
        {
            // An empty acts string plays nothing, leaving the player aboard the starting boat.
            Host host = TestWorld.Fresh();
            host.PlayAll(acts);
            // The area name is parsed into the plugin's enum, so every name in the data must match
            // a member exactly. The current boat and the manual flag are passed as the plugin
            // would pass them.
            Assert.Equal(allowed, Plugin.AllowsPosition((Plugin.RecordingArea)Enum.Parse(typeof(Plugin.RecordingArea), area),
                GameState.currentBoat, manual));
        }

        // --- the still check ---

        [Theory]
        [InlineData(0.001, 0)]   // 9 m
        [InlineData(0.0012, 1)]  // 10.8 m
        public void TimedReadingIsSkippedWhenStill(double north, int written)
        {
            // The boat sails a little north of the start and stays there past one timed interval.
            // Only the distance from the start reading decides whether the timed reading is
            // written.
            Host host = TestWorld.Fresh();
            // InvariantCulture keeps a dot as the decimal separator in the act text, whatever the
            // machine's culture.
            host.PlayAll("press J\nsail " + (Host.StartLat + north).ToString(CultureInfo.InvariantCulture) + " -4.8672\nwait 61");
            // Timed readings are the position lines with no event, hence the count of nulls.
            Assert.Equal(written, Events(host).Count(e => e == null));
        }

        [Fact]
        public void NamedEventsAreWrittenHoweverStill()
        {
            Host host = TestWorld.Fresh();
            // Nothing moves between these acts, yet start, mark, sleep, wake, race start and stop
            // are each written once, in the order played.
            host.PlayAll("press J\npress V\nsleep\nwake\npress LeftShift V\nclick Race start\npress J");
            Assert.Equal(new[] { "start", "mark", "sleep", "wake", "race-start", "stop" }, Events(host));
        }

        // --- undo ---

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 1)]
        public void UndoPutsTheStillBaselineBackToBeforeTheMark(bool undo, int timed)
        {
            // The mark at the sailed place becomes the new still baseline. Without undo, the wait
            // finds no movement since it and writes no timed reading.
            Host host = TestWorld.Fresh();
            host.PlayAll("press J\nsail 31.00 -4.90\npress V");
            // Undoing the mark restores the start position as the baseline, so the boat now counts
            // as moved and one timed reading follows.
            if (undo) host.PlayAll("press LeftShift V\nclick Undo location");
            host.Play("wait 61");
            Assert.Equal(timed, Events(host).Count(e => e == null));
        }

        [Fact]
        public void ASecondUndoHasNothingToTakeBack()
        {
            Host host = TestWorld.Fresh();
            // Two marks are made and one is undone, then the menu is reopened. The earlier mark is
            // not offered, so undo reaches back one mark only.
            host.PlayAll("press V\npress V\npress LeftShift V\nclick Undo location\npress LeftShift V");
            Assert.DoesNotContain(Driver.DrawnTexts, text => text.StartsWith("Undo", StringComparison.Ordinal));
            host.Play("click Cancel");
            // Only the single undo line is written; Cancel closes the menu without writing.
            Assert.Single(host.Typed("undo"));
        }

        // --- the config upgrade ---

        [Theory]
        [InlineData("Only while aboard = true", "AboardOnly")]
        [InlineData("", "Anywhere")]
        [InlineData("Only while aboard = true\nRecording area = AshoreOnly", "AshoreOnly")]
        public void AnOldOnlyWhileAboardPicksTheStartingRecordingArea(string stored, string area)
        {
            // A unique temp file per case keeps the cases apart, and the finally block removes it.
            string path = Path.Combine(Path.GetTempPath(), "recorder-" + Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, "[Recording]\n" + stored + "\n");
            try
            {
                // BindRecordingArea is private static and is reached by reflection. If it is
                // renamed, bind is null and Invoke throws.
                MethodInfo bind = typeof(Plugin).GetMethod("BindRecordingArea", BindingFlags.NonPublic | BindingFlags.Static);
                // The ConfigFile is opened with saveOnInit true on the prepared file, so the old
                // key is read exactly as a player's stored config would be.
                ConfigEntryBase entry = (ConfigEntryBase)bind.Invoke(null, new object[] { new ConfigFile(path, true) });
                // An explicit Recording area wins over the old aboard key, and a file with neither
                // falls back to Anywhere.
                Assert.Equal(area, entry.BoxedValue.ToString());
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}

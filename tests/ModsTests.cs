/*
 * The mods the recorder reads, each once through the plugin as the
 * stand-in loader created it: Scrambled Seas' mission hints and the capitals' island hints,
 * Virtual Crew's navigator fixes and the sidecar track, Climate's settings, Windicators' wind
 * scale, and the scrambled world with Terra Incognita's islands. Then the rules they rest on: the
 * hint kinds, the heading points and coordinate precision, what a sighting carries, a mod present
 * without the members the plugin reflects on, and a world that can't be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace VoyageRecorder.Tests
{
    /// <summary>
    /// Each test builds a fresh world with TestWorld.Fresh and drives it with PlayAll script lines.
    /// It reads back the written JSON lines by type through Typed and compares several fields as
    /// one tuple, so a failure shows all of them together.
    /// </summary>
    public class ModsTests
    {
        /// <summary>
        /// A prefix for PlayAll "set" commands that change a Scrambled Seas setting in its Settings
        /// section; the tests append "Name = value" to it.
        /// </summary>
        const string Seas = "set @com.nandbrew.scrambledseas Settings/";

        /// <summary>
        /// Returns null when the line has no such number, which is what the Assert.Null checks on
        /// left-out fields rely on.
        /// </summary>
        static double? Num(Dictionary<string, object> line, string key) => SimpleJson.Num(line, key);

        /// <summary>
        /// Globe coordinates of a transform; the tests compare z with latitudes (approxLat,
        /// offsetLat) and x with longitudes.
        /// </summary>
        static Vector3 Globe(Transform at) => FloatingOriginManager.instance.GetGlobeCoords(at);

        [Fact]
        public void MissionHintsFollowScrambledSeasOncePerRouteASession()
        {
            var host = TestWorld.Fresh();
            // The second, identical "missions 1 4" in the same session must not add a line, hence
            // Assert.Single below.
            host.PlayAll("scramble 12345\nmissions 1 4\nmissions 1 4");
            // Albacore Town lies a little north of east of Gold Rock City, 25 miles off.
            var heading = Assert.Single(host.Typed("mission"));
            Assert.Equal(("Gold Rock City", "Albacore Town"), (SimpleJson.Str(heading, "origin"), SimpleJson.Str(heading, "destination")));
            // Heading 90 with 8 points is east: on an eight-point rose a bearing a little north of
            // east rounds to the 90-degree point.
            Assert.Equal((90.0, 8.0, 25.0), (Num(heading, "heading"), Num(heading, "points"), Num(heading, "miles")));
            // A heading hint carries no coordinates.
            Assert.Null(Num(heading, "approxLat"));

            // The hint kind becomes coordinates with 2 decimals, and the distance is hidden. Route
            // 4 to 1 is not yet written this session, so a second hint line follows.
            host.PlayAll(Seas + "Destination Hint = Coords\n" + Seas + "Coordinate precision = 2\n" +
                Seas + "Hide mission distance = true\nmissions 4 1");
            var coords = host.Typed("mission").Last();
            Vector3 goldRock = Globe(host.PortOf(1).transform);
            // The destination of route 4 to 1 is port 1, Gold Rock City, so the expected values
            // are its globe z and x rounded to 2 places, with decimals 2.
            Assert.Equal((Math.Round(goldRock.z, 2), Math.Round(goldRock.x, 2), 2.0),
                (Num(coords, "approxLat").Value, Num(coords, "approxLon").Value, Num(coords, "decimals").Value));
            // A coordinate hint leaves out the heading, and "Hide mission distance" leaves out the
            // miles.
            Assert.Null(Num(coords, "heading"));
            Assert.Null(Num(coords, "miles"));

            // A new session writes a route again.
            host.PlayAll("load 1\nmissions 1 4");
            // Loading slot 1 begins a new session, so route 1 to 4 is written again: two earlier
            // lines plus this one make 3.
            Assert.Equal(3, host.Typed("mission").Count);
        }

        [Fact]
        public void CapitalsHintAtTheirPortlessIslandsAndSecretOnesOnlyWithThatSetting()
        {
            var host = TestWorld.Fresh();
            // With island hints at capitals on, these two missions commands yield the first two
            // capital hint lines.
            host.PlayAll("set Details/Island hints at capitals = true\nmissions 1 4\nmissions 4 1");
            Assert.Equal(new[] { "Isle of Clear Mind", "Lion's Fang" }, Capital(host));
            host.PlayAll("set Details/Secret island hints = true\nmissions 1 4");
            // The earlier names stay first; the secret island setting adds Eleann Island and
            // Saffron after them.
            Assert.Equal(new[] { "Isle of Clear Mind", "Lion's Fang", "Eleann Island", "Saffron" }, Capital(host));
            // Without Scrambled Seas' hint the bearing is given in 32 points.
            Assert.All(host.Typed("mission"), hint => Assert.Equal(32.0, Num(hint, "points")));
        }

        /// <summary>
        /// Keeps the mission lines whose source is "capital", in the order written, and returns
        /// their destination names.
        /// </summary>
        static IEnumerable<string> Capital(ExampleHost.Host host) => host.Typed("mission")
            .Where(hint => SimpleJson.Str(hint, "source") == "capital").Select(hint => SimpleJson.Str(hint, "destination"));

        [Fact]
        public void NavigatorFixesAreWrittenAndPositionsGoToTheSidecarThatLoadCurrentLogMerges()
        {
            var host = TestWorld.Fresh();
            // "press J" opens the session, "fix" takes the navigator's reading, the sail and the
            // 61-unit wait allow a timed position, and "press V" writes a manual mark.
            host.PlayAll("set Recording/Navigator fixes = true\npress J\nfix\nsail 31.00 -4.95\nwait 61\npress V");

            // Ines (Intelligence 4) reads to the quarter degree, a quarter degree off at most.
            var fix = Assert.Single(host.Typed("fix"));
            Assert.Equal(("dead-reckoning", "Ines", 0.25), (SimpleJson.Str(fix, "tool"), SimpleJson.Str(fix, "navigator"), Num(fix, "error").Value));
            // A latitude times 4 with no fractional part is a multiple of 0.25, the navigator's
            // quarter-degree resolution.
            Assert.Equal(0, Num(fix, "lat").Value * 4 % 1);
            // The reading object keeps the unrounded latitude, checked to five places, next to the
            // rounded lat.
            Assert.Equal(31.02, SimpleJson.Num(SimpleJson.Obj(fix, "reading"), "lat").Value, 5);

            // The main log holds only the manual mark; timed positions go to the track sidecar,
            // which gets its own session line.
            Assert.Equal(new[] { "mark" }, host.Typed("position", "slot1.jsonl").Select(p => SimpleJson.Str(p, "event")));
            Assert.Equal(new[] { "start", null }, host.Typed("position", "slot1.track.jsonl").Select(p => SimpleJson.Str(p, "event")));
            Assert.Single(host.Typed("session", "slot1.track.jsonl"));
            // LoadCurrentLog merges both files: the sidecar's start and timed point come before
            // the mark from the main log.
            Assert.Equal(new[] { "start", null, "mark" }, host.Plugin.LoadCurrentLog().Points.Select(p => p.Event));
        }

        [Fact]
        public void ClimateIsInTheSessionLineAndAChangeWritesAClimateLine()
        {
            var host = TestWorld.Fresh();
            // The Climate setting changes after the session line is written, so the session keeps
            // the old maximum (12) and a climate line records 20.
            host.PlayAll("press J\nset @com.pridalio.climate Wind Settings/Maximum Trade Wind Speed = 20");
            var climate = SimpleJson.Obj(Assert.Single(host.Typed("session")), "climate");
            // These are the values read from Climate when the session began: its version, a year
            // length of 120, custom winds on, and a maximum wind speed of 12.
            Assert.Equal(("1.1.0", 120.0, true, 12.0), (SimpleJson.Str(climate, "version"), Num(climate, "yearLength").Value,
                SimpleJson.Bool(climate, "customWinds").Value, Num(climate, "maxWindSpeed").Value));
            var changed = SimpleJson.Obj(Assert.Single(host.Typed("climate")), "climate");
            Assert.Equal((120.0, 20.0), (Num(changed, "yearLength").Value, Num(changed, "maxWindSpeed").Value));
        }

        [Theory]
        [InlineData(false, 5.0)]
        [InlineData(true, 9.7)]
        public void WindSpeedIsOnTheAnemometersScale(bool knots, double windSpeed)
        {
            var host = TestWorld.Fresh();
            // A wind of 5 of the game's units, 9.7 knots.
            Wind.currentWind = new Vector3(4f, 0f, -3f);
            // With Windicators' Knots Conversion on, windSpeed is given in knots. windKnots is 9.7
            // in both cases.
            host.PlayAll("set @com.nandbrew.Windicators Settings/Knots Conversion = " + knots + "\npress V");
            var mark = Assert.Single(host.Typed("position"));
            Assert.Equal((windSpeed, 9.7), (Num(mark, "windSpeed").Value, Num(mark, "windKnots").Value));
        }

        [Fact]
        public void ScrambledWorldAndTerraIslandsAreRecordedWithOffsetsAndLandfalls()
        {
            var host = TestWorld.Fresh();
            // The script seeds the scrambled world with 12345 and Terra Incognita with 4242, opens
            // the session, moors at port 4 and goes ashore there; the port and landfall lines are
            // checked after the wait.
            host.PlayAll("scramble 12345\nterra 4242\npress J\nmoor 4\nashore 4\nwait 7");
            var session = Assert.Single(host.Typed("session"));
            var world = SimpleJson.Obj(session, "world");
            Assert.Equal(("scrambled", 12345.0), (SimpleJson.Str(world, "kind"), Num(world, "seed").Value));
            // The scrambled world lists 90 island offsets.
            Assert.Equal(90, SimpleJson.Arr(world, "islandOffsets").Count);
            Assert.False(string.IsNullOrEmpty(SimpleJson.Str(world, "layout")));
            var terra = SimpleJson.Obj(session, "terraIncognita");
            Assert.Equal(4242.0, Num(terra, "seed"));
            var islands = SimpleJson.Arr(terra, "islands").Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(3, islands.Count);

            // Albacore Town's port and landfall carry the island's offset, in degrees.
            Vector3 moved = global::ScrambledSeas.Main.saveContainer.islandOffsets[3];
            var port = Assert.Single(host.Typed("port"));
            var landfall = Assert.Single(host.Typed("landfall"));
            foreach (var line in new[] { port, landfall })
            {
                // Dividing world units by 9000 gives degrees, z for latitude and x for longitude;
                // for example a z shift of 4500 is 0.5 degrees. The comparison is to six places.
                Assert.Equal(moved.z / 9000.0, Num(line, "offsetLat").Value, 6);
                Assert.Equal(moved.x / 9000.0, Num(line, "offsetLon").Value, 6);
            }

            string name = SimpleJson.Str(islands[0], "name");
            // Goes ashore on the first generated island, by the name the session line listed.
            host.PlayAll("ashore " + name + "\nwait 7");
            var generated = host.Typed("landfall").Last();
            // The landfall on a generated island has source "terra-incognita" and copies the name,
            // prefab and yaw from the session's island list.
            Assert.Equal(("terra-incognita", name, SimpleJson.Str(islands[0], "prefab"), Num(islands[0], "yaw")),
                (SimpleJson.Str(generated, "source"), SimpleJson.Str(generated, "name"), SimpleJson.Str(generated, "prefab"), Num(generated, "yaw")));
            // Generated islands have no scrambled offset.
            Assert.Null(Num(generated, "offsetLat"));
        }

        // --- the rules ---

        // A mission's hint follows Scrambled Seas' kind; a capital's falls back to a 32-point bearing.
        [Theory]
        [InlineData("Heading", "heading 8", "heading 8")]
        [InlineData("Coords", "coords 1", "coords 1")]
        [InlineData("Landmark", null, "heading 32")]
        public void HintKindDecidesWhatMissionAndCapitalHintsCarry(string kind, string mission, string capital)
        {
            var host = TestWorld.Fresh();
            host.PlayAll("scramble 12345\n" + Seas + "Destination Hint = " + kind);
            // Hint can return no value; for the Landmark kind the expected mission result is null.
            MissionHint? hint = Discoveries.Hint(new Mission(host.PortOf(1), host.PortOf(4)), 1, 12);
            Assert.Equal(mission, hint.HasValue ? Carries(hint.Value) : null);
            // The first capital hint from port 1 falls back to a 32-point heading when the kind is
            // Landmark.
            Assert.Equal(capital, Carries(Discoveries.CapitalHints(host.PortOf(1), 1, 12, false)[0]));
        }

        /// <summary>
        /// Heading is tested first, so a hint with both a heading and coordinates would read as
        /// "heading".
        /// </summary>
        static string Carries(MissionHint hint) =>
            hint.Heading.HasValue ? "heading " + hint.Points : hint.ApproxLat.HasValue ? "coords " + hint.Decimals : "nothing";

        [Theory]
        [InlineData("Number of ordinal directions", 4, "heading 4")]
        [InlineData("Number of ordinal directions", 12, "heading 32")]
        [InlineData("Coordinate precision", 3, "coords 3")]
        [InlineData("Coordinate precision", 9, "coords 6")]
        [InlineData("Coordinate precision", -1, "coords 0")]
        public void HeadingPointsAre4Or8Or16Else32AndPrecisionIsClampedTo0To6(string setting, int value, string carries)
        {
            var host = TestWorld.Fresh();
            // The hint kind is set to match the setting under test; otherwise that setting would
            // not show in the hint.
            string kind = setting.StartsWith("Coordinate") ? "Coords" : "Heading";
            host.PlayAll("scramble 12345\n" + Seas + "Destination Hint = " + kind + "\n" + Seas + setting + " = " + value);
            MissionHint hint = Discoveries.Hint(new Mission(host.PortOf(1), host.PortOf(4)), 1, 12).Value;
            Assert.Equal(carries, Carries(hint));
            // A coordinate hint's latitude is Albacore Town's globe z rounded to the clamped
            // decimals; for example, a setting of 9 rounds to 6 places.
            if (hint.ApproxLat.HasValue)
                Assert.Equal(Math.Round(Globe(host.PortOf(4).transform).z, hint.Decimals.Value), hint.ApproxLat.Value);
        }

        [Theory]
        [InlineData("Sextant", true, false)]
        [InlineData("Chronometer", false, true)]
        public void AFixCarriesOnlyWhatTheSightingTook(string method, bool lat, bool lon)
        {
            var host = TestWorld.Fresh();
            // A Sextant sighting gives a latitude only, and a Chronometer sighting a longitude
            // only.
            host.PlayAll("set Recording/Navigator fixes = true\npress J\nfix " + method);
            var fix = Assert.Single(host.Typed("fix"));
            Assert.Equal((lat, lon), (Num(fix, "lat").HasValue, Num(fix, "lon").HasValue));
        }

        [Fact]
        public void NavigatorPatchOnAnAssemblyWithoutVirtualCrewsTypesLogsAndBindsNothing()
        {
            TestWorld.Fresh();
            // Bind is a private static method on a private nested type, so it is reached through
            // reflection.
            MethodInfo bind = typeof(Plugin).GetNestedType("NavigatorReadingPatch", BindingFlags.NonPublic)
                .GetMethod("Bind", BindingFlags.Static | BindingFlags.NonPublic);
            TextWriter console = Console.Out;
            var output = new StringWriter();
            object bound;
            // Console output is redirected to capture Bind's message. The finally block restores
            // it even if Invoke throws.
            Console.SetOut(output);
            try
            {
                // The test assembly does not hold Virtual Crew's types, so Bind finds none of the
                // members it needs.
                bound = bind.Invoke(null, new object[] { typeof(ModsTests).Assembly });
            }
            finally
            {
                Console.SetOut(console);
                // Bind keeps the members it looked up, here none: look up Virtual Crew's again for later tests.
                bind.Invoke(null, new object[] { typeof(global::SailwindVirtualCrew.VirtualCrewManager).Assembly });
            }
            // A null result means nothing was bound.
            Assert.Null(bound);
            Assert.Contains("Virtual Crew was found, but not the parts navigator fixes need", output.ToString());
        }

        [Fact]
        public void AWorldThatCantBeReadIsLeftOutOfTheSessionLine()
        {
            var host = TestWorld.Fresh();
            // Scrambled Seas on, but without its save container.
            global::ScrambledSeas.Main.pluginEnabled = true;
            global::ScrambledSeas.Main.saveContainer = null;
            Assert.Null(Discoveries.World());
            host.PlayAll("press J\nmoor 4");
            var session = Assert.Single(host.Typed("session"));
            // The session line leaves the world key out instead of writing null, but still lists
            // the plugins.
            Assert.False(session.ContainsKey("world"));
            Assert.True(session.ContainsKey("plugins"));
            // Nor can an island's offset be known.
            Assert.False(Assert.Single(host.Typed("port")).ContainsKey("offsetLat"));
        }
    }
}

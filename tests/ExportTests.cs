/*
 * The rules the board rests on, on small inline recordings: VoyageExport's race range and
 * run validation, the track anchors a stretch is chosen between, the waypoints a new race is
 * drafted from, the course JSON and its messages, the world keys, the merge of a sidecar log; and
 * ChartPreview drawing the markers it is given and leaving secrets out unless spoilers are shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;
using static VoyageRecorder.SimpleJson;
using Cat = VoyageRecorder.ChartroomCatalog;
using ParsedLog = VoyageRecorder.VoyageExport.ParsedLog;
using Place = VoyageRecorder.ChartroomCatalog.CoursePlace;
using Stop = VoyageRecorder.VoyageExport.CourseStopInput;

namespace VoyageRecorder.Tests
{
    /// <summary>
    /// Tests VoyageExport and ChartPreview on recordings written as JSONL text and parsed by
    /// VoyageExport.ParseJsonl, so each test goes through the same parser as a saved log. Session,
    /// Pos and Visit write one line each. Track turns a string into one reading per character at
    /// the course places S, A, B and F, which Course arranges as start, two checkpoints and finish.
    /// Chart tests render 120 by 80 images and either search the bytes for a marker colour or
    /// compare two renders byte for byte.
    /// </summary>
    public class ExportTests
    {
        /// <summary>
        /// The ten settings besides kind that WorldKey hashes; the live-world test sets the same
        /// values on a WorldInfo.
        /// </summary>
        const string Scrambled12345 = "{\"kind\":\"scrambled\",\"seed\":12345,\"islandSpread\":10,\"minArchipelagoSeparation\":60," +
            "\"minIslandSeparation\":5,\"lonMin\":-12,\"lonMax\":30,\"latMin\":26,\"latMax\":46,\"borderExpander\":20,\"scrambler\":3}";
        // The key the site lists that world under.
        const string Key12345 = "ss-5d1d23041db8ebe3";

        // --- race range and validation, on tracks written one point a character ---

        // Course places on one parallel, half a degree apart, each reached within 7 nm (0.05 degrees).
        static readonly Place S = At("S", 10), A = At("A", 10.5), B = At("B", 11), F = At("F", 11.5);

        [Theory]
        [InlineData("S.F", false, 0, 2)]
        [InlineData("S.FS.F.", false, 3, 5)]     // the latest finish, and the latest start before it
        [InlineData(">.|>..|.", false, 3, 6)]    // recorded marks: the last start and the last finish after it
        [InlineData("S>..F", false, 1, 4)]       // a recorded start wins over the course's places; no finish runs to the end
        [InlineData("S..", false, -1, -1)]       // never finished
        [InlineData(".FS", false, -1, -1)]       // no start before the finish
        [InlineData("S.F", true, -1, -1)]        // an any-start course is found only by its marks
        public void RaceRangeIsTheLastRecordedOrSailedStartToFinish(string track, bool anyStart, int from, int to)
        {
            // The course is ordered from S to F. For "S.FS.F.", S is at 0 and 3 and F at 2 and 5:
            // the latest finish is 5 and the latest start before it is 3.
            bool found = VoyageExport.FindRaceRange(Track(track), Course(true, anyStart), out int fromIndex, out int toIndex);
            Assert.Equal(from >= 0, found);
            // Indices are checked only when a range is found.
            if (found) Assert.Equal((from, to), (fromIndex, toIndex));
        }

        [Theory]
        [InlineData("SABF", true, "Valid run (2/2 checkpoints reached)")]
        [InlineData("SBAF", true, "Missing checkpoint 2/2: B")]
        [InlineData("SBAF", false, "Valid run (2/2 checkpoints reached)")]
        [InlineData("SAF", false, "Missing checkpoint: B")]
        [InlineData(".ABF", true, "Stretch does not reach start (S).")]
        [InlineData("SAB.", true, "Stretch does not reach finish (F).")]
        [InlineData("SFAB", false, "Stretch does not reach finish (F).")]   // the finish counts only after every checkpoint
        public void RunIsValidOnlyThroughStartCheckpointsAndFinish(string track, bool ordered, string summary)
        {
            // The whole track is checked. For "SBAF" ordered, A is met at index 2 after S and no B
            // follows, so checkpoint 2/2 is missing; unordered, both are reached.
            VoyageExport.RaceCheckResult check = VoyageExport.ValidateRaceRun(Track(track), Course(ordered, false), 0, track.Length - 1);
            Assert.Equal(summary, check.Summary);
            // Valid is true exactly when the summary reports a valid run.
            Assert.Equal(summary.StartsWith("Valid"), check.Valid);
        }

        // --- anchors and waypoints ---

        [Fact]
        public void AnchorsLabelStartVisitsMarksRaceEventsAndDayChanges()
        {
            // Visits and race events are mixed in with positions; only positions take indices,
            // counting from 0.
            ParsedLog log = Log(Session(),
                Pos(1, 10, 31, -4.9),
                Pos(1, 11, 31, -5.0),
                Visit("depart", 1, 11, "Gold Rock City", 1),
                Pos(1, 20, 31, -5.1, "mark"),
                Pos(1, 21, 31, -5.1),
                Pos(2, 2, 31, -5.2),
                Pos(2, 3, 31, -5.2, "race-start"),
                Pos(2, 4, 31, -5.2, "mark"),
                Pos(2, 5, 30.77, -5.17),
                Visit("port", 2, 5, "Lion's Fang", 6));
            // Each label is prefixed with its day. A visit anchors to the position at its time:
            // the departure at hour 11 to point 1, the port call on day 2 at hour 5 to point 7.
            // Marks are numbered in order, the first point of day 2 is "Day 2", and plain point 3
            // has no anchor.
            Assert.Equal(new[]
            {
                (0, "D1 · Start"), (1, "D1 · Left Gold Rock City"), (2, "D1 · Mark #1"), (4, "D2 · Day 2"),
                (5, "D2 · Race start"), (6, "D2 · Mark #2"), (7, "D2 · At Lion's Fang"),
            }, VoyageExport.BuildTrackAnchors(log).Select(a => (a.PointIndex, a.Label)));
        }

        [Fact]
        public void AnchorsOfAPlainTrackAreSpacedAlongIt()
        {
            ParsedLog log = Log(Enumerable.Range(0, 30).Select(i => Pos(1, 10 + i * 0.1, 31, -5 + i * 0.01)).ToArray());
            List<VoyageExport.TrackAnchor> anchors = VoyageExport.BuildTrackAnchors(log);
            // Thirty plain points give an anchor every third point, 0 to 27, plus the last point,
            // 29.
            Assert.Equal(new[] { 0, 3, 6, 9, 12, 15, 18, 21, 24, 27, 29 }, anchors.Select(a => a.PointIndex));
            // Point labels count from 1, so index 3 is "Point 4"; the last point is "Latest".
            Assert.Equal("D1 · Point 4", anchors[1].Label);
            Assert.Equal("D1 · Latest", anchors[10].Label);
        }

        [Fact]
        public void WaypointsAreArrivalsAndMarksInTimeOrderWithVanillaIslandsFromTheCatalog()
        {
            ParsedLog log = Log(Session(),
                Pos(1, 10, 31, -4.9),
                Visit("port", 1, 10.1, "Gold Rock City", 1),
                Visit("depart", 1, 10.5, "Gold Rock City", 1),
                Pos(1, 11, 30.95, -5.02, "mark"),
                Visit("port", 1, 12, "Lion's Fang", 6),
                Visit("port", 1, 12.5, "Lion's Fang", 6),
                Pos(1, 13, 30.77, -5.17));
            List<Stop> stops = VoyageExport.ExtractWaypointsFromLog(log);
            // The port call becomes a stop and the departure does not; the mark becomes "Waypoint
            // 1"; two Lion's Fang calls in a row give one stop.
            Assert.Equal(new[] { "Gold Rock City", "Waypoint 1", "Lion's Fang" }, stops.Select(s => s.Name));
            // A vanilla island stop takes its id and latitude from the island table, not the
            // track's 31.
            Assert.Equal(("alankh/gold_rock_city", 31.1055), (stops[0].IslandId, stops[0].Lat));
            // A mark stop has no island id and takes the reading's coordinates.
            Assert.Equal((null, 30.95, -5.02), (stops[1].IslandId, stops[1].Lat, stops[1].Lon));
        }

        [Fact]
        public void WaypointsOnAScrambledWorldTakeThePortNameAndTheTrack()
        {
            var lines = new List<string> { Session(Scrambled12345), Pos(1, 10, 33.5, 2.25), Visit("port", 1, 10, "Gold Rock City", 1) };
            lines.AddRange(Enumerable.Range(1, 15).Select(i => Pos(1, 10 + i, 33, 2 + i * 0.1, "mark")));
            List<Stop> stops = VoyageExport.ExtractWaypointsFromLog(Log(lines.ToArray()));
            // In a scrambled world the port stop has no island id and takes the visit's port name
            // with the position recorded at its time.
            Assert.Equal((null, "Gold Rock City", 33.5, 2.25), (stops[0].IslandId, stops[0].Name, stops[0].Lat, stops[0].Lon));
            // The port and fifteen marks make sixteen candidates, and twelve stops come out.
            Assert.Equal(12, stops.Count);
        }

        // --- a new race's JSON ---

        [Theory]
        [InlineData("vanilla", true)]
        [InlineData(Key12345, false)]
        public void CourseJsonNamesVanillaIslandsByIdAndOtherStopsByPlace(string world, bool ordered)
        {
            // Two island stops from the table, one of them secret, and one stop given only by
            // coordinates.
            var stops = new List<Stop>
            {
                Catalog("alankh/gold_rock_city"), Catalog("aestrin/bone_isle"),
                new Stop { Name = "Reef", Lat = 30.954449, Lon = -5.02 },
            };
            // "The Big Race!" gives the id "the-big-race": lower case, spaces as hyphens,
            // punctuation dropped.
            string json = VoyageExport.BuildSimpleCourseJson("The Big Race!", world, "sailor", stops, ordered, "Round the reef", out string id);
            Dictionary<string, object> course = ParseObject(json);
            Assert.Equal("the-big-race", id);
            Assert.Equal(id, Str(course, "id"));
            Assert.Equal(world, Str(course, "world"));
            // Ordered writes "fixed", unordered "any".
            Assert.Equal(ordered ? "fixed" : "any", Str(course, "order"));
            Assert.True(Bool(course, "spoiler"));   // Bone Isle is a secret island
            // The finish is the last checkpoint rather than a marker of its own.
            Assert.True(Bool(Obj(course, "finish"), "lastCheckpoint"));
            Dictionary<string, object> start = Obj(course, "start");
            // In the vanilla world an island stop is written by its id; in a scrambled world by
            // name, coordinates and a 3 nm radius.
            if (world == "vanilla") Assert.Equal("alankh/gold_rock_city", Str(start, "island"));
            else Assert.Equal(("Gold Rock City", 31.1055, 3.0), (Str(start, "name"), Num(start, "lat").Value, Num(start, "radiusNm").Value));
            // The checkpoints hold the stops after the start, so the reef comes second, after Bone
            // Isle.
            var reef = (Dictionary<string, object>)Arr(course, "checkpoints")[1];
            // Coordinates are rounded to four decimals, 30.954449 becoming 30.9544, and coordinate
            // stops get a 3 nm radius.
            Assert.Equal(("Reef", 30.9544, 3.0), (Str(reef, "name"), Num(reef, "lat").Value, Num(reef, "radiusNm").Value));
        }

        [Theory]
        [InlineData(" ", "vanilla", 2, "Enter a race name first.")]
        [InlineData("Race", "vanilla", 1, "Add at least a start and finish port.")]
        [InlineData("Race", null, 2, "Could not determine the current world.")]
        public void CourseJsonSaysWhatIsMissing(string name, string world, int stopCount, string message)
        {
            // Take keeps one or both island stops, so stopCount 1 leaves only a start.
            List<Stop> stops = new[] { Catalog("alankh/gold_rock_city"), Catalog("alankh/lions_fang") }.Take(stopCount).ToList();
            // Each missing input throws InvalidOperationException with its message: a blank name,
            // fewer than two stops, or no world.
            var error = Assert.Throws<InvalidOperationException>(() =>
                VoyageExport.BuildSimpleCourseJson(name, world, "sailor", stops, true, "", out _));
            Assert.Equal(message, error.Message);
        }

        // --- world keys ---

        [Theory]
        [InlineData("", Key12345)]
        [InlineData("kind=vanilla", "vanilla")]
        [InlineData("kind=unknown", null)]
        [InlineData("scrambler=", null)]    // a setting missing
        [InlineData("lonMin=30", null)]     // an empty box
        public void WorldKeyIsVanillaOrAHashOfTheTenScrambledSettings(string change, string key)
        {
            Dictionary<string, object> world = ParseObject(Scrambled12345);
            // The change string edits the settings: empty leaves them as they are, "name=" removes
            // a setting, "name=value" sets it, as a number when it parses.
            string[] edit = change.Split('=');
            if (edit.Length == 2 && edit[1] == "") world.Remove(edit[0]);
            else if (edit.Length == 2) world[edit[0]] = int.TryParse(edit[1], out int n) ? n : (object)edit[1];
            // Kind vanilla gives "vanilla"; an unknown kind, a missing setting, or lonMin equal to
            // lonMax gives null.
            Assert.Equal(key, VoyageExport.WorldKey(world));
        }

        [Fact]
        public void WorldKeyOfTheLiveWorldMatchesItsDictionary()
        {
            var world = new WorldInfo
            {
                Scrambled = true, Seed = 12345, IslandSpread = 10, MinArchipelagoSeparation = 60, MinIslandSeparation = 5,
                LonMin = -12, LonMax = 30, LatMin = 26, LatMax = 46, BorderExpander = 20, Scrambler = 3,
            };
            // The live world's fields give the same key as the settings dictionary, both directly
            // and after WorldToDictionary.
            Assert.Equal(Key12345, VoyageExport.WorldKey(world));
            Assert.Equal(Key12345, VoyageExport.WorldKey(VoyageExport.WorldToDictionary(world)));
            // A default WorldInfo is not scrambled and keys as vanilla.
            Assert.Equal("vanilla", VoyageExport.WorldKey(new WorldInfo()));
        }

        // --- the sidecar log ---

        [Theory]
        [InlineData("g1", "g1", true)]
        [InlineData("g1", "", true)]
        [InlineData("g1", "g2", false)]
        public void SidecarMergesInTimeOrderOnlyFromTheSameGame(string game, string sidecarGame, bool merges)
        {
            // The primary log has readings at hours 10 and 12, a Gold Rock City call at 12.5 and
            // terraIncognita data.
            ParsedLog primary = Log(Session(game: game, terra: "{\"seed\":7}"), Pos(1, 10, 31, -5), Pos(1, 12, 31, -5.2), Visit("port", 1, 12.5, "Gold Rock City", 1));
            // The sidecar adds hour 11, repeats hour 12, marks a race start at hour 12 and calls
            // at Lion's Fang at 11.5.
            ParsedLog sidecar = Log(Session(game: sidecarGame), Pos(1, 11, 31, -5.1), Pos(1, 12, 31, -5.2),
                Pos(1, 12, 31, -5.2, "race-start"), Visit("port", 1, 11.5, "Lion's Fang", 6));
            ParsedLog merged = VoyageExport.MergeSidecarLog(primary, sidecar);
            if (!merges)
            {
                // With different game ids the primary log comes back as the same instance; an
                // empty sidecar game id still merges.
                Assert.Same(primary, merged);
                return;
            }
            // The same reading in both logs is kept once; a mark at the same time is not the same reading.
            Assert.Equal(new[] { (34.0, (string)null), (35.0, null), (36.0, null), (36.0, "race-start") }, merged.Points.Select(p => (p.T, p.Event)));
            // Visits merge in time order, Lion's Fang at 11.5 before Gold Rock City at 12.5, and
            // the visited islands are the union of both logs.
            Assert.Equal(new[] { "Lion's Fang", "Gold Rock City" }, merged.Visits.Select(v => v.Port));
            Assert.Equal(new[] { 1, 6 }, merged.VisitedIslands.OrderBy(i => i));
            // The game id and terraIncognita come from the primary log.
            Assert.Equal("g1", merged.GameId);
            Assert.Equal(7.0, Num(merged.TerraIncognita, "seed"));
        }

        [Fact]
        public void SidecarStandsAloneWhenTheMainLogIsEmpty()
        {
            ParsedLog sidecar = Log(Session(game: "g2"), Pos(1, 11, 31, -5.1), Pos(1, 12, 31, -5.2));
            // An empty main log yields the sidecar instance itself.
            Assert.Same(sidecar, VoyageExport.MergeSidecarLog(new ParsedLog(), sidecar));
        }

        // --- charts ---

        // The start's green and the finish's red, as the charts fill their markers.
        static readonly byte[] Green = { 76, 204, 108, 255 }, Red = { 230, 74, 62, 255 };

        [Theory]
        [InlineData("course")]
        [InlineData("track")]
        [InlineData("draft")]
        public void ChartsDrawTheStartAndFinishTheyAreGivenAndNoneWithout(string chart)
        {
            byte[] given = Chart(chart, true), empty = Chart(chart, false);
            // Colours are matched as exact RGBA bytes, green for the start and red for the finish.
            Assert.True(Has(given, Green) && Has(given, Red));
            Assert.False(Has(empty, Green) || Has(empty, Red));
        }

        [Theory]
        [InlineData("course")]
        [InlineData("world")]
        [InlineData("draft")]
        public void ChartsLeaveSecretsOutUnlessSpoilersAreShown(string chart)
        {
            (Func<bool, byte[]> withSecret, Func<bool, byte[]> without) = SecretCharts(chart);
            // Without spoilers a secret adds nothing, so the two renders are byte-identical; with
            // spoilers the secret changes the image.
            Assert.Equal(without(false), withSecret(false));
            Assert.NotEqual(without(false), withSecret(true));
        }

        static byte[] Chart(string chart, bool given)
        {
            switch (chart)
            {
                case "course":
                    var board = new Cat.CourseBoard { Start = S, Finish = F, Ordered = true };
                    // A null board gives a chart with no markers.
                    return ChartPreview.RenderCourse(given ? board : null, 120, 80);
                case "track":
                    // The bare recording is one reading at S, rendered over the same range as the
                    // full one.
                    ParsedLog log = Track(given ? "S.F" : "S");
                    return ChartPreview.RenderTrackSelection(log, 0, 2, 120, 80);
                default:
                    List<Stop> stops = given ? new List<Stop> { new Stop { Name = "S", Lat = 10, Lon = 10 }, new Stop { Name = "F", Lat = 10, Lon = 11 } } : null;
                    return ChartPreview.RenderDraftCourse(stops, Key12345, true, null, null, 120, 80);
            }
        }

        static (Func<bool, byte[]>, Func<bool, byte[]>) SecretCharts(string chart)
        {
            switch (chart)
            {
                case "course":
                    // A secret place east of F, appended as a third checkpoint.
                    Place secret = At("Hidden", 12);
                    secret.Secret = true;
                    return (spoilers => ChartPreview.RenderCourse(Course(true, false, secret), 120, 80, null, null, spoilers),
                        spoilers => ChartPreview.RenderCourse(Course(true, false), 120, 80, null, null, spoilers));
                case "world":
                    return (spoilers => ChartPreview.RenderWorld(World(true), 120, 80, spoilers),
                        spoilers => ChartPreview.RenderWorld(World(false), 120, 80, spoilers));
                default:
                    // Draft charts take a list of islands to draw; the secret island is the one
                    // with Secret set.
                    var known = new ChartPreview.WorldIsland { IslandNumber = 1, Lat = 31.1, Lon = -4.87, ReachDeg = 0.1 };
                    var hidden = new ChartPreview.WorldIsland { IslandNumber = 36, Lat = 32, Lon = -4, ReachDeg = 0.05, Secret = true };
                    return (spoilers => ChartPreview.RenderDraftCourse(null, Key12345, true, null, null, 120, 80, spoilers, new[] { known, hidden }),
                        spoilers => ChartPreview.RenderDraftCourse(null, Key12345, true, null, null, 120, 80, spoilers, new[] { known }));
            }
        }

        // A scrambled world's heatmap, with or without a spoiler cell by a secret island.
        static Cat.WorldDetail World(bool secretCell)
        {
            var level = new Cat.HeatmapLevel { CellDegrees = 0.25, Max = 4 };
            level.Cells.Add(new Cat.HeatmapCell { LatIndex = 124, LonIndex = -20, Count = 4 });
            level.Cells.Add(new Cat.HeatmapCell { LatIndex = 126, LonIndex = -18, Count = 2 });
            // The spoiler cell is added only when asked, so the two worlds differ in nothing else.
            if (secretCell) level.SpoilerCells.Add(new Cat.HeatmapCell { LatIndex = 132, LonIndex = -10, Count = 3 });
            var world = new Cat.WorldDetail { Key = Key12345 };
            world.HeatmapLevels.Add(level);
            return world;
        }

        static bool Has(byte[] pixels, byte[] colour)
        {
            // Pixels are RGBA, four bytes each, so the scan steps by four and needs all four to
            // match.
            for (int i = 0; i < pixels.Length; i += 4)
                if (pixels[i] == colour[0] && pixels[i + 1] == colour[1] && pixels[i + 2] == colour[2] && pixels[i + 3] == colour[3]) return true;
            return false;
        }

        // --- small recordings ---

        static Place At(string name, double lon) => new Place { Name = name, Lat = 10, Lon = lon, RadiusNm = 7 };

        static Cat.CourseBoard Course(bool ordered, bool anyStart, params Place[] more)
        {
            // Start S, checkpoints A then B followed by any extra places, finish F.
            var course = new Cat.CourseBoard { Id = "test", Name = "Test", Start = S, Finish = F, Ordered = ordered, AnyStart = anyStart };
            course.Checkpoints.Add(A);
            course.Checkpoints.Add(B);
            course.Checkpoints.AddRange(more);
            return course;
        }

        // One reading a character, a tenth of an hour apart: at a course place (S, A, B, F), at sea
        // (.), or at sea with a recorded race start (>) or finish (|).
        static ParsedLog Track(string track)
        {
            var places = new Dictionary<char, Place> { ['S'] = S, ['A'] = A, ['B'] = B, ['F'] = F };
            // Course-place characters read at that place; any other character reads at 12,12, far
            // from every place, with an event for > or |; readings run 0.1 hours apart from hour
            // 10.
            return Log(track.Select((c, i) => places.TryGetValue(c, out Place p)
                ? Pos(1, 10 + i * 0.1, p.Lat, p.Lon)
                : Pos(1, 10 + i * 0.1, 12, 12, c == '>' ? "race-start" : c == '|' ? "race-finish" : null)).ToArray());
        }

        static Stop Catalog(string id)
        {
            // The stop copies the island table's id, name, coordinates and secret flag.
            Cat.IslandSpec spec = Cat.IslandById(id);
            return new Stop { IslandId = spec.Id, Name = spec.Name, Lat = spec.Lat, Lon = spec.Lon, Secret = spec.Secret };
        }

        /// <summary>
        /// Lines are joined with newlines, one JSON record per line.
        /// </summary>
        static ParsedLog Log(params string[] lines) => VoyageExport.ParseJsonl(string.Join("\n", lines));

        /// <summary>
        /// The world defaults to vanilla and the game id to "g1"; terraIncognita is written only
        /// when given.
        /// </summary>
        static string Session(string world = "{\"kind\":\"vanilla\"}", string game = "g1", string terra = null) =>
            "{\"type\":\"session\",\"game\":\"" + game + "\",\"world\":" + world + (terra == null ? "" : ",\"terraIncognita\":" + terra) + "}";

        static string Pos(int day, double hour, double lat, double lon, string ev = null) =>
            "{\"type\":\"position\",\"day\":" + day + ",\"hour\":" + N(hour) + ",\"lat\":" + N(lat) + ",\"lon\":" + N(lon) +
            (ev == null ? "" : ",\"event\":\"" + ev + "\"") + "}";

        static string Visit(string type, int day, double hour, string port, int island) =>
            "{\"type\":\"" + type + "\",\"day\":" + day + ",\"hour\":" + N(hour) + ",\"port\":\"" + port + "\",\"island\":" + island + "}";

        /// <summary>
        /// "R" with the invariant culture writes a value that parses back to the same double, with
        /// a decimal point in any culture.
        /// </summary>
        static string N(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    }
}

/*
 * ChartroomCatalog's parsers and SimpleJson on small inline JSON: rows that cannot be read are
 * skipped and gaps take their defaults; heatmap levels, cell keys, counts and spoiler cells;
 * course markers from the island table (secret islands) or coordinates (radius default); runs'
 * ranks. SimpleJson: a value of the wrong kind reads as null, malformed text throws, and Stringify
 * escapes and ignores the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace VoyageRecorder.Tests
{
    /// <summary>
    /// Feeds the catalog parsers and SimpleJson hand-written JSON and asserts on the parsed
    /// records, checking which rows are skipped and which defaults fill gaps. J turns single quotes
    /// into double ones, OneLevel wraps a heatmap level into a world detail and returns the one
    /// level kept, and Board wraps course fields into a course board with optional trailing fields.
    /// Several fields are compared at once as tuples, so one assertion fixes a record's defaults.
    /// The last tests cover SimpleJson's typed getters, its parse errors and Stringify.
    /// </summary>
    public class CatalogTests
    {
        // JSON in tests is written with single quotes for reading's sake.
        static string J(string text) => text.Replace('\'', '"');

        /// <summary>
        /// SingleOrDefault returns null when the parser dropped the level, which is what the
        /// invalid-level cases assert.
        /// </summary>
        static ChartroomCatalog.HeatmapLevel OneLevel(string level) =>
            ChartroomCatalog.ParseWorldDetail(J("{'key':'w','heatmap':{'levels':[" + level + "]}}"))
                .HeatmapLevels.SingleOrDefault();

        /// <summary>
        /// rest goes after the course object, so it must begin with a comma, as in the runs test.
        /// </summary>
        static ChartroomCatalog.CourseBoard Board(string course, string rest = "") =>
            ChartroomCatalog.ParseCourseBoard(J("{'course':{" + course + "}" + rest + "}"));

        [Fact]
        public void WorldRowsWithoutKeyAreSkippedAndGapsDefault()
        {
            // Only objects with a non-empty key are kept: the number, the string, the keyless row
            // and the empty key are skipped.
            List<ChartroomCatalog.SiteWorld> worlds = ChartroomCatalog.ParseWorlds(J(
                "[1, 'w', {'name':'No key'}, {'key':''}, {'key':'a'}, {'key':'b','name':'B','voyages':4,'courses':['x','y']}]"));

            Assert.Equal(new[] { "a", "b" }, worlds.Select(w => w.Key));
            // A missing name defaults to the key and voyages to 0; Courses is the length of the
            // courses array, so ['x','y'] gives 2.
            Assert.Equal(("a", 0, 0), (worlds[0].Name, worlds[0].Voyages, worlds[0].Courses));
            Assert.Equal(("B", 4, 2), (worlds[1].Name, worlds[1].Voyages, worlds[1].Courses));
        }

        [Fact]
        public void CourseRowsWithoutIdAreSkippedAndGapsDefault()
        {
            List<ChartroomCatalog.SiteCourseSummary> courses = ChartroomCatalog.ParseCourses(J(
                "[null, {'name':'No id'}, {'id':'c'}, {'id':'d','name':'D','world':'ss-1','runs':2,'spoiler':true}]"));

            Assert.Equal(new[] { "c", "d" }, courses.Select(c => c.Id));
            // A bare course takes its id as name, "vanilla" as world, no runs and no spoiler.
            Assert.Equal(("c", "vanilla", 0, false), (courses[0].Name, courses[0].World, courses[0].Runs, courses[0].Spoiler));
            Assert.Equal(("D", "ss-1", 2, true), (courses[1].Name, courses[1].World, courses[1].Runs, courses[1].Spoiler));
        }

        [Theory]
        [InlineData("'false'")]
        public void CourseIsASpoilerOnlyByAnExplicitTrue(string flag)
        {
            // The flag is given as a JSON string rather than a boolean, and reads as not a
            // spoiler.
            Assert.False(ChartroomCatalog.ParseCourses(J("[{'id':'c','spoiler':" + flag + "}]")).Single().Spoiler);
        }

        [Fact]
        public void ListParsersGiveEmptyAndItemParsersNullForJsonOfAnotherKind()
        {
            // List parsers give an empty list for JSON that is not an array.
            Assert.Empty(ChartroomCatalog.ParseWorlds("{}"));
            Assert.Empty(ChartroomCatalog.ParseCourses("\"courses\""));
            // Item parsers give null for a non-object, a world without a key, or a board whose
            // course is missing or not an object.
            Assert.Null(ChartroomCatalog.ParseWorldDetail("[]"));
            Assert.Null(ChartroomCatalog.ParseWorldDetail(J("{'name':'no key'}")));
            Assert.Null(ChartroomCatalog.ParseCourseBoard(J("{'runs':[]}")));
            Assert.Null(ChartroomCatalog.ParseCourseBoard(J("{'course':'gold-rock-reef-run'}")));
        }

        [Fact]
        public void WorldDetailKeepsVoyagesWithGapsAndDropsBadCourseIds()
        {
            // Course ids keep only non-empty strings, so 'a','',3,null,'b' gives a and b; the
            // number 7 in voyageList is dropped while the bare object stays.
            ChartroomCatalog.WorldDetail d = ChartroomCatalog.ParseWorldDetail(J(
                "{'key':'w','courses':['a','',3,null,'b'],'voyageList':[7," +
                "{'id':'v1','name':'N','submitter':'s','distanceNm':12.5,'hours':3,'boats':['Dhow','Cog']}," +
                "{'boats':[5,'Cog']}]}"));

            // Voyages is read from its own field, not counted from voyageList, so it is 0 here
            // with two voyages listed.
            Assert.Equal(("w", "", 0), (d.Name, d.Description, d.Voyages));
            Assert.Equal(new[] { "a", "b" }, d.CourseIds);
            Assert.Equal(2, d.VoyageList.Count);
            var full = d.VoyageList[0];
            Assert.Equal(("v1", "N", "s", 12.5, 3.0, "Dhow"), (full.Id, full.Name, full.Submitter, full.DistanceNm, full.Hours, full.Boat));
            var bare = d.VoyageList[1];
            // Boat is the first entry of boats, so a number there gives "" even though 'Cog'
            // follows; missing texts take "", "Voyage" and "unknown", and missing numbers stay
            // null.
            Assert.Equal(("", "Voyage", "unknown", (double?)null, (double?)null, ""),
                (bare.Id, bare.Name, bare.Submitter, bare.DistanceNm, bare.Hours, bare.Boat));
            Assert.Empty(d.HeatmapLevels);
        }

        [Theory]
        [InlineData("{'max':3,'cells':{'1,1':1}}")]
        [InlineData("{'cellDegrees':0,'cells':{'1,1':1}}")]
        [InlineData("{'cellDegrees':0.25,'spoilerCells':{'1,1':1}}")]
        [InlineData("'level'")]
        public void HeatmapLevelNeedsPositiveCellSizeAndCells(string level)
        {
            // Each level is rejected: no cell size, a zero cell size, spoiler cells without cells,
            // and a string instead of an object.
            Assert.Null(OneLevel(level));
        }

        [Theory]
        [InlineData("", 1)]
        [InlineData(",'max':0", 1)]
        [InlineData(",'max':7", 7)]
        public void HeatmapMaxIsAtLeastOne(string max, int expected)
        {
            // A missing max and a zero max both become 1; 7 is kept.
            Assert.Equal(expected, OneLevel("{'cellDegrees':0.25,'cells':{}" + max + "}").Max);
        }

        [Fact]
        public void HeatmapCellKeysAreSignedPairsAndCountsRoundToPositive()
        {
            // Keys must be two signed integers joined by one comma, so '5,', ',3', '1,2,3' and
            // 'a,b' are dropped.
            ChartroomCatalog.HeatmapLevel level = OneLevel(
                "{'cellDegrees':0.05,'cells':{'-3,12':2.6,'4,-5':2.5,'6,7':'many','5,':1,',3':1,'1,2,3':1,'a,b':1," +
                "'8,8':0.5,'9,9':-2},'spoilerCells':{'164,-5':4,'x':1}}");

            // Counts round to the nearest whole number with halves to even: 2.6 gives 3 and 2.5
            // gives 2, while 0.5 rounds to 0 and is dropped like -2; a non-numeric count such as
            // 'many' becomes 1. Kept cells stay in the order written.
            Assert.Equal(new[] { (-3, 12, 3), (4, -5, 2), (6, 7, 1) },
                level.Cells.Select(c => (c.LatIndex, c.LonIndex, c.Count)));
            // Spoiler cells follow the same key rules, so 'x' is dropped.
            Assert.Equal(new[] { (164, -5, 4) }, level.SpoilerCells.Select(c => (c.LatIndex, c.LonIndex, c.Count)));
        }

        [Fact]
        public void BoardDefaultsWhenCourseFieldsAreMissing()
        {
            ChartroomCatalog.CourseBoard b = Board("'id':'c'");

            // With only an id, the board is ordered, set in the vanilla world, SortBy is "game",
            // and name and honour rule are empty.
            Assert.Equal(("c", "", "vanilla", true, "game", ""), (b.Id, b.Name, b.World, b.Ordered, b.SortBy, b.HonourRule));
            Assert.Equal((false, null, false, null), (b.AnyStart, b.Start, b.FinishAtLastCheckpoint, b.Finish));
            Assert.Empty(b.Checkpoints);
            Assert.Empty(b.Runs);
        }

        [Fact]
        public void AnyStartAnyOrderAndLastCheckpointFinishReplaceMarkers()
        {
            ChartroomCatalog.CourseBoard b = Board(
                "'order':'ANY','rules':{'sortBy':'irl'},'start':{'any':true,'island':'alankh/gold_rock_city'}," +
                "'checkpoints':[{'island':'emerald/sanctuary'}],'finish':{'lastCheckpoint':true,'island':'alankh/oasis'}");

            // 'ANY' matches whatever its case and makes the course unordered; rules.sortBy is read
            // into SortBy.
            Assert.False(b.Ordered);
            Assert.Equal("irl", b.SortBy);
            Assert.True(b.AnyStart);
            // A start marked any, or a finish at the last checkpoint, drops its marker even though
            // an island is given.
            Assert.Null(b.Start);
            Assert.True(b.FinishAtLastCheckpoint);
            Assert.Null(b.Finish);
        }

        [Fact]
        public void IslandMarkersComeFromTheTableWithTheirSecretFlag()
        {
            ChartroomCatalog.CourseBoard b = Board(
                "'start':{'island':'Aestrin/Fort_Aestrin','name':'Elsewhere','lat':1,'lon':1}," +
                "'checkpoints':[{'island':'aestrin/bone_isle'}]");

            ChartroomCatalog.CoursePlace start = b.Start, secret = b.Checkpoints.Single();
            // The mixed-case island id is found in the island table and stored in lower case;
            // name, number and coordinates come from the table, not the JSON's 'Elsewhere' at 1,1,
            // and island markers have no radius.
            Assert.Equal(("Fort Aestrin", "aestrin/fort_aestrin", 15, 40.3291, 0.6278, true, false, (double?)null),
                (start.Name, start.IslandId, start.IslandNumber, start.Lat, start.Lon, start.IsIsland, start.Secret, start.RadiusNm));
            // A secret island keeps the table's secret flag and reach.
            Assert.Equal(("Bone Isle", true, 0.0465), (secret.Name, secret.Secret, secret.ReachDeg));
        }

        [Fact]
        public void CoordinateMarkersTakeTheirRadiusOrTwoNauticalMiles()
        {
            ChartroomCatalog.CourseBoard b = Board(
                "'checkpoints':[{'lat':31,'lon':-5,'radiusNm':7},{'lat':30.5,'lon':-4.5}," +
                "{'island':'alankh/nowhere','name':'Buoy','lat':30,'lon':-4}]");

            // An unplaced island falls back to coordinates; such markers are named "Mark" unless
            // named, default to 2 nm, and ReachDeg is RadiusNm / 140, so 7 nm gives 0.05.
            Assert.Equal(new[] { ("Mark", 7.0, 0.05), ("Mark", 2.0, Math.Round(2 / 140.0, 10)), ("Buoy", 2.0, Math.Round(2 / 140.0, 10)) },
                b.Checkpoints.Select(c => (c.Name, c.RadiusNm.Value, Math.Round(c.ReachDeg, 10))));
            Assert.All(b.Checkpoints, c => Assert.False(c.IsIsland));
            // An island id not in the table is not kept on a coordinate marker.
            Assert.Null(b.Checkpoints[2].IslandId);
        }

        [Fact]
        public void MarkersThatCannotBePlacedAreDropped()
        {
            ChartroomCatalog.CourseBoard b = Board(
                "'start':{'island':'alankh/nowhere'},'finish':{'lat':31}," +
                "'checkpoints':[3,{'lon':4},{'island':'emerald/sanctuary'},{'lat':'31','lon':4}]");

            // An unknown island without coordinates and a finish with only a latitude are both
            // dropped.
            Assert.Null(b.Start);
            Assert.Null(b.Finish);
            // Checkpoints that are not objects, lack a latitude or give it as a string are
            // dropped, leaving only Sanctuary.
            Assert.Equal("Sanctuary", b.Checkpoints.Single().Name);
        }

        [Fact]
        public void RunsWithoutRankTakeTheirPlaceAmongKeptRuns()
        {
            ChartroomCatalog.CourseBoard b = Board("'id':'c'",
                ",'runs':['bad',{'rank':5,'submitter':'a','gameHours':6.5,'irlSeconds':900,'boat':'Cog','windKnots':12},{}]");

            // 'bad' is skipped and the empty object kept; without a rank it takes its place among
            // kept runs, second, so rank 2.
            Assert.Equal(new[] { (5, "a"), (2, "unknown") }, b.Runs.Select(r => (r.Rank, r.Submitter)));
            ChartroomCatalog.BoardRun bare = b.Runs[1];
            Assert.Equal(((double?)null, (double?)null, "", (double?)null), (bare.GameHours, bare.IrlSeconds, bare.Boat, bare.WindKnots));
            // Whole numbers such as irlSeconds 900 and windKnots 12 are read as doubles.
            Assert.Equal((6.5, 900.0, 12.0), (b.Runs[0].GameHours, b.Runs[0].IrlSeconds, b.Runs[0].WindKnots));
        }

        // --- SimpleJson -------------------------------------------------------------

        [Fact]
        public void JsonOfTheWrongKindReadsAsNull()
        {
            Dictionary<string, object> o = SimpleJson.ParseObject(J(
                "{'n':2.5,'big':3e10,'s':'7','b':'true','a':{},'o':[],'z':null}"));

            // ParseObject on an array and ParseArray on an object give null rather than throwing.
            Assert.Null(SimpleJson.ParseObject("[1]"));
            Assert.Null(SimpleJson.ParseArray("{}"));
            Assert.Equal("dflt", SimpleJson.Str(o, "n", "dflt"));
            Assert.Equal("dflt", SimpleJson.Str(o, "z", "dflt"));
            // Int rejects both a fraction and a value beyond the int range.
            Assert.Null(SimpleJson.Int(o, "n"));
            Assert.Null(SimpleJson.Int(o, "big"));
            // Getters do not convert across kinds: a numeric string, the string "true", an object
            // and an array all read null.
            Assert.Null(SimpleJson.Num(o, "s"));
            Assert.Null(SimpleJson.Bool(o, "b"));
            Assert.Null(SimpleJson.Arr(o, "a"));
            Assert.Null(SimpleJson.Obj(o, "o"));
            Assert.Null(SimpleJson.Str(null, "s"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("[1,]")]
        [InlineData("{'a' 1}")]
        [InlineData("{'a':1,}")]
        [InlineData("1 2")]
        [InlineData("1-2")]
        [InlineData("'open")]
        [InlineData("'\\x'")]
        [InlineData("'\\u12'")]
        public void MalformedJsonThrows(string text)
        {
            Assert.Throws<FormatException>(() => SimpleJson.ParseObject(text == null ? null : J(text)));
        }

        [Fact]
        public void StringifyEscapesAndWritesNumbersInvariantly()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            // German formatting writes decimal commas, so a culture-dependent writer would print
            // 1,5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("[\"q\\\"b\\\\n\\n\\t\\u0001/é\",1.5,0.1,-7,12345678901,null,null,true]",
                    SimpleJson.Stringify(new List<object>
                        { "q\"b\\n\n\t\u0001/é", 1.5, 0.1f, -7, 12345678901L, double.NaN, null, true }));
            }
            finally
            {
                // The culture is restored even on failure so later tests on this thread format as
                // before.
                Thread.CurrentThread.CurrentCulture = before;
            }
        }
    }
}

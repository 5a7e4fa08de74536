/*
 * Turns the voyage-sharing site's JSON replies into plain objects and keeps a fixed table of
 * island positions. Each Parse method takes raw response text, hands it to SimpleJson, then walks
 * the resulting dictionaries and lists, skipping rows it cannot read and filling gaps with
 * defaults. The list parsers return an empty list on unreadable input, while the single-item
 * parsers return null, so callers must check. World details and course boards share ParseHeatmap,
 * and course markers go through ParsePlace, which resolves island ids against the table through
 * the case-insensitive ById index. The static fields must keep their order, because ById is built
 * from VanillaIslands when the class initialises.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VoyageRecorder
{
    // The island table and the Chartroom catalog JSON parsers.
    //
    // The island table gives canonical lat/lon for the named islands, keyed by the
    // same ids the Recorder stamps on voyages. It lets course endpoints that name an
    // island be placed client-side; endpoints that carry a bare lat/lon are still
    // accepted.
    //
    // Everything returned is plain data.
    static class ChartroomCatalog
    {
        // --- the island table -----------------------------------------------

        internal sealed class IslandSpec
        {
            /// <summary>
            /// Id is the key ById indexes by, matched without regard to case, and is copied into
            /// CoursePlace.IslandId when a course marker names this island.
            /// </summary>
            public readonly string Id;
            public readonly string Name;
            /// <summary>
            /// Null for entries with no chart number, such as most Fire Fish lagoon sub-areas; it
            /// passes unchanged into CoursePlace.IslandNumber.
            /// </summary>
            public readonly int? Number;
            public readonly double Lat;
            public readonly double Lon;
            /// <summary>
            /// Arrival reach in degrees, copied as-is into CoursePlace.ReachDeg; coordinate markers
            /// instead derive theirs from radiusNm.
            /// </summary>
            public readonly double ReachDeg;
            /// <summary>
            /// Copied into CoursePlace.Secret; the constructor defaults it to false, so only
            /// entries that pass secret: true set it.
            /// </summary>
            public readonly bool Secret;

            public IslandSpec(string id, string name, int? number, double lat, double lon,
                double reachDeg, bool secret = false)
            {
                Id = id;
                Name = name;
                Number = number;
                Lat = lat;
                Lon = lon;
                ReachDeg = reachDeg;
                Secret = secret;
            }
        }

        // Every named island and lagoon area: its chart number where it has one, its
        // position, and its arrival reach in degrees. Secret marks the islands that
        // are not on the vanilla chart.
        public static readonly IslandSpec[] VanillaIslands = new IslandSpec[]
        {
            new IslandSpec("aestrin/aestra_abbey", "Aestra Abbey", 34, 40.3689, 0.3523, 0.0715),
            new IslandSpec("aestrin/bone_isle", "Bone Isle", 36, 41.339, -0.2335, 0.0465, secret: true),
            new IslandSpec("aestrin/eastwind", "Eastwind", 19, 40.9156, 0.217, 0.0449),
            new IslandSpec("aestrin/fey_valley", "Fey Valley", 35, 40.7211, 0.7411, 0.066),
            new IslandSpec("aestrin/firefly_grotto", "Firefly Grotto", 33, 40.5688, 0.7823, 0.1207),
            new IslandSpec("aestrin/fort_aestrin", "Fort Aestrin", 15, 40.3291, 0.6278, 0.0602),
            new IslandSpec("aestrin/mount_malefic", "Mount Malefic", 17, 39.8983, 1.1941, 0.0844),
            new IslandSpec("aestrin/oracle", "Oracle", 23, 40.4624, 0.2369, 0.032),
            new IslandSpec("aestrin/rock_of_despair", "Rock of Despair", 30, 35.5599, 4.5413, 0.0265, secret: true),
            new IslandSpec("aestrin/siren_song", "Siren Song", 21, 40.7526, 0.5757, 0.06),
            new IslandSpec("aestrin/sunspire", "Sunspire", 16, 40.2403, 0.8915, 0.0896),
            new IslandSpec("alankh/albacore_town", "Albacore Town", 4, 30.8126, -4.4929, 0.0414),
            new IslandSpec("alankh/alchemists_island", "Alchemist's Island", 7, 30.6642, -4.8522, 0.0646),
            new IslandSpec("alankh/alankh_academy", "Al'Ankh Academy", 8, 31.5229, -5.3688, 0.0235),
            new IslandSpec("alankh/alnilem", "Al'Nilem", 2, 31.2386, -5.441, 0.0362),
            new IslandSpec("alankh/eleann_island", "Eleann Island", 32, 32.7719, -6.4592, 0.0317, secret: true),
            new IslandSpec("alankh/gold_rock_city", "Gold Rock City", 1, 31.1055, -4.8672, 0.1009),
            new IslandSpec("alankh/isle_of_clear_mind", "Isle of Clear Mind", 5, 31.0706, -5.3561, 0.0301),
            new IslandSpec("alankh/lions_fang", "Lion's Fang", 6, 30.7682, -5.171, 0.0282),
            new IslandSpec("alankh/mirage_mountain", "Mirage Mountain", 41, 33.0605, -4.5127, 0.0715),
            new IslandSpec("alankh/neverdin", "Neverdin", 3, 30.8845, -5.4316, 0.0422),
            new IslandSpec("alankh/oasis", "Oasis", 20, 32.7484, -5.0826, 0.0557),
            new IslandSpec("alankh/old_ankh_town", "Old Ankh Town", 40, 30.7451, -5.0212, 0.0485),
            new IslandSpec("alankh/saffron", "Saffron", 42, 34.0846, -4.199, 0.033, secret: true),
            new IslandSpec("chronos/chronos", "Chronos", 25, 38.4165, 22.4305, 0.0758, secret: true),
            new IslandSpec("emerald/crab_beach", "Crab Beach", 11, 31.6953, 4.9215, 0.0731),
            new IslandSpec("emerald/dead_cove", "Dead Cove", 37, 31.5424, 4.2817, 0.038),
            new IslandSpec("emerald/dragon_cliffs", "Dragon Cliffs", 9, 31.3294, 4.782, 0.1254),
            new IslandSpec("emerald/new_port", "New Port", 12, 32.0911, 4.7137, 0.0766),
            new IslandSpec("emerald/pondering_peak", "Pondering Peak", 39, 31.3288, 5.0254, 0.0383),
            new IslandSpec("emerald/sage_hills", "Sage Hills", 13, 30.8922, 4.5061, 0.0518),
            new IslandSpec("emerald/sanctuary", "Sanctuary", 10, 31.8726, 5.1259, 0.0321),
            new IslandSpec("emerald/serpent_isle", "Serpent Isle", 22, 31.7331, 4.3868, 0.0958),
            new IslandSpec("emerald/turtle_island", "Turtle Island", 38, 31.433, 5.2606, 0.0297),
            new IslandSpec("firefish/fire_fish_islands", "Fire Fish Islands", null, 28.1501, 3.0152, 0.2525),
            new IslandSpec("firefish/fire_fish_islands/west_islet", "Lagoon West Islet", null, 28.2418, 2.8234, 0.0906),
            new IslandSpec("firefish/fire_fish_islands/north_sandbar", "Lagoon North Sandbar", 31, 28.2644, 2.988, 0.1405),
            new IslandSpec("firefish/fire_fish_islands/south_spike_east", "Lagoon South Spike East", null, 28.0291, 2.9874, 0.0299),
            new IslandSpec("firefish/fire_fish_islands/south_spike_west", "Lagoon South Spike West", null, 28.0295, 2.959, 0.034),
            new IslandSpec("firefish/fire_fish_islands/south_island", "Lagoon South Island", null, 28.0351, 3.0806, 0.1137),
            new IslandSpec("firefish/fire_fish_islands/southeast_island", "Lagoon Southeast Island", null, 28.0971, 3.1267, 0.0808),
            new IslandSpec("firefish/fire_fish_islands/central_island", "Lagoon Central Island", null, 28.1805, 3.0797, 0.0959),
            new IslandSpec("firefish/fire_fish_islands/east_island", "Lagoon East Island", null, 28.1852, 3.1996, 0.0682),
            new IslandSpec("firefish/fire_fish_islands/east_islet", "Lagoon East Islet", null, 28.1889, 3.1574, 0.0455),
            new IslandSpec("firefish/fire_fish_town", "Fire Fish Town", 26, 28.142, 3.1639, 0.0504),
            new IslandSpec("firefish/kicia_bay", "Kicia Bay", 27, 28.1058, 2.9434, 0.1103),
            new IslandSpec("firefish/onna", "On'na", 29, 28.2959, 2.8358, 0.0529),
            new IslandSpec("firefish/senna", "Sen'na", 28, 28.1906, 2.78, 0.0972),
            new IslandSpec("bay/happy_bay", "Happy Bay", 18, 35.3492, 3.5763, 0.0635),
        };

        /// <summary>
        /// ParsePlace uses this to turn a coordinate marker's radiusNm into ReachDeg, so both kinds
        /// of marker carry their reach in the same unit; for example a 7 nm radius becomes 7 / 140
        /// = 0.05 degrees.
        /// </summary>
        public const double NmPerDegree = 140.0;

        static Dictionary<string, IslandSpec> BuildIslandIndex()
        {
            // OrdinalIgnoreCase lets a stamped id such as "Aestrin/Oracle" find the entry stored
            // as "aestrin/oracle".
            var index = new Dictionary<string, IslandSpec>(StringComparer.OrdinalIgnoreCase);
            foreach (IslandSpec spec in VanillaIslands)
            {
                // Using the indexer rather than Add means a repeated id would keep the later table
                // entry instead of throwing from the type initializer.
                index[spec.Id] = spec;
            }
            return index;
        }

        /// <summary>
        /// Static field initializers run in textual order, so this must stay below VanillaIslands;
        /// moved above it, BuildIslandIndex would iterate a null array and the whole class would
        /// fail to initialise.
        /// </summary>
        static readonly Dictionary<string, IslandSpec> ById = BuildIslandIndex();

        // The table spec for a stamped island id, or null when the table does not
        // carry it.
        public static IslandSpec IslandById(string id)
        {
            // The empty check comes first because Dictionary lookups throw on a null key; an empty
            // or null id, or one the table lacks, yields null.
            return !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out IslandSpec spec) ? spec : null;
        }

        // --- data/worlds.json -----------------------------------------------

        internal sealed class SiteWorld
        {
            public string Key;
            public string Name;
            public int Voyages;
            public int Courses;
        }

        /// <summary>
        /// Reads the world list: rows that are not objects or have no key are skipped, and input
        /// SimpleJson cannot read as an array gives an empty list, never null.
        /// </summary>
        public static List<SiteWorld> ParseWorlds(string json)
        {
            var worlds = new List<SiteWorld>();
            List<object> items = SimpleJson.ParseArray(json);
            if (items == null)
            {
                return worlds;
            }
            foreach (object item in items)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row == null)
                {
                    continue;
                }
                string key = SimpleJson.Str(row, "key");
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }
                // Courses is the length of the row's course array, not a count field; a missing
                // array counts as 0.
                List<object> courses = SimpleJson.Arr(row, "courses");
                // The key doubles as the default name, and a missing voyages count becomes 0.
                worlds.Add(new SiteWorld
                {
                    Key = key,
                    Name = SimpleJson.Str(row, "name", key),
                    Voyages = SimpleJson.Int(row, "voyages") ?? 0,
                    Courses = courses == null ? 0 : courses.Count,
                });
            }
            return worlds;
        }

        // --- data/worlds/{key}.json -------------------------------------------

        internal sealed class SharedVoyageEntry
        {
            public string Id;
            public string Name;
            public string Submitter;
            public double? DistanceNm;
            public double? Hours;
            public string Boat;
        }

        internal sealed class WorldDetail
        {
            public string Key;
            public string Name;
            public string Description;
            public int Voyages;
            /// <summary>
            /// These lists are created with the object and only filled by ParseWorldDetail, so they
            /// are empty rather than null when the reply omits their sections.
            /// </summary>
            public readonly List<string> CourseIds = new List<string>();
            public readonly List<SharedVoyageEntry> VoyageList = new List<SharedVoyageEntry>();
            public readonly List<HeatmapLevel> HeatmapLevels = new List<HeatmapLevel>();
        }

        // One world's card: description, voyage count, community course ids, the
        // shared voyages it lists, and its heatmap levels.
        public static WorldDetail ParseWorldDetail(string json)
        {
            // Unlike ParseWorlds, unreadable input or a missing key gives null rather than an
            // empty result.
            Dictionary<string, object> obj = SimpleJson.ParseObject(json);
            if (obj == null)
            {
                return null;
            }
            string key = SimpleJson.Str(obj, "key");
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            var detail = new WorldDetail
            {
                Key = key,
                Name = SimpleJson.Str(obj, "name", key),
                Description = SimpleJson.Str(obj, "description", ""),
                Voyages = SimpleJson.Int(obj, "voyages") ?? 0,
            };
            List<object> courses = SimpleJson.Arr(obj, "courses");
            if (courses != null)
            {
                foreach (object item in courses)
                {
                    // Non-string or empty course ids are dropped silently, so CourseIds can be
                    // shorter than the host's array.
                    if (item is string id && !string.IsNullOrEmpty(id))
                    {
                        detail.CourseIds.Add(id);
                    }
                }
            }
            List<object> voyages = SimpleJson.Arr(obj, "voyageList");
            if (voyages != null)
            {
                foreach (object item in voyages)
                {
                    Dictionary<string, object> row = item as Dictionary<string, object>;
                    if (row == null)
                    {
                        continue;
                    }
                    // Only the first entry of the boats array is kept; the boat stays empty when
                    // the array is missing, empty, or starts with a non-string.
                    string boat = "";
                    List<object> boats = SimpleJson.Arr(row, "boats");
                    if (boats != null && boats.Count > 0 && boats[0] is string first)
                    {
                        boat = first;
                    }
                    // Entries are kept even without an id, which then defaults to empty; distance
                    // and hours stay null when absent rather than becoming 0.
                    detail.VoyageList.Add(new SharedVoyageEntry
                    {
                        Id = SimpleJson.Str(row, "id", ""),
                        Name = SimpleJson.Str(row, "name", "Voyage"),
                        Submitter = SimpleJson.Str(row, "submitter", "unknown"),
                        DistanceNm = SimpleJson.Num(row, "distanceNm"),
                        Hours = SimpleJson.Num(row, "hours"),
                        Boat = boat,
                    });
                }
            }
            // The heatmap block is optional; ParseHeatmap returns at once on null, leaving
            // HeatmapLevels empty.
            ParseHeatmap(SimpleJson.Obj(obj, "heatmap"), detail.HeatmapLevels);
            return detail;
        }

        internal sealed class HeatmapCell
        {
            /// <summary>
            /// Grid indices from the cell key, counted in steps of the owning level's CellDegrees;
            /// they may be negative, since the key halves are parsed as signed integers.
            /// </summary>
            public int LatIndex;
            public int LonIndex;
            public int Count;
        }

        internal sealed class HeatmapLevel
        {
            public double CellDegrees;
            public int Max;
            public readonly List<HeatmapCell> Cells = new List<HeatmapCell>();
            /// <summary>
            /// Filled from the level's optional spoilerCells object, which uses the same key format
            /// as Cells; stays empty when that object is absent.
            /// </summary>
            public readonly List<HeatmapCell> SpoilerCells = new List<HeatmapCell>();
        }

        // Parses a {"levels":[{"cellDegrees":n,"max":n,"cells":{"y,x":n},"spoilerCells":{...}}]}
        // block into target, skipping levels and cells it cannot read. Cell keys are
        // "latIndex,lonIndex" on the grid keyed at cellDegrees; a count that is not a
        // number counts as 1.
        static void ParseHeatmap(Dictionary<string, object> heatmap, List<HeatmapLevel> target)
        {
            // Shared by ParseWorldDetail and ParseCourseBoard; it appends to target rather than
            // replacing its contents.
            List<object> levels = heatmap == null ? null : SimpleJson.Arr(heatmap, "levels");
            if (levels == null)
            {
                return;
            }
            foreach (object item in levels)
            {
                Dictionary<string, object> level = item as Dictionary<string, object>;
                double? cellDegrees = level == null ? null : SimpleJson.Num(level, "cellDegrees");
                Dictionary<string, object> cells = level == null ? null : SimpleJson.Obj(level, "cells");
                // A level needs a positive cellDegrees and a cells object; spoilerCells is
                // optional, so a level without cells is dropped even if it carries spoiler cells.
                if (cellDegrees == null || cellDegrees.Value <= 0 || cells == null)
                {
                    continue;
                }
                // Max is clamped to at least 1: a missing, zero or negative max becomes 1, while a
                // max of 7 stays 7.
                var lv = new HeatmapLevel
                {
                    CellDegrees = cellDegrees.Value,
                    Max = Math.Max(1, SimpleJson.Int(level, "max") ?? 1),
                };
                ParseCellDict(cells, lv.Cells);
                ParseCellDict(SimpleJson.Obj(level, "spoilerCells"), lv.SpoilerCells);
                target.Add(lv);
            }
        }

        static void ParseCellDict(Dictionary<string, object> cells, List<HeatmapCell> target)
        {
            if (cells == null)
            {
                return;
            }
            foreach (KeyValuePair<string, object> pair in cells)
            {
                // The comma must have characters on both sides, so keys such as "5," and ",3" are
                // rejected here.
                int comma = pair.Key.IndexOf(',');
                if (comma <= 0 || comma >= pair.Key.Length - 1)
                {
                    continue;
                }
                // Both halves must parse as invariant-culture integers; with several commas, as in
                // "1,2,3", the lon half "2,3" fails and the cell is skipped, while signed keys
                // such as "-3,12" pass.
                if (!int.TryParse(pair.Key.Substring(0, comma), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int latIndex)
                    || !int.TryParse(pair.Key.Substring(comma + 1), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int lonIndex))
                {
                    continue;
                }
                // Only a boxed double is read as a count; Math.Round rounds halves to even, so 2.6
                // gives 3, 2.5 gives 2 and 0.5 gives 0.
                int count = pair.Value is double d ? (int)Math.Round(d) : 1;
                // Zero and negative counts, including values that round to zero, are dropped
                // rather than stored.
                if (count > 0)
                {
                    target.Add(new HeatmapCell { LatIndex = latIndex, LonIndex = lonIndex, Count = count });
                }
            }
        }

        // --- data/courses.json -------------------------------------------------

        internal sealed class SiteCourseSummary
        {
            public string Id;
            public string Name;
            public string World;
            public int Runs;
            public bool Spoiler;
        }

        /// <summary>
        /// Same tolerance as ParseWorlds: an empty list for unreadable input, with rows lacking an
        /// id skipped.
        /// </summary>
        public static List<SiteCourseSummary> ParseCourses(string json)
        {
            var courses = new List<SiteCourseSummary>();
            List<object> items = SimpleJson.ParseArray(json);
            if (items == null)
            {
                return courses;
            }
            foreach (object item in items)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row == null)
                {
                    continue;
                }
                string id = SimpleJson.Str(row, "id");
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                // The id doubles as the default name, the world defaults to "vanilla", and Spoiler
                // is set only by an explicit true, so a missing or null flag means false.
                courses.Add(new SiteCourseSummary
                {
                    Id = id,
                    Name = SimpleJson.Str(row, "name", id),
                    World = SimpleJson.Str(row, "world", "vanilla"),
                    Runs = SimpleJson.Int(row, "runs") ?? 0,
                    Spoiler = SimpleJson.Bool(row, "spoiler") == true,
                });
            }
            return courses;
        }

        // --- data/boards/{id}.json --------------------------------------------

        // One course endpoint: a known island from the table, or an arbitrary
        // coordinate with an arrival radius. `Secret` flags island endpoints that are
        // not on the vanilla chart (Rock of Despair, Chronos, Bone Isle, Eleann, Saffron).
        internal sealed class CoursePlace
        {
            public string Name;
            public string IslandId;   // null for a bare coordinate
            public int? IslandNumber;
            public double Lat;
            public double Lon;
            public double ReachDeg;
            public bool IsIsland;
            public bool Secret;
            /// <summary>
            /// Set only for coordinate markers; island markers leave it null and carry only
            /// ReachDeg.
            /// </summary>
            public double? RadiusNm;
        }

        // One scoreboard row, ready to draw (rank is 1-based).
        internal sealed class BoardRun
        {
            /// <summary>
            /// Either the host's rank or, when that is absent, this run's position among the rows
            /// kept so far.
            /// </summary>
            public int Rank;
            public string Submitter;
            public double? GameHours;
            public double? IrlSeconds;
            public string Boat;
            public double? WindKnots;
        }

        // A whole community course, decoded for drawing: its name and markers, plus
        // every recorded run in the order the host sends them.
        internal sealed class CourseBoard
        {
            public string Id;
            public string Name;
            public string Author;
            public string Description;
            public string World;
            /// <summary>
            /// When true, Start stays null; Start is also null when the course has no start object
            /// or its marker cannot be placed.
            /// </summary>
            public bool AnyStart;
            public CoursePlace Start;
            /// <summary>
            /// When true, the finish object is not parsed as a place and Finish stays null.
            /// </summary>
            public bool FinishAtLastCheckpoint;
            public CoursePlace Finish;
            /// <summary>
            /// False only when the course's order field is "any" in any letter case; a missing
            /// order reads as ordered.
            /// </summary>
            public bool Ordered;
            // The ranking measure the host applied (/api/courses/{id}.rules).
            public string SortBy;
            // The course's honour rule, verbatim.
            public string HonourRule;
            public readonly List<CoursePlace> Checkpoints = new List<CoursePlace>();
            public readonly List<BoardRun> Runs = new List<BoardRun>();
            // Optional heatmap levels.
            public readonly List<HeatmapLevel> HeatmapLevels = new List<HeatmapLevel>();
        }

        /// <summary>
        /// Returns null unless the reply has a course object; runs and heatmap are read from the
        /// top level beside course, not from inside it.
        /// </summary>
        public static CourseBoard ParseCourseBoard(string json)
        {
            Dictionary<string, object> obj = SimpleJson.ParseObject(json);
            Dictionary<string, object> course = obj != null ? SimpleJson.Obj(obj, "course") : null;
            if (course == null)
            {
                return null;
            }
            var board = new CourseBoard
            {
                Id = SimpleJson.Str(course, "id", ""),
                Name = SimpleJson.Str(course, "name", ""),
                Author = SimpleJson.Str(course, "author", ""),
                Description = SimpleJson.Str(course, "description", ""),
                World = SimpleJson.Str(course, "world", "vanilla"),
                Ordered = !string.Equals(
                    SimpleJson.Str(course, "order", "ordered"), "any", StringComparison.OrdinalIgnoreCase),
            };
            Dictionary<string, object> rules = SimpleJson.Obj(course, "rules");
            // The "game" default is applied twice, as the Str default and again through ??, so
            // SortBy is "game" both when rules is missing and when Str yields null.
            board.SortBy = (rules != null ? SimpleJson.Str(rules, "sortBy", "game") : null) ?? "game";
            board.HonourRule = (rules != null ? SimpleJson.Str(rules, "honour", "") : null) ?? "";
            Dictionary<string, object> start = SimpleJson.Obj(course, "start");
            if (start != null)
            {
                // Start and finish follow the same pattern: a true flag replaces the marker,
                // otherwise the object is parsed as a place, which may still yield null.
                if (SimpleJson.Bool(start, "any") == true)
                {
                    board.AnyStart = true;
                }
                else
                {
                    board.Start = ParsePlace(start);
                }
            }
            List<object> checkpoints = SimpleJson.Arr(course, "checkpoints");
            if (checkpoints != null)
            {
                foreach (object item in checkpoints)
                {
                    // Checkpoints that ParsePlace cannot place are dropped, so later checkpoints
                    // move up and indices can differ from the host's list.
                    CoursePlace cp = ParsePlace(item as Dictionary<string, object>);
                    if (cp != null)
                    {
                        board.Checkpoints.Add(cp);
                    }
                }
            }
            Dictionary<string, object> finish = SimpleJson.Obj(course, "finish");
            if (finish != null)
            {
                if (SimpleJson.Bool(finish, "lastCheckpoint") == true)
                {
                    board.FinishAtLastCheckpoint = true;
                }
                else
                {
                    board.Finish = ParsePlace(finish);
                }
            }
            List<object> runs = SimpleJson.Arr(obj, "runs");
            if (runs != null)
            {
                foreach (object item in runs)
                {
                    Dictionary<string, object> run = item as Dictionary<string, object>;
                    if (run == null)
                    {
                        continue;
                    }
                    // Runs keep the host's order; a run with no rank takes its 1-based position
                    // among accepted runs, so the third kept run gets 3. Submitter defaults to
                    // "unknown", and times and wind stay null when absent.
                    board.Runs.Add(new BoardRun
                    {
                        Rank = SimpleJson.Int(run, "rank") ?? board.Runs.Count + 1,
                        Submitter = SimpleJson.Str(run, "submitter", "unknown"),
                        GameHours = SimpleJson.Num(run, "gameHours"),
                        IrlSeconds = SimpleJson.Num(run, "irlSeconds"),
                        Boat = SimpleJson.Str(run, "boat", ""),
                        WindKnots = SimpleJson.Num(run, "windKnots"),
                    });
                }
            }
            // Uses the same optional heatmap parse as world details.
            ParseHeatmap(SimpleJson.Obj(obj, "heatmap"), board.HeatmapLevels);
            return board;
        }

        // One marker: a known island endpoint wins, otherwise the arbitrary
        // coordinate it carries.
        static CoursePlace ParsePlace(Dictionary<string, object> obj)
        {
            // Null arrives here when a checkpoint entry is not an object, because the caller's
            // as-cast yields null.
            if (obj == null)
            {
                return null;
            }
            string islandId = SimpleJson.Str(obj, "island");
            if (!string.IsNullOrEmpty(islandId))
            {
                IslandSpec spec = IslandById(islandId);
                // An island found in the table takes all its data from the table, so any name,
                // lat, lon or radius in the JSON is ignored.
                if (spec != null)
                {
                    return new CoursePlace
                    {
                        Name = spec.Name,
                        IslandId = spec.Id,
                        IslandNumber = spec.Number,
                        Lat = spec.Lat,
                        Lon = spec.Lon,
                        ReachDeg = spec.ReachDeg,
                        IsIsland = true,
                        Secret = spec.Secret,
                    };
                }
            }
            // An island id the table lacks falls through to here, so such a marker is placed only
            // if it also carries lat and lon.
            double? lat = SimpleJson.Num(obj, "lat");
            double? lon = SimpleJson.Num(obj, "lon");
            // Both coordinates are required; a marker with neither a known island nor a full
            // position yields null.
            if (lat == null || lon == null)
            {
                return null;
            }
            // The radius defaults to 2 nm, giving ReachDeg = 2 / 140 ≈ 0.0143 degrees; the nm
            // value is also kept in RadiusNm.
            double radiusNm = SimpleJson.Num(obj, "radiusNm") ?? 2.0;
            return new CoursePlace
            {
                Name = SimpleJson.Str(obj, "name", "Mark"),
                Lat = lat.Value,
                Lon = lon.Value,
                ReachDeg = radiusNm / NmPerDegree,
                IsIsland = false,
                RadiusNm = radiusNm,
            };
        }
    }
}

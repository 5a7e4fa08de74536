/*
 * Reads a line-per-entry JSON recording into a ParsedLog, can merge a second log from the same
 * game into it, and serializes a chosen stretch of points, plus the port visits inside that
 * stretch, into a voyage JSON document. The same ParsedLog is used by the track-anchor builder,
 * the race-range finder and validator, and the waypoint extractor that drafts a course JSON. Every
 * course check goes through PointAtPlace, which accepts a point either by a matching island visit
 * close in time or by a planar distance measured in degrees. A world is identified by a key that
 * is either vanilla or a hash of ten ordered integer settings. The remaining helpers wrap voyage,
 * race and world data into markdown issue bodies and build the matching site and form links. All
 * members are static and share no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace VoyageRecorder
{
    /// <summary>
    /// Converts a JSONL recording into a Sailwind voyage JSON document (format "sailwind-voyage", version 1),
    /// and builds race-course drafts, issue bodies and links for the voyage site.
    /// </summary>
    internal static class VoyageExport
    {
        /// <summary>
        /// Written into the format field of every exported voyage document, together with
        /// VoyageVersion.
        /// </summary>
        public const string VoyageFormat = "sailwind-voyage";
        public const int VoyageVersion = 1;
        /// <summary>
        /// RepoOwner and RepoName are joined into every issue-form link built at the end of this
        /// class.
        /// </summary>
        public const string RepoOwner = "Mellavex";
        public const string RepoName = "sailwind-chartroom-voyages";
        /// <summary>
        /// Page links trim the trailing slash and then add their own, so the base address works
        /// with or without one.
        /// </summary>
        public const string SiteBaseUrl = "https://mellavex.github.io/sailwind-chartroom-voyages/";
        public const int MaxInlineIssueBytes = 60000;

        // ---- JSONL -> model ----

        private static readonly string[] WorldSettingKeys = {
            "seed", "islandSpread", "minArchipelagoSeparation", "minIslandSeparation",
            "lonMin", "lonMax", "latMin", "latMax", "borderExpander", "scrambler"
        };

        /// <summary>Parses the log; a session entry for a different game discards everything recorded before it.</summary>
        public static ParsedLog ParseJsonl(string jsonl)
        {
            // A null or empty input gives an empty log: GameId is empty, World is null and the
            // lists are empty.
            var log = new ParsedLog();
            if (string.IsNullOrEmpty(jsonl))
            {
                return log;
            }
            // currentGame holds the game id of the latest named session. pendingSessionBreak marks
            // that the next accepted position begins a new session after earlier points.
            string currentGame = null;
            bool pendingSessionBreak = false;
            // Ordinal comparison, so an undo matches a position id only when the text is
            // identical, including case.
            var undone = new HashSet<string>(StringComparer.Ordinal);
            var allEntries = new List<Dictionary<string, object>>();
            // Splitting on both CR and LF with empty entries removed handles LF and CRLF endings
            // and skips blank lines.
            string[] lines = jsonl.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                Dictionary<string, object> entry;
                // A line that fails to parse is skipped rather than aborting the parse, so a
                // truncated or malformed line costs only that line.
                try
                {
                    entry = SimpleJson.ParseObject(lines[i]);
                }
                catch
                {
                    continue;
                }
                if (entry == null)
                {
                    continue;
                }
                // Undo markers name the ids of entries to skip below.
                if (SimpleJson.Str(entry, "type", null) == "undo")
                {
                    string undoneId = SimpleJson.Str(entry, "id", null);
                    if (!string.IsNullOrEmpty(undoneId))
                    {
                        undone.Add(undoneId);
                    }
                    continue;
                }
                allEntries.Add(entry);
            }
            // This second pass starts only after every undo marker has been collected, so an undo
            // written later in the file still removes a position that appears before it.
            for (int i = 0; i < allEntries.Count; i++)
            {
                Dictionary<string, object> entry = allEntries[i];
                string type = SimpleJson.Str(entry, "type", null);
                if (type == "session")
                {
                    string game = SimpleJson.Str(entry, "game", "");
                    // Only a switch between two non-empty game ids resets. A session with no game
                    // id, or the very first session, keeps what came before. Example: sessions A,
                    // A, B keep A's points through the second A session and drop them all when B
                    // arrives.
                    if (!string.IsNullOrEmpty(game) && !string.IsNullOrEmpty(currentGame) && game != currentGame)
                    {
                        // GameId, World and Plugins are not cleared here. They are replaced below
                        // only when the new session entry carries them.
                        log.Points.Clear();
                        log.Visits.Clear();
                        log.VisitedIslands.Clear();
                        log.TerraIncognita = null;
                    }
                    if (!string.IsNullOrEmpty(game))
                    {
                        currentGame = game;
                        log.GameId = game;
                    }
                    var world = SimpleJson.Obj(entry, "world");
                    if (world != null)
                    {
                        log.World = world;
                    }
                    var plugins = SimpleJson.Arr(entry, "plugins");
                    if (plugins != null)
                    {
                        log.Plugins = plugins;
                    }
                    var terraIncognita = SimpleJson.Obj(entry, "terraIncognita");
                    if (terraIncognita != null)
                    {
                        log.TerraIncognita = terraIncognita;
                    }
                    // When this session entry is seen before any point, including right after a
                    // reset, no break is set. The first point of a log therefore never carries
                    // NewSession.
                    pendingSessionBreak = log.Points.Count > 0;
                    continue;
                }
                if (type == "position")
                {
                    // Undo applies only to positions. Port, depart and landfall entries are never
                    // removed by an undo marker.
                    string id = SimpleJson.Str(entry, "id", null);
                    if (!string.IsNullOrEmpty(id) && undone.Contains(id))
                    {
                        continue;
                    }
                    // T is game time in hours: day 3, hour 6.5 gives 3*24+6.5 = 78.5. A position
                    // missing any of day, hour, lat or lon is dropped and does not consume the
                    // pending session break.
                    int? day = SimpleJson.Int(entry, "day");
                    double? hour = SimpleJson.Num(entry, "hour");
                    double? lat = SimpleJson.Num(entry, "lat");
                    double? lon = SimpleJson.Num(entry, "lon");
                    if (!day.HasValue || !hour.HasValue || !lat.HasValue || !lon.HasValue)
                    {
                        continue;
                    }
                    log.Points.Add(new ParsedPoint
                    {
                        Id = id,
                        T = day.Value * 24.0 + hour.Value,
                        Utc = SimpleJson.Num(entry, "utc"),
                        Lat = lat.Value,
                        Lon = lon.Value,
                        Knots = SimpleJson.Num(entry, "knots"),
                        Course = SimpleJson.Num(entry, "course"),
                        WindFrom = SimpleJson.Num(entry, "windFrom"),
                        WindKnots = SimpleJson.Num(entry, "windKnots"),
                        WindSpeed = SimpleJson.Num(entry, "windSpeed"),
                        Boat = SimpleJson.Str(entry, "boat", null),
                        Hull = SimpleJson.Int(entry, "hull"),
                        Event = SimpleJson.Str(entry, "event", null),
                        NewSession = pendingSessionBreak
                    });
                    // The break flag belongs only to the first position after the session entry.
                    pendingSessionBreak = false;
                    continue;
                }
                if (type == "port" || type == "depart")
                {
                    // A visit needs day, hour and a non-empty port name. A missing island becomes
                    // -1, which is kept on the visit but not added to VisitedIslands.
                    int? day = SimpleJson.Int(entry, "day");
                    double? hour = SimpleJson.Num(entry, "hour");
                    string port = SimpleJson.Str(entry, "port", null);
                    if (day.HasValue && hour.HasValue && !string.IsNullOrEmpty(port))
                    {
                        int island = SimpleJson.Int(entry, "island") ?? -1;
                        if (island >= 0)
                        {
                            log.VisitedIslands.Add(island);
                        }
                        log.Visits.Add(new ParsedVisit
                        {
                            Kind = type == "depart" ? "depart" : "arrive",
                            Port = port,
                            Island = island,
                            T = day.Value * 24.0 + hour.Value,
                            Utc = SimpleJson.Num(entry, "utc")
                        });
                    }
                    continue;
                }
                if (type == "landfall")
                {
                    // A landfall entry only adds to VisitedIslands. It creates no visit and no
                    // point, and ids that are not island numbers are ignored.
                    int island;
                    if (int.TryParse(SimpleJson.Str(entry, "islandId", null), out island) && island >= 0)
                    {
                        log.VisitedIslands.Add(island);
                    }
                }
            }
            return log;
        }

        // ---- Model -> document ----

        internal sealed class ParsedPoint
        {
            /// <summary>
            /// The entry id that undo markers refer to. It may be null, and a point without an id
            /// can never be undone.
            /// </summary>
            public string Id;
            /// <summary>
            /// Game time in hours (day*24+hour). This value drives sorting, merge deduplication,
            /// visit matching and day labels.
            /// </summary>
            public double T;
            public double? Utc;
            public double Lat, Lon;
            public double? Knots, Course;
            public double? WindFrom, WindKnots, WindSpeed;
            public string Boat;
            public int? Hull;
            public string Event;
            /// <summary>
            /// True on the first position recorded after a session entry, when earlier positions
            /// already existed. Distance totals skip the segment that ends on such a point.
            /// </summary>
            public bool NewSession;
        }

        internal sealed class ParsedVisit
        {
            /// <summary>
            /// Holds arrive for port entries and depart for depart entries. Waypoint extraction
            /// uses only arrive.
            /// </summary>
            public string Kind;
            public string Port;
            /// <summary>
            /// Holds -1 when the source entry had no island number. Island-number checks in
            /// PointAtPlace compare against this field.
            /// </summary>
            public int Island;
            public double T;
            public double? Utc;
        }

        /// <summary>
        /// The output of ParseJsonl and MergeSidecarLog. The list fields are readonly references,
        /// but their contents are filled and cleared by the parser.
        /// </summary>
        internal sealed class ParsedLog
        {
            /// <summary>
            /// Empty rather than null when no session named a game. Merging and hashing treat an
            /// empty id as unknown.
            /// </summary>
            public string GameId = "";
            public Dictionary<string, object> World;
            public List<object> Plugins;
            public Dictionary<string, object> TerraIncognita;
            public readonly List<ParsedPoint> Points = new List<ParsedPoint>();
            public readonly List<ParsedVisit> Visits = new List<ParsedVisit>();
            public readonly HashSet<int> VisitedIslands = new HashSet<int>();
        }

        /// <summary>
        /// Summary of one export: the serialized document plus the figures about the selected
        /// stretch that were computed while building it.
        /// </summary>
        internal sealed class ExportResult
        {
            public string Json;
            public string WorldKey;
            public Dictionary<string, object> World;
            /// <summary>
            /// Counts points after marks were filtered out, so it can be smaller than the index
            /// range that was selected.
            /// </summary>
            public int PointCount;
            public double StartT;
            public double EndT;
            /// <summary>
            /// A rough figure rounded to one decimal, computed at 140 NM per degree of planar
            /// distance.
            /// </summary>
            public double DistanceNm;
            public string Boat;
            /// <summary>
            /// True when the stretch was chosen from race markers, or when an explicit index range
            /// contains a race-start or race-finish point.
            /// </summary>
            public bool HasRaceMarkers;
        }

        /// <summary>
        /// Merges a sidecar log into the main log when both belong to the same game: points and visits are combined in time order, points with the same time and event are kept once.</summary>
        public static ParsedLog MergeSidecarLog(ParsedLog primary, ParsedLog sidecar)
        {
            // An empty sidecar leaves the primary unchanged. If the primary is null, a fresh empty
            // log is returned instead.
            if (sidecar == null || (sidecar.Points.Count == 0 && sidecar.Visits.Count == 0))
            {
                return primary ?? new ParsedLog();
            }
            // A primary with no points, no visits and no game id is replaced entirely by the
            // sidecar.
            if (primary == null || (primary.Points.Count == 0 && primary.Visits.Count == 0 && string.IsNullOrEmpty(primary.GameId)))
            {
                return sidecar;
            }
            // Logs from two different known games are never mixed, so the sidecar is dropped. If
            // either id is empty, the merge goes ahead.
            if (!string.IsNullOrEmpty(primary.GameId) && !string.IsNullOrEmpty(sidecar.GameId) && !string.Equals(primary.GameId, sidecar.GameId, StringComparison.Ordinal))
            {
                return primary;
            }
            ParsedLog merged = new ParsedLog();
            merged.GameId = !string.IsNullOrEmpty(primary.GameId) ? primary.GameId : sidecar.GameId;
            // The primary's world, plugins and Terra Incognita islands take precedence. The
            // sidecar's are used only where the primary has none.
            merged.World = primary.World ?? sidecar.World;
            merged.Plugins = primary.Plugins ?? sidecar.Plugins;
            merged.TerraIncognita = primary.TerraIncognita ?? sidecar.TerraIncognita;
            List<ParsedPoint> combined = new List<ParsedPoint>(primary.Points.Count + sidecar.Points.Count);
            combined.AddRange(primary.Points);
            combined.AddRange(sidecar.Points);
            // After sorting by T, a point is skipped when it is within 1e-5 hours of the last kept
            // point and has the same Event (null equals null). Example: both logs hold a plain
            // position at T 50.0, and only one is kept. Only neighbours in the sorted order are
            // compared.
            combined.Sort((a, b) => a.T.CompareTo(b.T));
            for (int i = 0; i < combined.Count; i++)
            {
                if (merged.Points.Count > 0 && Math.Abs(combined[i].T - merged.Points[merged.Points.Count - 1].T) < 1e-5 &&
                    string.Equals(combined[i].Event, merged.Points[merged.Points.Count - 1].Event, StringComparison.Ordinal))
                {
                    continue;
                }
                merged.Points.Add(combined[i]);
            }
            merged.Visits.AddRange(primary.Visits);
            merged.Visits.AddRange(sidecar.Visits);
            // Visits from both logs are combined and ordered by T so later time filtering and
            // labelling see them in sequence.
            merged.Visits.Sort((a, b) => a.T.CompareTo(b.T));
            foreach (int id in primary.VisitedIslands)
            {
                merged.VisitedIslands.Add(id);
            }
            foreach (int id in sidecar.VisitedIslands)
            {
                merged.VisitedIslands.Add(id);
            }
            return merged;
        }

        /// <summary>
        /// Picks a stretch of points, drops marks unless asked, and serializes those points plus
        /// the visits whose time falls inside the stretch. An explicit index range wins over
        /// raceStretchOnly. Throws InvalidOperationException when the log, or the filtered stretch,
        /// has fewer than two points.
        /// </summary>
        public static ExportResult BuildVoyageJson(ParsedLog log, string recorderVersion, bool raceStretchOnly, string name = "", string note = "", bool includeMarks = false, DateTime? exportedUtc = null, int? fromIndex = null, int? toIndex = null)
        {
            if (log == null || log.Points.Count < 2)
            {
                throw new InvalidOperationException("Need at least two recorded positions to export a voyage.");
            }
            int from = 0, to = log.Points.Count - 1;
            bool sawRaceMarkers = false;
            // Both indices are clamped into range and to is never below from. Example: fromIndex 5
            // and toIndex 2 on a 10-point log gives the range 5..5, which then fails the two-point
            // check.
            if (fromIndex.HasValue || toIndex.HasValue)
            {
                // A missing fromIndex defaults to 0 and a missing toIndex to the last point.
                from = Math.Max(0, Math.Min(log.Points.Count - 1, fromIndex ?? 0));
                to = Math.Max(from, Math.Min(log.Points.Count - 1, toIndex ?? log.Points.Count - 1));
                for (int i = from; i <= to; i++)
                {
                    if (log.Points[i].Event == "race-start" || log.Points[i].Event == "race-finish")
                    {
                        sawRaceMarkers = true;
                        break;
                    }
                }
            }
            else if (raceStretchOnly)
            {
                // The race stretch starts at the latest race-start and ends at the last
                // race-finish after it. Example: starts at 10 and 40 and finishes at 30, 55 and 60
                // give 40..60. Without a finish the stretch runs to the end; without a start the
                // whole log is used.
                int start = -1;
                for (int i = log.Points.Count - 1; i >= 0; i--)
                {
                    if (log.Points[i].Event == "race-start")
                    {
                        start = i;
                        break;
                    }
                }
                if (start >= 0)
                {
                    sawRaceMarkers = true;
                    from = start;
                    int finish = -1;
                    for (int i = start + 1; i < log.Points.Count; i++)
                    {
                        if (log.Points[i].Event == "race-finish")
                        {
                            finish = i;
                        }
                    }
                    if (finish > start)
                    {
                        to = finish;
                    }
                }
            }

            List<ParsedPoint> points = new List<ParsedPoint>(to - from + 1);
            // When a skipped mark carried the session break, the break moves onto the next kept
            // point through a copy, so points in the caller's log are not modified.
            bool pendingSessionBreak = false;
            for (int i = from; i <= to; i++)
            {
                ParsedPoint source = log.Points[i];
                if (!includeMarks && source.Event == "mark")
                {
                    pendingSessionBreak |= source.NewSession;
                    continue;
                }
                points.Add(pendingSessionBreak && !source.NewSession ? CloneWithSessionBreak(source) : source);
                pendingSessionBreak = false;
            }
            if (points.Count < 2)
            {
                throw new InvalidOperationException("The selected stretch has fewer than two positions.");
            }

            // Visits are filtered by this time window, not by point index, so a visit recorded
            // between two kept points still falls inside.
            double startT = points[0].T;
            double endT = points[points.Count - 1].T;
            // A log with no world gets a placeholder whose kind is unknown. WorldKey returns null
            // for that placeholder.
            Dictionary<string, object> world = log.World ?? new Dictionary<string, object> { { "kind", "unknown" } };

            // Name and note are trimmed and cut to 80 and 500 characters. The raw game id is never
            // written; only its hash is.
            Dictionary<string, object> doc = new Dictionary<string, object>
            {
                { "format", VoyageFormat },
                { "version", VoyageVersion },
                { "exported", (exportedUtc ?? DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture) },
                { "chartroom", "voyage-recorder-" + recorderVersion },
                { "name", TrimMax(name, 80) },
                { "note", TrimMax(note, 500) },
                { "world", world },
                { "game", HashGameId(log.GameId) }
            };
            if (log.Plugins != null)
            {
                doc["plugins"] = log.Plugins;
            }
            if (log.TerraIncognita != null)
            {
                doc["terraIncognita"] = log.TerraIncognita;
            }

            // Time is rounded to 4 decimals, coordinates to 7, utc to 3, and speeds and angles to
            // 1. Optional fields are written only when present.
            List<object> pointJson = new List<object>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                ParsedPoint p = points[i];
                Dictionary<string, object> o = new Dictionary<string, object>
                {
                    { "t", Round(p.T, 4) },
                    { "lat", Round(p.Lat, 7) },
                    { "lon", Round(p.Lon, 7) }
                };
                if (p.Utc.HasValue)
                {
                    o["utc"] = Round(p.Utc.Value, 3);
                }
                if (p.Knots.HasValue)
                {
                    o["knots"] = Round(p.Knots.Value, 1);
                }
                if (p.Course.HasValue)
                {
                    o["course"] = Round(p.Course.Value, 1);
                }
                if (p.WindFrom.HasValue)
                {
                    o["windFrom"] = Round(p.WindFrom.Value, 1);
                }
                if (p.WindKnots.HasValue)
                {
                    o["windKnots"] = Round(p.WindKnots.Value, 1);
                }
                if (p.WindSpeed.HasValue)
                {
                    o["windSpeed"] = Round(p.WindSpeed.Value, 1);
                }
                if (!string.IsNullOrEmpty(p.Boat))
                {
                    o["boat"] = p.Boat;
                }
                if (p.Hull.HasValue)
                {
                    o["hull"] = p.Hull.Value;
                }
                if (!string.IsNullOrEmpty(p.Event))
                {
                    o["event"] = p.Event;
                }
                // The first exported point never carries newSession, even if it opened a session
                // in the full log.
                if (i > 0 && p.NewSession)
                {
                    o["newSession"] = true;
                }
                pointJson.Add(o);
            }
            doc["points"] = pointJson;

            List<object> visitJson = new List<object>();
            foreach (ParsedVisit v in log.Visits)
            {
                if (v.T < startT || v.T > endT)
                {
                    continue;
                }
                Dictionary<string, object> o = new Dictionary<string, object>
                {
                    { "kind", v.Kind },
                    { "port", v.Port },
                    { "island", v.Island },
                    { "t", Round(v.T, 4) }
                };
                if (v.Utc.HasValue)
                {
                    o["utc"] = Round(v.Utc.Value, 3);
                }
                visitJson.Add(o);
            }
            doc["visits"] = visitJson;

            // rough NM estimate: 140 NM per degree, skipping session breaks and jumps of 5 degrees or more
            double distanceNm = 0;
            // The reported boat is the first non-empty boat name in the stretch, or empty if none
            // is recorded.
            string boat = "";
            for (int i = 0; i < points.Count; i++)
            {
                if (string.IsNullOrEmpty(boat) && !string.IsNullOrEmpty(points[i].Boat))
                {
                    boat = points[i].Boat;
                }
                // A segment ending on a session break is not counted, because its two ends belong
                // to different sessions.
                if (i == 0 || points[i].NewSession)
                {
                    continue;
                }
                // Planar distance in degrees. Example: a step of 0.3 lat and 0.4 lon is 0.5
                // degrees, counted as 70 NM.
                double dLat = points[i].Lat - points[i - 1].Lat;
                double dLon = points[i].Lon - points[i - 1].Lon;
                double seg = Math.Sqrt(dLat * dLat + dLon * dLon);
                if (seg < 5)
                {
                    distanceNm += seg * ChartroomCatalog.NmPerDegree;
                }
            }

            return new ExportResult
            {
                Json = SimpleJson.Stringify(doc),
                WorldKey = WorldKey(world),
                World = world,
                PointCount = points.Count,
                StartT = startT,
                EndT = endT,
                DistanceNm = Math.Round(distanceNm, 1),
                Boat = boat,
                HasRaceMarkers = sawRaceMarkers
            };
        }

        /// <summary>Anonymous game id: first 8 bytes of sha256("sailwind-voyage:" + gameId) as hex.</summary>
        public static string HashGameId(string game)
        {
            // A null or empty game id gives an empty string, which then becomes the document's
            // game field.
            if (string.IsNullOrEmpty(game))
            {
                return "";
            }
            using (SHA256 sha = SHA256.Create())
            {
                // The same game id always gives the same 16 hex characters, so voyages from one
                // game share a value while the raw id is not written.
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes("sailwind-voyage:" + game));
                StringBuilder sb = new StringBuilder(16);
                // Each of the first 8 digest bytes becomes two lowercase hex digits.
                for (int i = 0; i < 8; i++)
                {
                    sb.Append(digest[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        /// <summary>Canonical world key: "vanilla", "ss-" + FNV-1a-64 of the ordered Scrambled Seas settings, or null when the world isn't recognisable.</summary>
        public static string WorldKey(Dictionary<string, object> world)
        {
            if (world == null)
            {
                return null;
            }
            // Only the kinds vanilla and scrambled are recognised. Any other kind, including the
            // unknown placeholder, gives null.
            string kind = SimpleJson.Str(world, "kind", null);
            if (kind == "vanilla")
            {
                return "vanilla";
            }
            if (kind != "scrambled")
            {
                return null;
            }
            // All four bounds must be present and strictly ordered. An empty or inverted box gives
            // null.
            int? lonMin = SimpleJson.Int(world, "lonMin");
            int? lonMax = SimpleJson.Int(world, "lonMax");
            int? latMin = SimpleJson.Int(world, "latMin");
            int? latMax = SimpleJson.Int(world, "latMax");
            if (!lonMin.HasValue || !lonMax.HasValue || !latMin.HasValue || !latMax.HasValue)
            {
                return null;
            }
            if (lonMin.Value >= lonMax.Value || latMin.Value >= latMax.Value)
            {
                return null;
            }
            // Settings are joined in the fixed WorldSettingKeys order, producing a string like
            // seed=1&islandSpread=2&..., so key order in the source dictionary cannot change the
            // hash. Any missing setting gives null.
            string[] parts = new string[WorldSettingKeys.Length];
            for (int i = 0; i < WorldSettingKeys.Length; i++)
            {
                int? value = SimpleJson.Int(world, WorldSettingKeys[i]);
                if (!value.HasValue)
                {
                    return null;
                }
                parts[i] = WorldSettingKeys[i] + "=" + value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // The result is the prefix ss- followed by 16 hex digits.
            return "ss-" + Fnv1a64Hex(string.Join("&", parts));
        }

        /// <summary>Canonical world key for the current <see cref="WorldInfo"/>, or null when unrecognisable.</summary>
        public static string WorldKey(WorldInfo world)
        {
            // Must produce the same canonical string as the dictionary overload, with the same key
            // order and invariant formatting; otherwise one world would get two different keys.
            if (world == null)
            {
                return null;
            }
            // A null world gives null, but any world that is not scrambled is treated as vanilla.
            if (!world.Scrambled)
            {
                return "vanilla";
            }
            if (world.LonMin >= world.LonMax || world.LatMin >= world.LatMax)
            {
                return null;
            }
            // Unlike the dictionary overload, this one does not check that values are present; it
            // formats whatever the fields hold.
            string canonical = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "seed={0}&islandSpread={1}&minArchipelagoSeparation={2}&minIslandSeparation={3}&lonMin={4}&lonMax={5}&latMin={6}&latMax={7}&borderExpander={8}&scrambler={9}",
                world.Seed, world.IslandSpread, world.MinArchipelagoSeparation, world.MinIslandSeparation, world.LonMin, world.LonMax, world.LatMin, world.LatMax, world.BorderExpander, world.Scrambler);
            return "ss-" + Fnv1a64Hex(canonical);
        }

        // ---- Track anchors and race checks ----

        internal sealed class TrackAnchor
        {
            /// <summary>
            /// An index into log.Points. Anchors are returned sorted by this value.
            /// </summary>
            public int PointIndex;
            public double T;
            public string Label;
        }

        /// <summary>Labelled pins along the track: start, day changes, race markers and marks, port arrivals/departures and the latest position; evenly spaced points when there is little else.</summary>
        public static List<TrackAnchor> BuildTrackAnchors(ParsedLog log)
        {
            // Returns an empty list for a null log or a log with no points.
            List<TrackAnchor> anchors = new List<TrackAnchor>();
            if (log == null || log.Points.Count == 0)
            {
                return anchors;
            }
            // Day numbers use floor, so T 50 gives D2 and a negative T of -1 gives D-1.
            string DayPrefix(double t)
            {
                return "D" + ((int)Math.Floor(t / 24.0)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // Anchors are keyed by point index, so each point ends up with at most one label.
            Dictionary<int, TrackAnchor> byIndex = new Dictionary<int, TrackAnchor>();
            // overwrite decides which label a shared index keeps
            void AddOrPrefer(int idx, string label, bool overwrite)
            {
                if (idx < 0 || idx >= log.Points.Count) return;
                TrackAnchor existing;
                if (byIndex.TryGetValue(idx, out existing) && !overwrite) return;
                byIndex[idx] = new TrackAnchor { PointIndex = idx, T = log.Points[idx].T, Label = label };
            }
            // Start is added first without overwrite, so only a later call that does overwrite,
            // such as a visit that snaps to index 0, can replace it.
            AddOrPrefer(0, DayPrefix(log.Points[0].T) + " · Start", false);
            int lastDay = (int)Math.Floor(log.Points[0].T / 24.0);
            int marks = 0;
            // The first and last points are skipped here because they are labelled Start and
            // Latest.
            for (int i = 1; i < log.Points.Count - 1; i++)
            {
                ParsedPoint p = log.Points[i];
                int day = (int)Math.Floor(p.T / 24.0);
                // Race events and marks overwrite any label already at that index. Marks are
                // numbered in track order, so the third mark becomes Mark #3.
                if (p.Event == "race-start")
                {
                    AddOrPrefer(i, DayPrefix(p.T) + " · Race start", true);
                }
                else if (p.Event == "race-finish")
                {
                    AddOrPrefer(i, DayPrefix(p.T) + " · Race finish", true);
                }
                else if (p.Event == "mark")
                {
                    marks++;
                    AddOrPrefer(i, DayPrefix(p.T) + " · Mark #" + marks, true);
                }
                else if (day != lastDay)
                {
                    // A day-change label uses the point's day, so T 49 gives D2 · Day 2. It never
                    // replaces an existing label.
                    AddOrPrefer(i, DayPrefix(p.T) + " · Day " + day, false);
                }
                // lastDay advances on every point, including event points, so a day change that
                // lands on a race event or mark gets no separate Day label.
                lastDay = day;
            }
            foreach (ParsedVisit visit in log.Visits)
            {
                // Each visit snaps to the time-nearest point and overwrites that point's label. A
                // later visit snapping to the same point replaces an earlier one. The label's day
                // comes from the visit's own time.
                int idx = NearestPointIndex(log.Points, visit.T);
                if (idx >= 0) AddOrPrefer(idx, DayPrefix(visit.T) + " · " + (visit.Kind == "depart" ? "Left " : "At ") + visit.Port, true);
            }
            int lastIdx = log.Points.Count - 1;
            // Latest does not overwrite, so a port label already on the final point is kept.
            AddOrPrefer(lastIdx, DayPrefix(log.Points[lastIdx].T) + " · Latest", false);
            // sparse fallback: evenly spaced intermediate labels
            if (byIndex.Count <= 2 && log.Points.Count > 2)
            {
                int stride = Math.Max(1, log.Points.Count / 10);
                for (int i = stride; i < log.Points.Count - 1; i += stride)
                {
                    AddOrPrefer(i, DayPrefix(log.Points[i].T) + " · Point " + (i + 1), false);
                }
            }
            anchors.AddRange(byIndex.Values);
            // Dictionary enumeration order is not relied on; anchors are sorted by index before
            // returning.
            anchors.Sort((a, b) => a.PointIndex.CompareTo(b.PointIndex));
            return anchors;
        }

        /// <summary>Range of point indices that sit on the race course: last recorded marker pair, else the course's start to its finish. Returns false when there's no sensible recorded stretch.</summary>
        public static bool FindRaceRange(ParsedLog log, ChartroomCatalog.CourseBoard course, out int fromIndex, out int toIndex)
        {
            // The outputs default to the whole log even when false is returned.
            fromIndex = 0;
            toIndex = log != null && log.Points.Count > 0 ? log.Points.Count - 1 : 0;
            if (log == null || log.Points.Count < 2)
            {
                return false;
            }
            // Markers first
            int start = -1;
            // Recorded markers take priority over course geometry, using the same rule as
            // BuildVoyageJson: the latest race-start, and the last race-finish after it or else
            // the log's end.
            for (int i = log.Points.Count - 1; i >= 0; i--)
            {
                if (log.Points[i].Event == "race-start")
                {
                    start = i;
                    break;
                }
            }
            if (start >= 0)
            {
                int finish = -1;
                for (int i = start + 1; i < log.Points.Count; i++)
                {
                    if (log.Points[i].Event == "race-finish")
                    {
                        finish = i;
                    }
                }
                fromIndex = start;
                toIndex = finish > start ? finish : log.Points.Count - 1;
                return true;
            }
            if (course == null)
            {
                return false;
            }
            // AnyStart leaves startPlace null. The geometric fallback then always fails, so such a
            // course yields a range only through markers.
            ChartroomCatalog.CoursePlace startPlace = course.AnyStart ? null : course.Start;
            // The finish is the last checkpoint when FinishAtLastCheckpoint is set and the course
            // has checkpoints.
            ChartroomCatalog.CoursePlace finishPlace = course.FinishAtLastCheckpoint && course.Checkpoints.Count > 0
                ? course.Checkpoints[course.Checkpoints.Count - 1]
                : course.Finish;
            int endHit = -1;
            // Searches backwards for the latest point at the finish, then backwards from there for
            // the latest start point before it. Example: start hits at 5 and 20 with finish hits
            // at 30 and 45 give 20..45. Index 0 is never taken as the finish.
            for (int i = log.Points.Count - 1; i >= 1; i--)
            {
                if (finishPlace != null && PointAtPlace(log.Points[i], finishPlace, log.Visits))
                {
                    endHit = i;
                    break;
                }
            }
            if (endHit > 0 && startPlace != null)
            {
                for (int i = endHit - 1; i >= 0; i--)
                {
                    if (PointAtPlace(log.Points[i], startPlace, log.Visits))
                    {
                        fromIndex = i;
                        toIndex = endHit;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Validates a run stretch against course rules: must reach everything, in order for fixed-order races.</summary>
        public static RaceCheckResult ValidateRaceRun(ParsedLog log, ChartroomCatalog.CourseBoard course, int fromIndex, int toIndex)
        {
            // Rejects a range that is reversed, has fewer than two points or falls outside the
            // log.
            if (log == null || course == null || log.Points.Count < 2 || fromIndex < 0 || toIndex <= fromIndex || toIndex >= log.Points.Count)
            {
                return new RaceCheckResult { Valid = false, Summary = "Need at least two positions in the selected stretch." };
            }
            // cursor is the earliest index at which the next place may be hit. When a start is
            // required, its first hit moves the cursor there.
            int cursor = fromIndex;
            if (!course.AnyStart && course.Start != null)
            {
                int startHit = FindPlaceHit(log, course.Start, fromIndex, toIndex);
                if (startHit < 0)
                {
                    return new RaceCheckResult { Valid = false, Summary = "Stretch does not reach start (" + course.Start.Name + ")." };
                }
                cursor = startHit;
            }
            int n = course.Checkpoints.Count;
            // In a fixed-order course each checkpoint is searched from the previous hit, so two
            // places may share one index. Example: checkpoint A hit at 12 means B is searched from
            // 12 onward.
            if (course.Ordered)
            {
                for (int i = 0; i < n; i++)
                {
                    ChartroomCatalog.CoursePlace cp = course.Checkpoints[i];
                    int hit = FindPlaceHit(log, cp, cursor, toIndex);
                    if (hit < 0)
                    {
                        return new RaceCheckResult { Valid = false, Summary = "Missing checkpoint " + (i + 1) + "/" + n + ": " + cp.Name };
                    }
                    cursor = hit;
                }
            }
            else
            {
                // In an any-order course every checkpoint is searched from the same cursor. Only
                // the latest of their first hits moves the cursor, so the finish must come after
                // every checkpoint has first been reached.
                int lastCheckpointIndex = cursor;
                for (int i = 0; i < n; i++)
                {
                    ChartroomCatalog.CoursePlace cp = course.Checkpoints[i];
                    int hit = FindPlaceHit(log, cp, cursor, toIndex);
                    if (hit < 0)
                    {
                        return new RaceCheckResult { Valid = false, Summary = "Missing checkpoint: " + cp.Name };
                    }
                    if (hit > lastCheckpointIndex) lastCheckpointIndex = hit;
                }
                cursor = lastCheckpointIndex;
            }
            // The finish is searched from the cursor. With FinishAtLastCheckpoint there is no
            // separate finish check, because the last checkpoint was already found.
            if (!course.FinishAtLastCheckpoint && course.Finish != null)
            {
                int finishHit = FindPlaceHit(log, course.Finish, cursor, toIndex);
                if (finishHit < 0)
                {
                    return new RaceCheckResult { Valid = false, Summary = "Stretch does not reach finish (" + course.Finish.Name + ")." };
                }
            }
            return new RaceCheckResult
            {
                Valid = true,
                Summary = n > 0 ? ("Valid run (" + n + "/" + n + " checkpoints reached)") : "Valid run (start and finish reached)"
            };
        }

        internal sealed class RaceCheckResult
        {
            public bool Valid;
            public string Summary;
        }

        // ---- Race-course drafts ----

        internal sealed class CourseStopInput
        {
            /// <summary>
            /// The catalog island id. It is null for marks and for ports that could not be matched
            /// to a vanilla island.
            /// </summary>
            public string IslandId;
            public string Name;
            public double Lat, Lon;
            public bool Secret;
        }

        /// <summary>Waypoints from a recording: arrivals and recorded markers in time order, consecutive duplicates dropped, at most 12.</summary>
        public static List<CourseStopInput> ExtractWaypointsFromLog(ParsedLog log)
        {
            List<CourseStopInput> stops = new List<CourseStopInput>();
            if (log == null || log.Points.Count == 0)
            {
                return stops;
            }
            // Island numbers are matched against the vanilla catalog only when the log's world is
            // vanilla.
            bool vanilla = string.Equals(WorldKey(log.World), "vanilla", StringComparison.OrdinalIgnoreCase);
            List<Tuple<double, CourseStopInput>> timed = new List<Tuple<double, CourseStopInput>>();
            foreach (ParsedVisit v in log.Visits)
            {
                if (v.Kind != "arrive")
                {
                    continue;
                }
                // Only arrivals become stops. A matched island supplies its catalog name and
                // coordinates; otherwise the port name and the position of the time-nearest point
                // are used.
                ChartroomCatalog.IslandSpec isle = null;
                if (vanilla && v.Island >= 0)
                {
                    foreach (ChartroomCatalog.IslandSpec spec in ChartroomCatalog.VanillaIslands)
                    {
                        if (spec.Number.HasValue && spec.Number.Value == v.Island)
                        {
                            isle = spec;
                            break;
                        }
                    }
                }
                int nearest = NearestPointIndex(log.Points, v.T);
                double lat = isle != null ? isle.Lat : (nearest >= 0 ? log.Points[nearest].Lat : 0);
                double lon = isle != null ? isle.Lon : (nearest >= 0 ? log.Points[nearest].Lon : 0);
                timed.Add(Tuple.Create(v.T, new CourseStopInput
                {
                    IslandId = isle != null ? isle.Id : null,
                    Name = isle != null ? isle.Name : v.Port,
                    Lat = lat,
                    Lon = lon,
                    Secret = isle != null && isle.Secret
                }));
            }
            // Every mark and race event (start, checkpoint and finish) becomes a numbered waypoint
            // at that point's position.
            int marks = 0;
            foreach (ParsedPoint p in log.Points)
            {
                if (p.Event == "mark" || p.Event == "race-start" || p.Event == "race-checkpoint" || p.Event == "race-finish")
                {
                    marks++;
                    timed.Add(Tuple.Create(p.T, new CourseStopInput
                    {
                        Name = "Waypoint " + marks,
                        Lat = p.Lat,
                        Lon = p.Lon,
                        Secret = false
                    }));
                }
            }
            // Arrivals and waypoints are merged into one list ordered by game time.
            timed.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            foreach (Tuple<double, CourseStopInput> item in timed)
            {
                CourseStopInput stop = item.Item2;
                // Consecutive stops with the same name, ignoring case, collapse to the first.
                // Non-adjacent repeats stay, so A, A, B, A gives A, B, A.
                if (stops.Count > 0 && string.Equals(stops[stops.Count - 1].Name, stop.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                stops.Add(stop);
                // Stops at 12 entries, counted after duplicates are dropped.
                if (stops.Count >= 12)
                {
                    break;
                }
            }
            return stops;
        }

        /// <summary>
        /// The first stop becomes the start and the rest become checkpoints in the given order; the
        /// finish is set to the last checkpoint. Throws InvalidOperationException with a message
        /// for the user when the name is missing, there are fewer than two stops, or there is no
        /// world key.
        /// </summary>
        public static string BuildSimpleCourseJson(string courseName, string worldKey, string author, IList<CourseStopInput> stops, bool ordered, string description, out string courseId)
        {
            string title = TrimMax(courseName, 80);
            if (string.IsNullOrEmpty(title))
            {
                throw new InvalidOperationException("Enter a race name first.");
            }
            if (stops == null || stops.Count < 2)
            {
                throw new InvalidOperationException("Add at least a start and finish port.");
            }
            if (string.IsNullOrEmpty(worldKey))
            {
                throw new InvalidOperationException("Could not determine the current world.");
            }
            // courseId is assigned only after validation succeeds. On a throw the caller receives
            // no id.
            courseId = SlugifyCourseId(title);
            bool vanilla = string.Equals(worldKey, "vanilla", StringComparison.OrdinalIgnoreCase);
            // In a vanilla world a catalog island is referenced by its id alone. Any other stop
            // becomes a named point with a fixed 3 NM radius and coordinates rounded to 4
            // decimals.
            Dictionary<string, object> MakeTarget(CourseStopInput stop)
            {
                if (vanilla && !string.IsNullOrEmpty(stop.IslandId))
                {
                    return new Dictionary<string, object> { { "island", stop.IslandId } };
                }
                return new Dictionary<string, object>
                {
                    { "name", TrimMax(string.IsNullOrEmpty(stop.Name) ? "Mark" : stop.Name, 60) },
                    { "lat", Round(stop.Lat, 4) },
                    { "lon", Round(stop.Lon, 4) },
                    { "radiusNm", 3.0 }
                };
            }
            List<object> checkpoints = new List<object>();
            bool anySecret = false;
            for (int i = 0; i < stops.Count; i++)
            {
                // The Secret flag is checked on every stop, including the start. Any secret stop
                // marks the whole course as a spoiler.
                if (stops[i].Secret)
                {
                    anySecret = true;
                }
                if (i == 0)
                {
                    continue;
                }
                checkpoints.Add(MakeTarget(stops[i]));
            }
            // Rules are fixed defaults: sort by game time, any mods, no boat or hull limits, and
            // an empty honour text.
            Dictionary<string, object> doc = new Dictionary<string, object>
            {
                { "id", courseId },
                { "version", 1 },
                { "name", title },
                { "author", TrimMax(author ?? "", 60) },
                { "description", TrimMax(description ?? "", 1000) },
                { "world", worldKey },
                { "start", MakeTarget(stops[0]) },
                { "checkpoints", checkpoints },
                { "order", ordered ? "fixed" : "any" },
                { "finish", new Dictionary<string, object> { { "lastCheckpoint", true } } },
                { "spoiler", anySecret },
                {
                    "rules",
                    new Dictionary<string, object>
                    {
                        { "sortBy", "game" },
                        { "mods", new Dictionary<string, object> { { "mode", "any" }, { "plugins", new List<object>() } } },
                        { "boats", null },
                        { "oneBoat", false },
                        { "maxHull", null },
                        { "honour", "" }
                    }
                }
            };
            return SimpleJson.Stringify(doc);
        }

        /// <summary>
        /// Lowercases the name, keeps ASCII letters and digits, and collapses every other run of
        /// characters into one dash. lastDash starts true so leading separators are dropped.
        /// Example: The Big Race! becomes the-big-race. Building stops at 56 characters, and a name
        /// with no usable characters falls back to custom-race.
        /// </summary>
        private static string SlugifyCourseId(string name)
        {
            StringBuilder sb = new StringBuilder(name.Length);
            bool lastDash = true;
            foreach (char c in name.ToLowerInvariant())
            {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    sb.Append(c);
                    lastDash = false;
                }
                else if (!lastDash)
                {
                    sb.Append('-');
                    lastDash = true;
                }
                if (sb.Length >= 56)
                {
                    break;
                }
            }
            string slug = sb.ToString().Trim('-');
            return slug.Length > 0 ? slug : "custom-race";
        }

        /// <summary>
        /// A linear scan by time that returns -1 only for an empty list. On a tie the earlier index
        /// wins, because only a strictly closer point replaces the best.
        /// </summary>
        private static int NearestPointIndex(List<ParsedPoint> points, double t)
        {
            if (points == null || points.Count == 0)
            {
                return -1;
            }
            int best = 0;
            double bestDist = Math.Abs(points[0].T - t);
            for (int i = 1; i < points.Count; i++)
            {
                double d = Math.Abs(points[i].T - t);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the first index in the inclusive range whose point is at the place, or -1 when
        /// none is.
        /// </summary>
        private static int FindPlaceHit(ParsedLog log, ChartroomCatalog.CoursePlace place, int fromIndex, int toIndex)
        {
            for (int i = fromIndex; i <= toIndex; i++)
            {
                if (PointAtPlace(log.Points[i], place, log.Visits))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// For island places, a recorded visit to that island number within 0.35 game hours of the
        /// point counts as a hit regardless of position. Otherwise the distance test below decides.
        /// </summary>
        internal static bool PointAtPlace(ParsedPoint point, ChartroomCatalog.CoursePlace place, List<ParsedVisit> visits)
        {
            if (place == null)
            {
                return false;
            }
            if (place.IsIsland && place.IslandNumber.HasValue && visits != null)
            {
                foreach (ParsedVisit v in visits)
                {
                    if (v.Island == place.IslandNumber.Value && Math.Abs(v.T - point.T) <= 0.35)
                    {
                        return true;
                    }
                }
            }
            double dLat = point.Lat - place.Lat;
            double dLon = point.Lon - place.Lon;
            double dist = Math.Sqrt(dLat * dLat + dLon * dLon);
            // The radius is in degrees. Islands use ReachDeg with a floor of 0.05. Other places
            // convert RadiusNm, default 3, at 140 NM per degree, so 3 NM is about 0.0214 degrees.
            double r = place.IsIsland ? Math.Max(place.ReachDeg, 0.05) : (place.RadiusNm ?? 3) / ChartroomCatalog.NmPerDegree;
            return dist <= r;
        }

        public static string CoursePageUrl(string courseId)
        {
            // The course id is escaped into a hash route. A null id gives an empty route value.
            return SiteBaseUrl.TrimEnd('/') + "/#course/" + Uri.EscapeDataString(courseId ?? "");
        }

        public static string WorldPageUrl(string worldKey)
        {
            // A null world key falls back to vanilla.
            return SiteBaseUrl.TrimEnd('/') + "/#world/" + Uri.EscapeDataString(worldKey ?? "vanilla");
        }

        /// <summary>
        /// FNV-1a over the UTF-8 bytes: each byte is XORed in and the hash is multiplied by the
        /// prime, relying on ulong multiplication wrapping. The result is formatted as exactly 16
        /// zero-padded lowercase hex digits.
        /// </summary>
        private static string Fnv1a64Hex(string text)
        {
            ulong hash = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }
            return hash.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---- Issue bodies and form links ----

        public static string EnterRaceIssueBody(string courseId, string voyageJson, bool includeInHeatmap = true)
        {
            // Builds a markdown body of headed sections. The run JSON goes into a json code fence
            // and the heatmap choice becomes a checked or unchecked task item.
            return "### Course id\n\n" + courseId + "\n\n"
                + "### Run file\n\n```json\n" + voyageJson + "\n```\n\n"
                + "### Heatmap\n\n" + (includeInHeatmap ? "- [X] Also count this run towards the world's heatmap\n" : "- [ ] Also count this run towards the world's heatmap\n");
        }

        public static string ShareVoyageIssueBody(string voyageJson)
        {
            // The world sections are filled with the default choice and the placeholder text used
            // for an unanswered field.
            return "### Route file\n\n```json\n" + voyageJson + "\n```\n\n"
                + "### World (for older recordings)\n\n"
                + "From the route file (default)\n\n"
                + "### Scrambled Seas world (optional)\n\n"
                + "_No response_\n";
        }

        public static Dictionary<string, object> WorldToDictionary(WorldInfo world)
        {
            // A null world is treated as vanilla here, whereas WorldKey(WorldInfo) returns null
            // for it.
            if (world == null || !world.Scrambled)
            {
                return new Dictionary<string, object> { { "kind", "vanilla" } };
            }
            // Uses the same key names that WorldKey and FeatureWorldIssueBody read back from a
            // dictionary.
            return new Dictionary<string, object>
            {
                { "kind", "scrambled" },
                { "seed", world.Seed },
                { "islandSpread", world.IslandSpread },
                { "minArchipelagoSeparation", world.MinArchipelagoSeparation },
                { "minIslandSeparation", world.MinIslandSeparation },
                { "lonMin", world.LonMin },
                { "lonMax", world.LonMax },
                { "latMin", world.LatMin },
                { "latMax", world.LatMax },
                { "borderExpander", world.BorderExpander },
                { "scrambler", world.Scrambler }
            };
        }

        /// <summary>Issue body for a Scrambled Seas world (### Name / ### Description /
        /// ### World with the fenced ScrambledSeasSaveContainer XML). Null when the world lacks any setting.</summary>
        public static string FeatureWorldIssueBody(string worldName, Dictionary<string, object> world, string description = "")
        {
            // Only a scrambled world with all ten settings produces a body; any other input gives
            // null.
            if (world == null || SimpleJson.Str(world, "kind", null) != "scrambled")
            {
                return null;
            }
            int? seed = SimpleJson.Int(world, "seed");
            int? islandSpread = SimpleJson.Int(world, "islandSpread");
            int? minArchipelagoSep = SimpleJson.Int(world, "minArchipelagoSeparation");
            int? minIslandSep = SimpleJson.Int(world, "minIslandSeparation");
            int? lonMin = SimpleJson.Int(world, "lonMin");
            int? lonMax = SimpleJson.Int(world, "lonMax");
            int? latMin = SimpleJson.Int(world, "latMin");
            int? latMax = SimpleJson.Int(world, "latMax");
            int? borderExpander = SimpleJson.Int(world, "borderExpander");
            int? scrambler = SimpleJson.Int(world, "scrambler");
            if (!seed.HasValue || !islandSpread.HasValue || !minArchipelagoSep.HasValue || !minIslandSep.HasValue
                || !lonMin.HasValue || !lonMax.HasValue || !latMin.HasValue || !latMax.HasValue
                || !borderExpander.HasValue || !scrambler.HasValue)
            {
                return null;
            }
            // Each setting fills one XML element. The seed goes into worldScramblerSeed and the
            // scrambler value into the version element.
            string xml = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "<ScrambledSeasSaveContainer>"
                + "<worldScramblerSeed>{0}</worldScramblerSeed>"
                + "<islandSpread>{1}</islandSpread>"
                + "<minArchipelagoSeparation>{2}</minArchipelagoSeparation>"
                + "<minIslandSeparation>{3}</minIslandSeparation>"
                + "<worldLonMin>{4}</worldLonMin>"
                + "<worldLonMax>{5}</worldLonMax>"
                + "<worldLatMin>{6}</worldLatMin>"
                + "<worldLatMax>{7}</worldLatMax>"
                + "<borderExpander>{8}</borderExpander>"
                + "<version>{9}</version>"
                + "</ScrambledSeasSaveContainer>",
                seed.Value, islandSpread.Value, minArchipelagoSep.Value, minIslandSep.Value, lonMin.Value, lonMax.Value, latMin.Value, latMax.Value, borderExpander.Value, scrambler.Value);
            // A blank description is replaced by the placeholder text; otherwise it is trimmed.
            string desc = string.IsNullOrWhiteSpace(description) ? "_No response_" : description.Trim();
            return "### Name\n\n" + TrimMax(worldName, 80) + "\n\n"
                + "### Description\n\n" + desc + "\n\n"
                + "### World\n\n```xml\n" + xml + "\n```\n";
        }

        public static string EnterRaceFormUrl(string courseId)
        {
            // The escaped course id is added as a query parameter alongside the template name.
            return "https://github.com/" + RepoOwner + "/" + RepoName + "/issues/new?template=enter-race.yml&course=" + Uri.EscapeDataString(courseId ?? "");
        }

        public static string ShareVoyageFormUrl()
        {
            return "https://github.com/" + RepoOwner + "/" + RepoName + "/issues/new?template=share-voyage.yml";
        }

        public static string CreateCourseIssueBody(string courseJson)
        {
            return "### Race\n\n```json\n" + courseJson + "\n```\n";
        }

        public static string CreateCourseFormUrl()
        {
            return "https://github.com/" + RepoOwner + "/" + RepoName + "/issues/new?template=create-course.yml";
        }

        private static ParsedPoint CloneWithSessionBreak(ParsedPoint p)
        {
            // Copies every field and forces NewSession to true, so the point in the caller's log
            // is not changed.
            return new ParsedPoint
            {
                Id = p.Id, T = p.T, Utc = p.Utc, Lat = p.Lat, Lon = p.Lon, Knots = p.Knots, Course = p.Course,
                WindFrom = p.WindFrom, WindKnots = p.WindKnots, WindSpeed = p.WindSpeed, Boat = p.Boat,
                Hull = p.Hull, Event = p.Event, NewSession = true
            };
        }

        private static double Round(double value, int decimals)
        {
            double r = Math.Round(value, decimals);
            // Turns a negative zero from rounding, such as -0.00001 at 4 decimals, into positive
            // zero.
            return r == 0 ? 0 : r;
        }

        private static string TrimMax(string value, int max)
        {
            // A null value gives an empty string. Whitespace is trimmed before the cut, so two
            // spaces, abc, two spaces with max 2 gives ab.
            string s = (value ?? "").Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }
    }
}

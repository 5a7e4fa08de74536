using System;
using System.Collections.Generic;
using System.Globalization;

namespace VoyageRecorder
{
    /// <summary>
    /// The voyage log, defined once.
    ///
    /// The mod writes one of these lines every time the boat is logged and every time a note
    /// or a marker is added, and appends it to the save's track file.
    ///
    /// There is one JSON object per line. Each line is built by hand with plain string
    /// building. A line appended to a file has to be complete the moment it is written, which
    /// a library that assembles one whole document at the end does not give.
    ///
    /// This file deliberately imports nothing from Assembly-CSharp or UnityEngine, so it can
    /// be built on its own. Every line format the mod produces goes through here, so there is
    /// nothing for a copy elsewhere to diverge from.
    /// </summary>
    internal static class LogFormat
    {
        /// <summary>
        /// Written into every header line together with Version, so a reader can tell which format
        /// and revision of the log it is reading.
        /// </summary>
        public const string Format = "voyage-recorder";
        public const int Version = 1;

        /// One metre per second is 1.944 knots - 3600 / 1852.
        public const double KnotsPerMetrePerSecond = 1.944;

        /// The ceiling on a note. A longer note is cut down where it is written.
        public const int MaxNoteLength = 20000;

        /// <summary>
        /// Every number goes through the invariant culture, so a player whose locale uses a decimal
        /// comma still writes "12.5" and not "12,5".
        /// </summary>
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// The utc field on every typed line is seconds since this instant, to three decimals.
        /// </summary>
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// The clock the wall-clock stamp is taken from. Tests swap this for a fixed moment and
        /// put it back.
        public static Func<DateTime> Now = () => DateTime.UtcNow;

        public static string Header(string modVersion, int slot) =>
            new Line("header").Text("format", Format).Int("version", Version).Text("mod", modVersion).Int("slot", slot).End();

        /// The keys, the world and the plugins are each omitted when they are not known. Plugins
        /// is written as [] when it was asked for and nothing was loaded, which is the
        /// difference between "unknown" and "looked, and there was none". GUID, the display
        /// name and the version string it was loaded at, because none of the three is reliably
        /// any of the others.
        /// Climate's settings and Terra Incognita's islands are likewise omitted when not known,
        /// as "climate" and "terraIncognita" objects.
        public static string Session(int day, double hour, string game, WorldInfo world = null,
                                     IList<LoadedPlugin> plugins = null, RecorderKeys? keys = null,
                                     ClimateInfo climate = null, TerraInfo terra = null)
        {
            var line = new Line("session").Int("day", day).Number("hour", hour, 4).Text("game", game);
            // Absent when the log was not given the keys it is running with.
            if (keys != null) line.Object("keys", Keys(keys.Value));
            if (world != null) line.Object("world", World(world));
            if (plugins != null)
            {
                // An empty plugin list still reaches Array below and is written as "plugins":[],
                // which keeps it distinct from an omitted field.
                var loaded = new List<Line>(plugins.Count);
                foreach (var plugin in plugins)
                    loaded.Add(new Line().Text("guid", plugin.Guid).Text("name", plugin.Name).Text("version", plugin.Version));
                line.Array("plugins", loaded);
            }
            if (climate != null) line.Object("climate", Climate(climate));
            if (terra != null) line.Object("terraIncognita", Terra(terra));
            return line.End();
        }

        /// A mid-voyage change of Climate's settings, written the way the session line carries
        /// them.
        public static string ClimateChanged(ClimateInfo climate) =>
            new Line("climate").Object("climate", Climate(climate)).End();

        /// <summary>
        /// A setting that could not be read is left out, so this can be written as "climate":{}.
        /// </summary>
        static Line Climate(ClimateInfo climate) =>
            new Line().Text("version", climate.Version)
                .Int("yearLength", climate.YearLength)
                .Bool("customWinds", climate.CustomWinds)
                .Int("maxWindSpeed", climate.MaxWindSpeed);

        /// <summary>
        /// The generated islands, each with its id, name, outline and position. The islands array
        /// is always written, as [] when there are none.
        /// </summary>
        static Line Terra(TerraInfo terra)
        {
            var islands = new List<Line>(terra.Islands.Count);
            foreach (var island in terra.Islands)
                islands.Add(new Line().Text("id", island.Id).Text("name", island.Name)
                    .Text("prefab", island.Prefab).Int("yaw", island.Yaw)
                    .Number("lat", island.Lat, 7).Number("lon", island.Lon, 7));
            return new Line().Text("version", terra.Version).Int("seed", terra.Seed).Array("islands", islands);
        }

        /// A mid-voyage change of the chosen inputs. The rows around it say under which keys
        /// each stretch of the run was taken.
        public static string KeysChanged(RecorderKeys keys) =>
            new Line("keys").Object("keys", Keys(keys)).End();

        /// <summary>
        /// A key whose name is null or empty is dropped, so this can be written as "keys":{}.
        /// </summary>
        static Line Keys(RecorderKeys keys) =>
            new Line().Text("record", keys.Record).Text("location", keys.Location).Text("marker", keys.Marker);

        /// <summary>
        /// Written once per log instead of once per position. The world's settings are the
        /// same for every island the boat sails, so repeating all ten in every position would
        /// only carry them again and again.
        /// </summary>
        static Line World(WorldInfo world)
        {
            // An unscrambled world carries only its kind and none of the settings.
            if (!world.Scrambled) return new Line().Text("kind", "vanilla");
            return new Line().Text("kind", "scrambled")
                .Int("seed", world.Seed)
                .Int("islandSpread", world.IslandSpread)
                .Int("minArchipelagoSeparation", world.MinArchipelagoSeparation)
                .Int("minIslandSeparation", world.MinIslandSeparation)
                .Int("lonMin", world.LonMin)
                .Int("lonMax", world.LonMax)
                .Int("latMin", world.LatMin)
                .Int("latMax", world.LatMax)
                .Int("borderExpander", world.BorderExpander)
                .Int("scrambler", world.Scrambler)
                .Text("scrambledSeas", world.ScrambledSeas)
                .Text("layout", world.Layout)
                // x, z pairs in world metres, to the centimetre; left out when not known.
                .Numbers("islandOffsets", world.IslandOffsets, 2);
        }

        public static string Position(Reading reading) =>
            ReadingFields(new Line("position"), reading).End();

        public static string Note(Reading reading, string id, string text)
        {
            // A null note becomes empty, and Text then leaves an empty text field out of the line
            // altogether.
            var safe = text ?? "";
            if (safe.Length > MaxNoteLength) safe = safe.Substring(0, MaxNoteLength);
            // The id passed in is what gets written, whatever id the reading carried, so a later
            // undo line can name this note.
            reading.Id = id;
            return ReadingFields(new Line("note"), reading).Text("text", safe).End();
        }

        /// <summary>
        /// An undo line carries only the id of the entry it takes back, plus the type and utc every
        /// line gets.
        /// </summary>
        public static string Undo(string id) => new Line("undo").Text("id", id).End();

        /// <summary>
        /// Precision is fixed per field: hour to 4 places, lat/lon to 7, and course, speeds and
        /// wind to 1.
        /// </summary>
        static Line ReadingFields(Line line, Reading reading) =>
            line.Text("id", reading.Id)
                .Int("day", reading.Day)
                .Number("hour", reading.Hour, 4)
                .Number("lat", reading.Lat, 7)
                .Number("lon", reading.Lon, 7)
                .Text("event", reading.Event)
                .Text("boat", reading.Boat)
                .Number("course", reading.Course, 1)
                .Number("knots", reading.Knots, 1)
                .Number("windFrom", reading.WindFrom, 1)
                .Number("windKnots", reading.WindKnots, 1)
                .Number("windSpeed", reading.WindSpeed, 1)
                .Int("hull", reading.Hull);

        /// One port the boat has tied up at. The port's own position plus the boat's lat/lon
        /// when it docked - the pair lets a reader reconstruct the parking offset for that visit.
        public static string Port(PortVisit visit) =>
            new Line("port").Int("day", visit.Day).Number("hour", visit.Hour, 4)
                .Text("port", visit.Port).Int("island", visit.Island)
                .Number("lat", visit.Lat, 7).Number("lon", visit.Lon, 7)
                .Number("portLat", visit.PortLat, 7).Number("portLon", visit.PortLon, 7)
                .Number("offsetLat", visit.OffsetLat, 7).Number("offsetLon", visit.OffsetLon, 7)
                .End();

        /// The boat leaving a port.
        public static string Depart(PortDeparture departure) =>
            new Line("depart").Int("day", departure.Day).Number("hour", departure.Hour, 4)
                .Text("port", departure.Port).Int("island", departure.Island)
                .End();

        public static string Landfall(LandfallVisit visit) =>
            new Line("landfall").Int("day", visit.Day).Number("hour", visit.Hour, 4)
                .Text("source", visit.Source).Text("islandId", visit.IslandId).Text("name", visit.Name)
                .Number("lat", visit.Lat, 7).Number("lon", visit.Lon, 7)
                .Number("islandLat", visit.IslandLat, 7).Number("islandLon", visit.IslandLon, 7)
                .Text("prefab", visit.Prefab).Int("yaw", visit.Yaw)
                .Number("offsetLat", visit.OffsetLat, 7).Number("offsetLon", visit.OffsetLon, 7)
                .End();

        /// <summary>
        /// The approximate position is written to 6 places, one fewer than the exact positions
        /// elsewhere in the log.
        /// </summary>
        public static string Mission(MissionHint mission) =>
            new Line("mission").Int("day", mission.Day).Number("hour", mission.Hour, 4)
                .Text("source", mission.Source)
                .Text("origin", mission.Origin).Int("originIsland", mission.OriginIsland)
                .Number("originLat", mission.OriginLat, 7).Number("originLon", mission.OriginLon, 7)
                .Text("destination", mission.Destination).Int("destinationIsland", mission.DestinationIsland)
                .Number("heading", mission.Heading, 4).Int("points", mission.Points)
                .Number("approxLat", mission.ApproxLat, 6).Number("approxLon", mission.ApproxLon, 6)
                .Int("decimals", mission.Decimals).Int("miles", mission.Miles)
                .End();

        /// <summary>
        /// A navigator's fix. Lat and lon are the navigator's reading, already rounded by
        /// QuarterDegree, and either is left out when only the other was taken. Error is how many
        /// degrees the fix can be off. The player's own reading at that moment is nested as
        /// "reading", with the same fields a position line has.
        /// </summary>
        public static string Fix(NavigatorFix fix) =>
            new Line("fix").Int("day", fix.Day).Number("hour", fix.Hour, 4)
                .Text("tool", fix.Tool)
                .Number("lat", fix.Lat, 7).Number("lon", fix.Lon, 7)
                .Number("error", fix.Error, 3)
                .Text("navigator", fix.Navigator).Text("sky", fix.Sky)
                .Object("reading", ReadingFields(new Line(), fix.Details))
                .End();

        /// <summary>
        /// 64-bit FNV-1a over each island's current offset, rounded to whole metres.
        ///
        /// Whole metres are deliberate: the offsets are floats, so a last-bit difference
        /// between two machines can appear, and rounding turns that into no difference at all.
        ///
        /// Signed, so an island moved the other way reads as different. Order is fixed by the
        /// caller.
        /// </summary>
        public static string LayoutFingerprint(IEnumerable<double> offsetsMetres)
        {
            // The FNV multiply overflows by design, and unchecked keeps that from throwing in a
            // build with overflow checking on.
            unchecked
            {
                // The 64-bit FNV offset basis. An empty sequence returns it unchanged.
                ulong hash = 14695981039346656037UL;
                foreach (var metres in offsetsMetres)
                {
                    // Math.Round rounds midpoints to even, so 2.5 becomes 2 and 3.5 becomes 4. An
                    // offset between -0.5 and 0.5 hashes the same as zero.
                    long whole = (long)Math.Round(metres);
                    // Eight bytes per value, lowest byte first. Negative values hash as their
                    // two's-complement bytes.
                    for (int shift = 0; shift < 64; shift += 8)
                    {
                        // XOR before multiply is what makes this FNV-1a rather than FNV-1.
                        hash ^= (byte)(whole >> shift);
                        hash *= 1099511628211UL;
                    }
                }
                // Always 16 lowercase hex digits, zero-padded.
                return hash.ToString("x16", Invariant);
            }
        }

        /// <summary>
        /// The heading from one point to the next, on a 0-360 compass.
        ///
        /// atan2(east, north): at zero both components are zero and atan2 gives 0, so a boat
        /// that has not moved reports due north rather than something undefined. Rounded to a
        /// tenth before the range check, so a value that lands a float-width below zero reads as
        /// zero instead of 359.97.
        /// </summary>
        public static double Bearing(double east, double north)
        {
            // atan2(1, 1) gives 45, and atan2(-1, 0) gives -90, which the next line turns into
            // 270.
            var bearing = Math.Round(Math.Atan2(east, north) * 180.0 / Math.PI, 1);
            return bearing < 0 ? bearing + 360 : bearing >= 360 ? bearing - 360 : bearing;
        }

        /// <summary>
        /// The boat's clean name from the game's object name.
        ///
        /// Strips a trailing "(Clone)", then a trailing parenthesised number, then a leading
        /// "BOAT ", so every spelling of one boat folds into one name.
        /// </summary>
        public static string BoatName(string objectName)
        {
            // A null object name is treated as empty and comes back as "".
            var name = (objectName ?? "").Trim();
            // Seven is the length of "(Clone)". For example, "BOAT Dhow (2)(Clone)" becomes "BOAT
            // Dhow (2)", then "BOAT Dhow", then "Dhow".
            if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7).TrimEnd();

            // Only a suffix that is digits is cut, so a boat whose name ends in other
            // parenthesised words keeps them.
            if (name.EndsWith(")", StringComparison.Ordinal))
            {
                var open = name.LastIndexOf('(');
                // The range stops before the closing bracket, and an empty "()" is not digits, so
                // it stays.
                if (open >= 0 && IsDigits(name, open + 1, name.Length - 1)) name = name.Substring(0, open).TrimEnd();
            }
            // Five is the length of "BOAT ". The match is case-sensitive.
            if (name.StartsWith("BOAT ", StringComparison.Ordinal)) name = name.Substring(5).TrimStart();
            return name;
        }

        /// <summary>A heading snapped to the nearest of <paramref name="points"/> compass points.</summary>
        public static double CompassHeading(double degrees, int points)
        {
            // With 8 points the step is 45: 100 snaps to 90, and 350 snaps to 8, which wraps to 0.
            // 22.5 is a midpoint and rounds to even, giving 0.
            var step = 360.0 / points;
            return (int)Math.Round(degrees / step) % points * step;
        }

        /// <summary>A position rounded to the nearest quarter degree, as a navigator gives it.</summary>
        public static double QuarterDegree(double degrees) => Math.Round(degrees * 4.0) / 4.0;

        /// <summary>
        /// A navigation method's name as the log writes it: lower case, with a dash where a new
        /// word starts, so "Sextant" becomes "sextant" and "DeadReckoning" "dead-reckoning", the
        /// same form as the "terra-incognita" landfall source. Null stays null.
        /// </summary>
        public static string ToolName(string method)
        {
            if (method == null) return null;
            var name = new System.Text.StringBuilder(method.Length + 4);
            for (var i = 0; i < method.Length; i++)
            {
                // A capital after a lower-case letter or a digit starts a new word.
                if (i > 0 && char.IsUpper(method[i]) && char.IsLetterOrDigit(method[i - 1]) && !char.IsUpper(method[i - 1]))
                    name.Append('-');
                name.Append(char.ToLowerInvariant(method[i]));
            }
            return name.ToString();
        }

        /// <summary>
        /// How many degrees a navigator's fix can be off: 1 / skill, so a skill of 1 or less gives
        /// a whole degree, 2 half a degree, 4 a quarter, and 8 or more 0.125. That is the floor,
        /// because a fix rounded to the nearest quarter degree can already be 0.125 off.
        /// </summary>
        public static double NavigatorError(int skill) => Math.Max(0.125, 1.0 / Math.Max(1, skill));

        /// <summary>
        /// The sky and time of day a fix was taken under, from the sun's elevation in degrees:
        /// "night" below -6 (where civil twilight ends), "dawn twilight" or "dusk twilight" from -6
        /// up to the horizon, before noon or from noon on, and "day" above it. Fog adds " fog", as
        /// in "night fog" or "dawn twilight fog".
        /// </summary>
        public static string SkyTimeLabel(double elevation, double hour, bool fog)
        {
            var label = elevation < -6.0 ? "night"
                : elevation < 0.0 ? (hour < 12.0 ? "dawn twilight" : "dusk twilight")
                : "day";
            return fog ? label + " fog" : label;
        }

        /// <summary>
        /// The wind speed as the boat's anemometer shows it: the wind's magnitude in the game's
        /// own units as it is, or times 1.944 in knots when the knots conversion is on. Rounded to
        /// a tenth, as the log writes wind.
        /// </summary>
        public static double AnemometerScale(double magnitude, bool knots) =>
            Math.Round(knots ? magnitude * KnotsPerMetrePerSecond : magnitude, 1);

        /// <summary>
        /// end is exclusive, and an empty range counts as not digits.
        /// </summary>
        static bool IsDigits(string text, int start, int end)
        {
            if (end <= start) return false;
            for (var i = start; i < end; i++) if (text[i] < '0' || text[i] > '9') return false;
            return true;
        }

        static string Quote(string text)
        {
            var quoted = new System.Text.StringBuilder(text.Length + 2).Append('"');
            foreach (var c in text)
            {
                if (c == '"' || c == '\\') quoted.Append('\\').Append(c);
                else if (c < 0x20) quoted.Append("\\u").Append(((int)c).ToString("x4", Invariant));
                else quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }

        /// <summary>One JSON object being built. A field whose value is null or empty is left
        /// out of the line.</summary>
        sealed class Line
        {
            readonly System.Text.StringBuilder text = new System.Text.StringBuilder(200);
            /// <summary>
            /// Tracks whether a comma is needed before the next field.
            /// </summary>
            bool empty = true;

            /// <summary>A nested object, with no type and no wall-clock stamp.</summary>
            public Line() => text.Append('{');

            public Line(string type)
            {
                text.Append("{\"type\":").Append(Quote(type));
                empty = false;
                // Every typed line opens with type and then utc. utc is taken from Now, so a test
                // can pin it.
                Number("utc", (Now() - Epoch).TotalSeconds, 3);
            }

            System.Text.StringBuilder Name(string name)
            {
                if (!empty) text.Append(',');
                empty = false;
                // Names are appended without escaping. Every name passed in is a literal in this
                // file.
                return text.Append('"').Append(name).Append("\":");
            }

            public Line Int(string name, int? value)
            {
                if (value != null) Name(name).Append(value.Value.ToString(Invariant));
                return this;
            }

            public Line Number(string name, double? value, int decimals)
            {
                if (value == null) return this;
                var rounded = Math.Round(value.Value, decimals);
                // -0 and 0 are the same thing to the tool but two spellings in a file.
                if (rounded == 0) rounded = 0;
                // Trailing zeros are dropped and no exponent is used: 3.0 becomes "3", and 12.5 at
                // four places becomes "12.5".
                Name(name).Append(rounded.ToString("0." + new string('#', decimals), Invariant));
                return this;
            }

            public Line Text(string name, string value)
            {
                if (!string.IsNullOrEmpty(value)) Name(name).Append(Quote(value));
                return this;
            }

            public Line Bool(string name, bool? value)
            {
                if (value != null) Name(name).Append(value.Value ? "true" : "false");
                return this;
            }

            /// <summary>An array of numbers, each rounded the way Number rounds one; left out when
            /// null, written as [] when empty.</summary>
            public Line Numbers(string name, IEnumerable<double> values, int decimals)
            {
                if (values == null) return this;
                var array = Name(name).Append('[');
                var first = true;
                foreach (var value in values)
                {
                    if (!first) array.Append(',');
                    first = false;
                    var rounded = Math.Round(value, decimals);
                    if (rounded == 0) rounded = 0;
                    array.Append(rounded.ToString("0." + new string('#', decimals), Invariant));
                }
                array.Append(']');
                return this;
            }

            /// <summary>An object within this line, composed the way the line itself is.</summary>
            public Line Object(string name, Line value)
            {
                // Always written, even as {}. Close appends to the nested line's own builder, so
                // each nested Line is used once.
                Name(name).Append(value.Close());
                return this;
            }

            /// <summary>An array of objects, each composed the way Object composes one.</summary>
            public Line Array(string name, IEnumerable<Line> values)
            {
                // Always written, giving [] when there are no values.
                var array = Name(name).Append('[');
                var first = true;
                foreach (var value in values)
                {
                    if (!first) array.Append(',');
                    first = false;
                    array.Append(value.Close());
                }
                array.Append(']');
                return this;
            }

            /// Closes the object without the newline the outermost line takes, for nesting.
            string Close() => text.Append('}').ToString();

            /// Ends with a newline, because a log file is one line per entry.
            public string End() => text.Append("}\n").ToString();
        }
    }
}

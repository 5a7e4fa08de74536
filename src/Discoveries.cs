/*
 * Builds the records a voyage log takes from the running game: port visits, landfalls, mission and
 * capital destination hints, the scrambled world layout, climate and other plugin settings, and
 * the list of loaded plugins. Another plugin's types are reached by reflection in the nested
 * ScrambledSeas class, which resolves them once on first use and caches what it found. The hint,
 * world and offset methods all go through that class. Positions come from FloatingOriginManager
 * globe coordinates, with x used as longitude and z as latitude. An island counts as numbered only
 * when Refs.islands holds that exact transform at its index, which is checked through
 * RegisteredIsland. The file also holds IslandLandfalls, which decides which landfalls are
 * worth a line, and WorldInfo, the world a recording was made in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace VoyageRecorder
{
    internal static class Discoveries
    {
        const string ClimateId = "com.pridalio.climate";
        const string TerraIslandPrefix = "terra incognita ";
        const double IsletDegrees = 0.03;
        const float NearbyMetres = 60f;
        /// <summary>
        /// Keyed by a capital's island index. In each entry the first item is the destination
        /// island index, followed by the name shown in the hint and whether the
        /// destination is secret. Lookups use the island that IslandOf finds for the port.
        /// </summary>
        static readonly Dictionary<int, (int destination, string name, bool secret)[]> PortlessByCapital = new Dictionary<int, (int, string, bool)[]>
        {
            { 1, new[] { (5, "Isle of Clear Mind", false), (6, "Lion's Fang", false), (32, "Eleann Island", true), (42, "Saffron", true) } },
            { 15, new[] { (23, "Oracle", false), (36, "Bone Isle", true) } },
            { 9, new[] { (39, "Pondering Peak", false) } },
        };
        /// <summary>
        /// Island indices that get an islet check before a landfall is observed; -1 covers
        /// unnumbered islands.
        /// </summary>
        static readonly int[] IslandsWithIslets = { -1, 26, 27, 28 };
        /// <summary>
        /// Island indices that LagoonIslandNearby accepts, also including unnumbered ones at -1.
        /// </summary>
        static readonly int[] LagoonIslands = { -1, 26, 27, 28, 29, 31 };
        /// <summary>
        /// Shared hit buffer for the nearby box query, so at most 256 colliders are seen per query;
        /// slots are cleared after reading.
        /// </summary>
        static readonly Collider[] nearby = new Collider[256];

        static class ScrambledSeas
        {
            const string PluginId = "com.nandbrew.scrambledseas";
            /// <summary>
            /// resolved makes Resolve run its lookups once. present records whether the plugin
            /// instance was found, whether or not its reflected members were.
            /// </summary>
            static bool resolved;
            static bool present;
            static ConfigFile config;

            static void Resolve()
            {
                if (resolved) return;
                resolved = true;
                // Without a loaded instance, present stays false and every member stays null,
                // which IslandOffset and World read as an unscrambled world.
                if (!Chainloader.PluginInfos.TryGetValue(PluginId, out PluginInfo info) || info.Instance == null) return;
                present = true;

                var asm = info.Instance.GetType().Assembly;
                headingDegrees = asm.GetType("ScrambledSeas.CompassRose")?.GetMethod("GetHeadingDegrees", BindingFlags.Public | BindingFlags.Static);
                var main = asm.GetType("ScrambledSeas.Main");
                enabled = main?.GetField("pluginEnabled", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                saveContainer = main?.GetProperty("saveContainer", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                config = info.Instance.Config;
                version = info.Metadata.Version?.ToString();
                // Clearing config makes Active false and every Setting read null, so the hint kind
                // falls back to empty and numeric settings fall back to their defaults.
                // IslandOffset and World still use whichever of enabled and saveContainer were
                // found.
                if (headingDegrees == null || enabled == null)
                {
                    Plugin.LogOnce("Scrambled Seas was found, but not the parts mission hints need, so missions aren't recorded.");
                    config = null;
                }
            }

            /// <summary>
            /// True only when the needed members were found and the plugin's enabled flag reads as
            /// boolean true.
            /// </summary>
            public static bool Active { get { Resolve(); return config != null && enabled.GetValue(null) is bool on && on; } }

            public static Vector3? IslandOffset(int island)
            {
                Resolve();
                // A zero offset means an unmoved world, because the plugin is absent or switched
                // off. Null means the offset can't be known: the flag is unreadable, the save is
                // missing, the index is below 1, or there is no offsets array. Island n reads slot
                // n-1, so island 3 reads offsets[2], and an index past the end of the array gives
                // zero.
                if (!present) return Vector3.zero;
                if (!(enabled?.GetValue(null) is bool on)) return null;
                if (!on) return Vector3.zero;
                if (saveContainer == null || island < 1) return null;
                var save = saveContainer.GetValue(null, null);
                var offsets = save?.GetType().GetProperty("islandOffsets")?.GetValue(save, null) as Vector3[];
                return offsets == null ? (Vector3?)null : island - 1 < offsets.Length ? offsets[island - 1] : Vector3.zero;
            }

            public static WorldInfo World()
            {
                Resolve();
                // Returns an empty WorldInfo for an unscrambled world and null whenever any value
                // can't be read, so World never returns a partial world.
                if (!present) return new WorldInfo();
                if (!(enabled?.GetValue(null) is bool on))
                {
                    Plugin.LogOnce("Voyage Recorder could not tell whether Scrambled Seas is on, so recordings leave the world out.");
                    return null;
                }
                if (!on) return new WorldInfo();
                var save = saveContainer?.GetValue(null, null);
                if (save == null)
                {
                    Plugin.LogOnce("Voyage Recorder could not read Scrambled Seas' world settings, so recordings leave the world out.");
                    return null;
                }
                var type = save.GetType();
                var missing = new List<string>();
                // Number reads an int property from the save. A missing or non-int property is
                // added to missing and gives 0, and any entry in missing later makes the whole
                // world null.
                int Number(string name) { return type.GetProperty(name)?.GetValue(save, null) is int n ? n : Missing(name); }
                int Missing(string name) { missing.Add(name); return 0; }
                var distances = new List<double>();
                var positions = new List<double>();
                // Each offset array adds x, y and z per entry to distances for the layout
                // fingerprint, and island offsets also add x and z to positions. Two islands give
                // six distances and four positions. Arch values come before island values in the
                // fingerprint input.
                foreach (string name in new[] { "archOffsets", "islandOffsets" })
                {
                    var offsets = type.GetProperty(name)?.GetValue(save, null) as Vector3[];
                    if (offsets == null) { missing.Add(name); continue; }
                    foreach (var offset in offsets) distances.AddRange(new double[] { offset.x, offset.y, offset.z });
                    if (name == "islandOffsets") foreach (var offset in offsets) positions.AddRange(new[] { (double)offset.x, offset.z });
                }
                var world = new WorldInfo
                {
                    Scrambled = true,
                    Seed = Number("worldScramblerSeed"),
                    IslandSpread = Number("islandSpread"),
                    MinArchipelagoSeparation = Number("minArchipelagoSeparation"),
                    MinIslandSeparation = Number("minIslandSeparation"),
                    LonMin = Number("worldLonMin"),
                    LonMax = Number("worldLonMax"),
                    LatMin = Number("worldLatMin"),
                    LatMax = Number("worldLatMax"),
                    BorderExpander = Number("borderExpander"),
                    Scrambler = Number("version"),
                    ScrambledSeas = version,
                    Layout = LogFormat.LayoutFingerprint(distances),
                    IslandOffsets = positions.ToArray(),
                };
                if (missing.Count > 0) { Plugin.LogOnce($"Voyage Recorder could not read Scrambled Seas' {string.Join(", ", missing)}, so recordings leave the world out."); return null; }
                return world;
            }

            public static string HintKind => Setting("Destination Hint")?.ToString() ?? "";
            /// <summary>
            /// Only 4, 8 or 16 are taken from the setting; any other value or type gives 32.
            /// </summary>
            public static int Points => Setting("Number of ordinal directions") is int p && (p == 4 || p == 8 || p == 16) ? p : 32;
            /// <summary>
            /// A non-int setting gives 0 decimals; 9 is clamped to 6 and -1 to 0.
            /// </summary>
            public static int Decimals => Setting("Coordinate precision") is int d ? Mathf.Clamp(d, 0, 6) : 0;
            public static bool HidesDistance => Setting("Hide mission distance") is bool on && on;

            static object Setting(string key)
            {
                // Reads a boxed value from the plugin's "Settings" section. It is null when config
                // was cleared or the key is absent.
                var definition = new ConfigDefinition("Settings", key);
                return config != null && config.ContainsKey(definition) ? config[definition].BoxedValue : null;
            }

            static MethodInfo headingDegrees;
            static FieldInfo enabled;
            static PropertyInfo saveContainer;
            static string version;

            public static double HeadingDegrees(Vector3 origin, Vector3 target)
            {
                // Only reached while Active holds, because config stays set only when this method
                // was found. The result is converted from whatever numeric type the method
                // returns.
                return Convert.ToDouble(headingDegrees.Invoke(null, new object[] { origin, target }));
            }
        }

        // The capital's hints for its portless islands, in table order. A secret one is kept only when secrets is set.
        public static List<MissionHint> CapitalHints(Port port, int day, double hour, bool secrets)
        {
            var hints = new List<MissionHint>();
            int island = IslandOf(port);
            // The list stays empty when the port's island is not a capital in the table, which
            // includes unnumbered ports at -1.
            if (!PortlessByCapital.TryGetValue(island, out var entries)) return hints;

            var origin = FloatingOriginManager.instance.GetGlobeCoords(port.transform);
            // Without an active scrambler, kind stays empty, so the hint falls through to the
            // 32-point bearing below.
            string kind = ScrambledSeas.Active ? ScrambledSeas.HintKind : "";
            foreach (var (target, name, secret) in entries)
            {
                if (secret && !secrets) continue;
                var other = RegisteredIsland(target);
                // Entries whose destination island isn't registered are skipped, so a target at
                // index 0 or out of range gives no hint.
                if (other == null) continue;
                var destination = FloatingOriginManager.instance.GetGlobeCoords(other);
                // This is the straight-line world distance between the port and the island
                // transform. Miles scales it by the sun's initialTimescale, divides it by 0.514444
                // and rounds it.
                float straight = Vector3.Distance(port.transform.position, other.position);
                var hint = new MissionHint
                {
                    Day = day,
                    Hour = hour,
                    Source = "capital",
                    Origin = port.GetPortName(),
                    OriginIsland = island,
                    OriginLat = origin.z,
                    OriginLon = origin.x,
                    Destination = name,
                    DestinationIsland = target,
                    Miles = (int)Math.Round(straight * Sun.sun.initialTimescale / 0.514444),
                };
                if (kind == "Coords")
                {
                    // Coordinates are rounded to the scrambler's precision; with 2 decimals a
                    // latitude of 12.3456 becomes 12.35.
                    int decimals = ScrambledSeas.Decimals;
                    hint.ApproxLat = Math.Round(destination.z, decimals);
                    hint.ApproxLon = Math.Round(destination.x, decimals);
                    hint.Decimals = decimals;
                }
                else
                {
                    // With kind "Heading", the scrambler computes the heading from world positions
                    // and uses its own point count. Otherwise LogFormat.Bearing works on the globe
                    // longitude and latitude differences, and 32 points are used.
                    int points = kind == "Heading" ? ScrambledSeas.Points : 32;
                    double heading = kind == "Heading"
                        ? ScrambledSeas.HeadingDegrees(port.transform.position, other.position)
                        : LogFormat.Bearing(destination.x - origin.x, destination.z - origin.z);
                    hint.Heading = LogFormat.CompassHeading(heading, points);
                    hint.Points = points;
                }
                hints.Add(hint);
            }
            return hints;
        }

        public static ClimateInfo Climate()
        {
            var config = ClimateConfig(out string version);
            // Null when the ClimateId plugin isn't loaded. Otherwise, any setting that is absent
            // or of another type stays null, and the info is still returned.
            if (config == null) return null;
            var info = new ClimateInfo { Version = version, YearLength = ConfigSetting("Settings", "Days In A Year", config) as int?, CustomWinds = ConfigSetting("Settings", "Enable Custom Winds", config) as bool?, MaxWindSpeed = ConfigSetting("Wind Settings", "Maximum Trade Wind Speed", config) as int? };
            if (info.YearLength == null || info.CustomWinds == null || info.MaxWindSpeed == null) Plugin.LogOnce("Voyage Recorder could not read all of Climate's wind settings, so recordings leave the missing ones out.");
            return info;
        }

        public static void OnClimateChanged(Action changed)
        {
            var config = ClimateConfig(out _);
            if (config == null) return;
            // The handler is attached only when the plugin is loaded, and it fires only for the
            // three settings that Climate reads.
            config.SettingChanged += (_, args) =>
            {
                string key = args?.ChangedSetting?.Definition?.Key;
                if (key == "Days In A Year" || key == "Enable Custom Winds" || key == "Maximum Trade Wind Speed") changed();
            };
        }

        /// <summary>
        /// True only when that plugin is loaded and its "Knots Conversion" setting is boolean true.
        /// </summary>
        public static bool WindicatorsKnots => Chainloader.PluginInfos.TryGetValue("com.nandbrew.Windicators", out var info) && info.Instance != null && ConfigSetting("Settings", "Knots Conversion", info.Instance.Config) is bool knots && knots;

        static ConfigFile ClimateConfig(out string version)
        {
            version = null;
            // version stays null when the plugin isn't loaded or has no version.
            if (!Chainloader.PluginInfos.TryGetValue(ClimateId, out var info) || info.Instance == null) return null;
            version = info.Metadata.Version?.ToString();
            return info.Instance.Config;
        }

        static object ConfigSetting(string section, string key, ConfigFile config)
        {
            var definition = new ConfigDefinition(section, key);
            // Null when the key is absent, so the callers' as-casts and pattern tests turn a
            // missing setting into null or false.
            return config.ContainsKey(definition) ? config[definition].BoxedValue : null;
        }

        public static PortVisit Visit(Port port, int day, double hour)
        {
            int island = IslandOf(port);
            var portGlobe = FloatingOriginManager.instance.GetGlobeCoords(port.transform);
            // For an unnumbered port (-1), the island coordinates repeat the port's own
            // coordinates.
            var islandGlobe = island < 0 ? portGlobe : FloatingOriginManager.instance.GetGlobeCoords(Refs.islands[island]);
            // The offset is divided by 9000 for the latitude and longitude fields; a null offset
            // leaves both fields null.
            var offset = ScrambledSeas.IslandOffset(island);
            return new PortVisit
            {
                Day = day,
                Hour = hour,
                Port = port.GetPortName(),
                Island = island,
                Lat = islandGlobe.z,
                Lon = islandGlobe.x,
                PortLat = portGlobe.z,
                PortLon = portGlobe.x,
                OffsetLat = offset?.z / 9000.0,
                OffsetLon = offset?.x / 9000.0,
            };
        }

        // The mission's destination hint as Scrambled Seas gave it: a heading or coordinates, or nothing when it gives neither.
        public static MissionHint? Hint(Mission mission, int day, double hour)
        {
            // Both ports are needed; a mission lacking either gives no hint.
            if (mission?.originPort == null || mission.destinationPort == null) return null;
            if (!ScrambledSeas.Active)
            {
                Plugin.LogOnce("Missions aren't recorded: Scrambled Seas isn't installed or is off for this game.");
                return null;
            }
            var originPort = mission.originPort;
            var destinationPort = mission.destinationPort;
            var origin = FloatingOriginManager.instance.GetGlobeCoords(originPort.transform);
            var hint = new MissionHint
            {
                Day = day,
                Hour = hour,
                Origin = originPort.GetPortName(),
                OriginIsland = IslandOf(originPort),
                OriginLat = origin.z,
                OriginLon = origin.x,
                Destination = destinationPort.GetPortName(),
                DestinationIsland = IslandOf(destinationPort),
            };
            // Only "Heading" and "Coords" produce a hint. Any other value, or an empty one, logs
            // once and records nothing.
            string kind = ScrambledSeas.HintKind;
            if (kind == "Heading")
            {
                int points = ScrambledSeas.Points;
                hint.Heading = LogFormat.CompassHeading(ScrambledSeas.HeadingDegrees(originPort.transform.position, destinationPort.transform.position), points);
                hint.Points = points;
            }
            else if (kind == "Coords")
            {
                var destination = FloatingOriginManager.instance.GetGlobeCoords(destinationPort.transform);
                int decimals = ScrambledSeas.Decimals;
                hint.ApproxLat = Math.Round(destination.z, decimals);
                hint.ApproxLon = Math.Round(destination.x, decimals);
                hint.Decimals = decimals;
            }
            else
            {
                Plugin.LogOnce($"Missions aren't recorded: Scrambled Seas' Destination Hint is {(kind == "" ? "missing" : kind)}, so the mission screen gives no heading or coordinates.");
                return null;
            }
            // Miles is left unset when the scrambler hides the distance. Otherwise
            // mission.distance times 100 is divided by 0.514444 over the sun's initialTimescale
            // and then rounded.
            if (!ScrambledSeas.HidesDistance) hint.Miles = Mathf.RoundToInt(mission.distance * 100f / (0.514444f / Sun.sun.initialTimescale));
            return hint;
        }

        public static WorldInfo World() => ScrambledSeas.World();

        public static TerraInfo TerraIncognita()
        {
            // Null when the plugin or the island tracker is absent, and also when no tracked
            // island qualifies.
            if (!Chainloader.PluginInfos.TryGetValue("com.terraincognita", out var info) || IslandDistanceTracker.instance == null) return null;
            var terra = new TerraInfo { Version = info.Metadata?.Version?.ToString() };
            // The seed is set only when modData has the key and its value parses as an
            // invariant-culture integer; otherwise it stays unset.
            if (GameState.modData != null && GameState.modData.TryGetValue("TerraIncognita.seed", out string raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed)) terra.Seed = seed;
            foreach (var island in IslandDistanceTracker.instance.islands)
            {
                // Only index-0 islands whose name starts with TerraIslandPrefix are listed, and
                // the Name field drops that prefix.
                if (island == null || !IsTerraIsland(island)) continue;
                var (prefab, yaw) = TerraOutline(island);
                var islandGlobe = FloatingOriginManager.instance.GetGlobeCoords(island.transform);
                terra.Islands.Add(new TerraIsland { Id = island.name, Name = island.name.Substring(TerraIslandPrefix.Length), Prefab = prefab, Yaw = yaw, Lat = islandGlobe.z, Lon = islandGlobe.x });
            }
            return terra.Islands.Count > 0 ? terra : null;
        }

        public static List<LoadedPlugin> Plugins()
        {
            var plugins = new List<LoadedPlugin>();
            foreach (var info in Chainloader.PluginInfos.Values)
                if (info?.Metadata != null) plugins.Add(new LoadedPlugin { Guid = info.Metadata.GUID, Name = info.Metadata.Name, Version = info.Metadata.Version?.ToString() });
            // Sorting by GUID with ordinal comparison gives the same order whatever the load order
            // or culture. Entries without metadata were dropped above.
            plugins.Sort((a, b) => string.CompareOrdinal(a.Guid, b.Guid));
            return plugins;
        }

        public static LandfallVisit Landfall(IslandHorizon island, int day, double hour, Vector3 playerGlobe)
        {
            // Negative indices go to UnnumberedLandfall. Index 0 is taken as a generated island,
            // and every other index as a native one.
            if (island.islandIndex < 0) return UnnumberedLandfall(island, day, hour, playerGlobe);
            bool terra = island.islandIndex == 0;
            // Generated islands get no scrambler offset; native ones take IslandOffset for their
            // index.
            var offset = terra ? null : ScrambledSeas.IslandOffset(island.islandIndex);
            string prefab = null;
            int? yaw = null;
            if (terra)
            {
                (prefab, yaw) = TerraOutline(island);
            }
            string rawName = island.name;
            // For native islands, the display name is the text between the first '(' and a closing
            // ')' at the end. For example, "Isle (North)" has '(' at 5 and a length of 12, giving
            // Substring(6, 5), which is "North". A name without that shape leaves the display name
            // null.
            int open = rawName.IndexOf('(');
            var displayName = terra ? rawName.Substring(TerraIslandPrefix.Length) : null;
            if (!terra && open >= 0 && rawName.EndsWith(")", StringComparison.Ordinal))
                displayName = rawName.Substring(open + 1, rawName.Length - open - 2);
            // Lat and Lon record where the player stood, while IslandLat and IslandLon come from
            // the island's own transform.
            var islandGlobe = FloatingOriginManager.instance.GetGlobeCoords(island.transform);
            return new LandfallVisit
            {
                Day = day,
                Hour = hour,
                Source = terra ? "terra-incognita" : "native",
                IslandId = terra ? rawName : island.islandIndex.ToString(CultureInfo.InvariantCulture),
                Name = displayName,
                Lat = playerGlobe.z,
                Lon = playerGlobe.x,
                IslandLat = islandGlobe.z,
                IslandLon = islandGlobe.x,
                OffsetLat = offset?.z / 9000.0,
                OffsetLon = offset?.x / 9000.0,
                Prefab = prefab,
                Yaw = yaw,
            };
        }

        static LandfallVisit UnnumberedLandfall(IslandHorizon island, int day, double hour, Vector3 playerGlobe)
        {
            // Unnumbered islands carry only their object name as the id, with no offset, prefab or
            // display name.
            var islandGlobe = FloatingOriginManager.instance.GetGlobeCoords(island.transform);
            return new LandfallVisit
            {
                Day = day,
                Hour = hour,
                Source = "unnumbered",
                IslandId = island.name,
                Lat = playerGlobe.z,
                Lon = playerGlobe.x,
                IslandLat = islandGlobe.z,
                IslandLon = islandGlobe.x,
            };
        }

        static bool IsTerraIsland(IslandHorizon island)
        {
            // Index 0 alone is not enough; the name must also start with TerraIslandPrefix.
            return island.islandIndex == 0 && island.name.StartsWith(TerraIslandPrefix, StringComparison.Ordinal);
        }

        // The prefab and yaw the island was placed with, read from its terrain data's name;
        // nothing when the name doesn't give them.
        static (string, int?) TerraOutline(IslandHorizon island)
        {
            var terrain = island.GetComponentInChildren<Terrain>(true);
            var data = terrain != null ? terrain.terrainData : null;
            if (data == null) return default;
            string name = data.name;
            // The terrain data name must hold a non-empty prefab, then "_terrain rot", then a yaw
            // made only of digits that is 0, 90, 180 or 270. "reef_terrain rot180" gives ("reef",
            // 180), while "reef_terrain rot45" or a signed number gives the default pair of nulls.
            int mark = name.LastIndexOf("_terrain rot", StringComparison.Ordinal);
            if (mark <= 0 || !int.TryParse(name.Substring(mark + "_terrain rot".Length), NumberStyles.None, CultureInfo.InvariantCulture, out int yaw) || yaw < 0 || yaw > 270 || yaw % 90 != 0) return default;
            return (name.Substring(0, mark), yaw);
        }

        // Decides whether this is where the player is and says so.
        public static IslandHorizon ConfirmLandfall(IslandLandfalls visits, bool manual)
        {
            // Being on a boat or swimming counts as afloat; standing in shallow water is handled
            // separately.
            bool afloat = GameState.currentBoat != null || PlayerSwimming.swimming;
            if (afloat || PlayerSwimming.inShallowWater)
            {
                // In the water, only a lagoon island close by counts. Otherwise the visit tracker
                // is told the player is off the island when afloat, or in the shallows when
                // wading.
                var near = LagoonIslandNearby();
                if (near != null) return Observe(visits, near, manual);
                if (afloat) visits.ObserveOffIsland();
                else visits.ObserveShallows();
                return null;
            }
            // On foot, the ground collider decides first and a nearby lagoon island second. With
            // neither, the pending landfall is cleared.
            var island = IslandUnderfoot() ?? LagoonIslandNearby();
            if (island == null) { visits.ClearPending(); return null; }
            return Observe(visits, island, manual);
        }

        static IslandHorizon Observe(IslandLandfalls visits, IslandHorizon island, bool manual)
        {
            // For islands with islets, an off-island observation is recorded first when
            // visits.FarFromLanding judges the observer to be more than IsletDegrees from the
            // landing. The island is observed after that.
            if (Array.IndexOf(IslandsWithIslets, island.islandIndex) >= 0)
            {
                var globe = FloatingOriginManager.instance.GetGlobeCoords(Refs.observerMirror.transform);
                if (visits.FarFromLanding(island.GetInstanceID(), globe.x, globe.z, IsletDegrees)) visits.ObserveOffIsland();
            }
            // The island is returned only when the visit tracker accepts the observation.
            return visits.ObserveIsland(island.GetInstanceID(), manual) ? island : null;
        }

        internal static IslandHorizon LagoonIslandNearby()
        {
            var observer = Refs.observerMirror != null ? Refs.observerMirror.transform : null;
            if (observer == null) return null;
            var position = observer.position;
            // The box reaches 60 metres either way in x and z around the observer and spans 0.5 to
            // 10 on y. All layers are tested, and trigger colliders are ignored.
            int hits = Physics.OverlapBoxNonAlloc(new Vector3(position.x, 5.25f, position.z), new Vector3(NearbyMetres, 4.75f, NearbyMetres), nearby, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < hits; index++)
            {
                var collider = nearby[index];
                // Each slot is cleared as it is read, and on a match the remaining slots are
                // cleared too, so the shared buffer keeps no colliders between calls.
                nearby[index] = null;
                if (collider == null || !collider.enabled) continue;
                var island = collider.GetComponentInParent<IslandHorizon>();
                if (island == null || Array.IndexOf(LagoonIslands, island.islandIndex) < 0) continue;
                // A numbered island must be the registered transform at its index; unnumbered
                // islands pass.
                if (island.islandIndex >= 0 && RegisteredIsland(island.islandIndex) != island.transform) continue;
                for (int rest = index + 1; rest < hits; rest++) nearby[rest] = null;
                return island;
            }
            return null;
        }

        internal static IslandHorizon IslandUnderfoot()
        {
            var character = Refs.charController;
            // Only a grounded, enabled character that is off the ratlines can be standing on an
            // island.
            if (character == null || !character.enabled || !character.isGrounded || GameState.onRatlines) return null;
            var footsteps = character.GetComponent<FootstepsAudio>();
            if (footsteps == null || !footsteps.isActiveAndEnabled) return null;
            // The ground collider comes from FootstepsAudio's static current ground, and it must
            // be enabled, solid and active.
            var ground = FootstepsAudio.currentGroundCol;
            if (ground == null || !ground.enabled || ground.isTrigger || !ground.gameObject.activeInHierarchy) return null;
            var island = ground.GetComponentInParent<IslandHorizon>();
            // Registered, unnumbered and generated islands are accepted directly. Otherwise the
            // parent index of an enclosing IslandSceneryScene maps the ground to its registered
            // island.
            if (island != null && (RegisteredIsland(island.islandIndex) == island.transform || island.islandIndex < 0 || IsTerraIsland(island))) return island;
            var scenery = ground.GetComponentInParent<IslandSceneryScene>();
            var parent = scenery != null ? RegisteredIsland(scenery.parentIslandIndex) : null;
            return parent != null ? parent.GetComponent<IslandHorizon>() : null;
        }

        static Transform RegisteredIsland(int index)
        {
            var islands = Refs.islands;
            // Valid indices run from 1 to one less than the array length, so 0 and negative
            // indices always give null.
            return islands != null && index > 0 && index < islands.Length ? islands[index] : null;
        }

        public static int IslandOf(Port port)
        {
            if (port == null) return -1;
            var own = port.GetComponentInParent<IslandHorizon>();
            // The port's own enclosing island is tried first, then the one enclosing its island
            // field. Either must be registered, or the result is -1.
            if (own != null && RegisteredIsland(own.islandIndex) == own.transform) return own.islandIndex;
            own = port.island != null ? port.island.GetComponentInParent<IslandHorizon>() : null;
            return own != null && RegisteredIsland(own.islandIndex) == own.transform ? own.islandIndex : -1;
        }

        public static Port PortAtCleat(GPButtonDockMooring cleat)
        {
            var port = cleat.GetComponentInParent<Port>();
            // An active port that directly encloses the cleat is returned at once.
            if (port != null && port.isActiveAndEnabled) return port;
            var island = cleat.GetComponentInParent<IslandHorizon>();
            if (island == null || RegisteredIsland(island.islandIndex) != island.transform || Port.ports == null) return null;
            Port result = null;
            Port recovery = null;
            bool many = false;
            // This scans the active ports on the cleat's registered island. A port that has its
            // own recovery port wins, but two such ports give null. Otherwise a lone port is
            // returned, and several give null. With ports A and B where only B has a recovery
            // port, B is returned.
            foreach (var candidate in Port.ports)
            {
                if (candidate == null || !candidate.isActiveAndEnabled || IslandOf(candidate) != island.islandIndex) continue;
                many |= result != null;
                result = candidate;
                // A recovery port counts only when the one Recovery.GetPort returns for this index
                // has this candidate as its parent port.
                var recoveryPort = Recovery.GetPort(candidate.portIndex);
                if (recoveryPort != null && recoveryPort.parentPort == candidate)
                {
                    if (recovery != null) return null;
                    recovery = candidate;
                }
            }
            return recovery ?? (many ? null : result);
        }
    }

    /// <summary>
    /// Decides which landfalls are worth a line: the first island underfoot after arriving
    /// somewhere, and walking onto a different one. Pure bookkeeping, driven by
    /// Discoveries.ConfirmLandfall.
    /// </summary>
    internal sealed class IslandLandfalls
    {
        // The island most recently confirmed as standing on, and whether this visit has
        // already been reported.
        private int? currentIsland;
        private bool currentVisitRecorded;

        // A new island only counts once it has been seen underfoot twice in a row.
        private int? pendingIsland;

        // Where the current stay's landfall was written, as globe longitude and latitude, and
        // the island it was on. Kept only while that stay lasts, so leaving the island forgets it.
        private int? landingIsland;
        private double landingLon;
        private double landingLat;

        // True until the island underfoot has been looked at at least once since arrival. The
        // first confirmation after that is a baseline rather than a landfall: coming cold into an
        // already-generated voyage (a loaded save, or reopening the game) can only say which island
        // the player is on - whether they walked onto it or were spawned there is not knowable, so
        // the only safe reading is "no movement confirmed".
        private bool needsBaseline = true;

        // Start of a fresh voyage.
        public void Reset()
        {
            currentIsland = null;
            currentVisitRecorded = false;
            landingIsland = null;
            // This also sets needsBaseline, so the first island seen on a fresh voyage is not
            // reported.
            Rebaseline();
        }

        // See needsBaseline. Reset forgets the whole voyage; this keeps the current island
        // and only asks for a new baseline.
        public void Rebaseline()
        {
            needsBaseline = true;
            ClearPending();
        }

        public void ObserveOffIsland()
        {
            // Leaving the island counts as having looked, so the next island underfoot can be a
            // landfall rather than a baseline.
            needsBaseline = false;
            currentIsland = null;
            currentVisitRecorded = false;
            landingIsland = null;
            ClearPending();
        }

        /// <summary>
        /// In shallows the player is neither ashore nor off the island: not a landfall, and
        /// no reason to forget where they were.
        /// </summary>
        public void ObserveShallows()
        {
            // Where the player was is kept. Only the pending candidate is dropped, so the next
            // island must be seen twice again.
            needsBaseline = false;
            ClearPending();
        }

        public void ClearPending()
        {
            pendingIsland = null;
        }

        /// <summary>
        /// True when standing on this island counts as a landfall to report.
        /// </summary>
        public bool ObserveIsland(int island, bool manual = false)
        {
            // The first look after arrival only records where the player stands and never reports
            // by itself. If that island is the current one, its recorded flag is kept, so a visit
            // already reported is not reported again after a rebaseline.
            if (needsBaseline)
            {
                needsBaseline = false;
                if (currentIsland != island) currentVisitRecorded = false;
                currentIsland = island;
            }
            if (currentIsland == island)
            {
                ClearPending();
                // Still on the current island: only a manual request reports it, and only
                // if this visit has not been reported yet.
                return manual && !currentVisitRecorded;
            }
            // A different island only counts on its second observation in a row, or at once on a
            // manual request. For example, on island A the sequence B, B returns false and then
            // true, while B, C, B never confirms, because each new island replaces the pending
            // one.
            bool confirmed = manual || pendingIsland == island;
            pendingIsland = island;
            return confirmed;
        }

        public void Recorded(int island, double lon, double lat)
        {
            // The caller reports this after writing the landfall. From then on, staying on the
            // island reports nothing more until the player leaves.
            currentIsland = island;
            currentVisitRecorded = true;
            ClearPending();
            // Kept so FarFromLanding can tell a walk to another islet of the same island.
            landingIsland = island;
            landingLon = lon;
            landingLat = lat;
        }

        /// <summary>
        /// True when the observer stands more than <paramref name="degrees"/> (straight-line, in
        /// globe degrees of longitude and latitude) from where this island's landfall was
        /// written. False when no landing is known for this island: none was written during the
        /// current stay, or the player has left it since.
        /// </summary>
        public bool FarFromLanding(int island, double lon, double lat, double degrees)
        {
            // ObserveOffIsland forgets the landing, so once Discoveries.Observe has ended a stay
            // for being far away, the next look says false and the islet can be confirmed as a
            // new landfall on its second sighting.
            if (landingIsland != island) return false;
            double east = lon - landingLon;
            double north = lat - landingLat;
            return Math.Sqrt(east * east + north * north) > degrees;
        }
    }

    /// <summary>
    /// The recording's world: whether Scrambled Seas scrambled it, and the seed and settings
    /// it used (see Discoveries.World).
    /// </summary>
    internal sealed class WorldInfo
    {
        public bool Scrambled;
        public int Seed;
        public int IslandSpread;
        public int MinArchipelagoSeparation;
        public int MinIslandSeparation;
        public int LonMin;
        public int LonMax;
        public int LatMin;
        public int LatMax;
        public int BorderExpander;
        public int Scrambler;
        public string ScrambledSeas; // the mod's package version
        public string Layout;
        // Each island's offset as Scrambled Seas moved it, in world metres, as x, z pairs in
        // island order (island 1 first). Null for an unscrambled world.
        public double[] IslandOffsets;
    }
}

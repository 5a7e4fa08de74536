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
        // Prefix of the object names Terra Incognita gives its islands.
        private const string TerraIslandPrefix = "terra incognita ";

        /// <summary>
        /// The latitude and longitude of a port and of the island it belongs to, with the
        /// offset Scrambled Seas moved that island by.
        /// </summary>
        public static PortVisit Visit(Port port, int day, double hour)
        {
            int island = IslandOf(port);
            Vector3 portGlobe = FloatingOriginManager.instance.GetGlobeCoords(port.transform);
            // A port without a registered island reports its own coordinates as the island's.
            // IslandOf only returns indices that exist in Refs.islands.
            Vector3 global = island < 0 ? portGlobe
                : FloatingOriginManager.instance.GetGlobeCoords(Refs.islands[island]);
            Vector3? offset = ScrambledSeas.IslandOffset(island);
            return new PortVisit
            {
                Day = day,
                Hour = hour,
                Port = port.GetPortName(),
                Island = island,
                Lat = global.z,
                Lon = global.x,
                PortLat = portGlobe.z,
                PortLon = portGlobe.x,
                OffsetLat = offset == null ? (double?)null : offset.Value.z / Scale,
                OffsetLon = offset == null ? (double?)null : offset.Value.x / Scale,
            };
        }

        // Divisor turning Scrambled Seas' offsets into the recorded units.
        private const double Scale = 9000.0;

        /// <summary>
        /// What the mission screen tells about this mission's destination under Scrambled Seas:
        /// a compass heading or rounded coordinates, plus the distance unless it is hidden.
        /// Null when there is no mission, the mod is off, or its hint setting gives neither.
        /// </summary>
        public static MissionHint? Hint(Mission mission, int day, double hour)
        {
            Port origin = mission?.originPort;
            Port destination = mission?.destinationPort;
            if (origin == null || destination == null) return null;
            // This is checked before HintKind, so the message about the hint setting only appears
            // while the mod is on.
            if (!ScrambledSeas.Active)
            {
                Plugin.LogOnce("Missions aren't recorded: Scrambled Seas isn't installed or is off for this game.");
                return null;
            }
            Vector3 originGlobe = FloatingOriginManager.instance.GetGlobeCoords(origin.transform);
            var hint = new MissionHint
            {
                Day = day, Hour = hour,
                Origin = origin.GetPortName(), OriginIsland = IslandOf(origin),
                OriginLat = originGlobe.z, OriginLon = originGlobe.x,
                Destination = destination.GetPortName(), DestinationIsland = IslandOf(destination),
            };
            switch (ScrambledSeas.HintKind)
            {
                case "Heading":
                {
                    int points = ScrambledSeas.Points;
                    hint.Heading = LogFormat.CompassHeading(
                        ScrambledSeas.HeadingDegrees(origin.transform.position, destination.transform.position), points);
                    hint.Points = points;
                    break;
                }
                case "Coords":
                {
                    // The coordinate of the destination, rounded to the configured precision.
                    Vector3 globe = FloatingOriginManager.instance.GetGlobeCoords(destination.transform);
                    int decimals = ScrambledSeas.Decimals;
                    hint.ApproxLat = Math.Round(globe.z, decimals);
                    hint.ApproxLon = Math.Round(globe.x, decimals);
                    hint.Decimals = decimals;
                    break;
                }
                default:
                    Plugin.LogOnce("Missions aren't recorded: Scrambled Seas' Destination Hint is "
                        + (ScrambledSeas.HintKind == "" ? "missing" : ScrambledSeas.HintKind)
                        + ", so the mission screen gives no heading or coordinates.");
                    return null;
            }
            if (!ScrambledSeas.HidesDistance)
                hint.Miles = Mathf.RoundToInt(mission.distance * 100f / (0.514444f / Sun.sun.initialTimescale));
            return hint;
        }

        /// <summary>
        /// The layout around the voyage: the seed and settings Scrambled Seas scrambled the
        /// world with, or an unscrambled layout when it is absent or off.
        /// </summary>
        public static WorldInfo World()
        {
            return ScrambledSeas.World();
        }

        public static List<LoadedPlugin> Plugins()
        {
            var result = new List<LoadedPlugin>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // Entries without metadata are skipped, since GUID, name and version all come from
                // it.
                if (info?.Metadata == null) continue;
                result.Add(new LoadedPlugin
                {
                    Guid = info.Metadata.GUID,
                    Name = info.Metadata.Name,
                    Version = info.Metadata.Version?.ToString(),
                });
            }
            // Sorting ordinally by GUID keeps the list in the same order whatever order the
            // dictionary enumerates in.
            result.Sort((a, b) => string.CompareOrdinal(a.Guid, b.Guid));
            return result;
        }

        /// <summary>
        /// A landfall on this island: index 0 marks a Terra Incognita island, any other index
        /// one of the game's own.
        /// </summary>
        public static LandfallVisit Landfall(IslandHorizon island, int day, double hour, Vector3 playerGlobe)
        {
            bool terra = island.islandIndex == 0;
            Vector3? offset = terra ? null : ScrambledSeas.IslandOffset(island.islandIndex);
            (string prefab, int? yaw) outline = terra ? TerraOutline(island) : (null, (int?)null);
            string objectName = island.name;
            int paren = objectName.IndexOf('(');
            string name = terra ? objectName.Substring(TerraIslandPrefix.Length) : null;
            // This takes the text between the first "(" and a closing ")" at the end. For example,
            // "foo (Bar)" has paren 4 and length 9, so it gives Substring(5, 3), which is "Bar".
            if (!terra && paren >= 0 && objectName.EndsWith(")", StringComparison.Ordinal))
                name = objectName.Substring(paren + 1, objectName.Length - paren - 2);
            Vector3 islandGlobe = FloatingOriginManager.instance.GetGlobeCoords(island.transform);
            return new LandfallVisit
            {
                Day = day,
                Hour = hour,
                Source = terra ? "terra-incognita" : "native",
                IslandId = terra ? objectName : island.islandIndex.ToString(CultureInfo.InvariantCulture),
                Name = name,
                // Where the player stood, the island's own anchor, then what Scrambled Seas
                // moved the island by.
                Lat = playerGlobe.z,
                Lon = playerGlobe.x,
                IslandLat = islandGlobe.z,
                IslandLon = islandGlobe.x,
                OffsetLat = offset == null ? (double?)null : offset.Value.z / Scale,
                OffsetLon = offset == null ? (double?)null : offset.Value.x / Scale,
                Prefab = outline.prefab,
                Yaw = outline.yaw,
            };
        }

        /// <summary>
        /// Which prefab a Terra Incognita island's terrain comes from and how far it is turned,
        /// read from its terrain's name "&lt;prefab&gt;_terrain rot&lt;degrees&gt;".
        /// </summary>
        private static (string prefab, int? yaw) TerraOutline(IslandHorizon island)
        {
            // Passing true also finds a terrain on an inactive child.
            Terrain terrain = island.GetComponentInChildren<Terrain>(true);
            TerrainData data = terrain != null ? terrain.terrainData : null;
            if (data == null) return (null, null);
            string name = data.name;
            int mark = name.LastIndexOf("_terrain rot", StringComparison.Ordinal);
            int yaw;
            // The mark must have a prefix before it. NumberStyles.None rejects signs and spaces,
            // and only 0, 90, 180 or 270 is accepted. For example, "rock_terrain rot90" gives
            // ("rock", 90).
            if (mark <= 0
                || !int.TryParse(name.Substring(mark + "_terrain rot".Length),
                    NumberStyles.None, CultureInfo.InvariantCulture, out yaw)
                || yaw < 0 || yaw > 270 || yaw % 90 != 0)
                return (null, null);
            return (name.Substring(0, mark), yaw);
        }

        /// <summary>
        /// The island the player has just landed on, or null when there is none to report.
        /// Being aboard or swimming ends any stay ashore; shallows neither start nor end one.
        /// </summary>
        public static IslandHorizon ConfirmLandfall(IslandLandfalls visits, bool manual)
        {
            // Checked before shallows and before the ground, so being aboard or swimming always
            // ends a stay, even over an island's collider.
            if (GameState.currentBoat != null || PlayerSwimming.swimming)
            {
                visits.ObserveOffIsland();
                return null;
            }
            if (PlayerSwimming.inShallowWater)
            {
                visits.ObserveShallows();
                return null;
            }
            IslandHorizon island = IslandUnderfoot();
            if (island == null)
            {
                visits.ClearPending();
                return null;
            }
            // The instance ID is only compared for equality, to tell one island from another
            // within this session.
            return visits.ObserveIsland(island.GetInstanceID(), manual) ? island : null;
        }

        /// <summary>
        /// The registered island whose ground the grounded player is standing on, if any.
        /// </summary>
        internal static IslandHorizon IslandUnderfoot()
        {
            CharacterController controller = Refs.charController;
            // Being on the ratlines counts as not standing on ground, even while grounded.
            if (controller == null || !controller.enabled || !controller.isGrounded || GameState.onRatlines)
                return null;
            FootstepsAudio footsteps = controller.GetComponent<FootstepsAudio>();
            if (footsteps == null || !footsteps.isActiveAndEnabled) return null;
            Collider ground = FootstepsAudio.currentGroundCol;
            // Only an enabled, solid collider on an active object counts as ground.
            if (ground == null || !ground.enabled || ground.isTrigger || !ground.gameObject.activeInHierarchy)
                return null;
            IslandHorizon island = ground.GetComponentInParent<IslandHorizon>();
            // The island must be the very transform registered at its index, not just any object
            // carrying an IslandHorizon with that index.
            if (island != null
                && (RegisteredIsland(island.islandIndex) == island.transform
                    || island.islandIndex == 0 && island.name.StartsWith(TerraIslandPrefix, StringComparison.Ordinal)))
                return island;
            // Ground in a separate scenery scene is not a child of its island, so it is tied back
            // to one through parentIslandIndex.
            IslandSceneryScene scenery = ground.GetComponentInParent<IslandSceneryScene>();
            Transform parent = scenery != null ? RegisteredIsland(scenery.parentIslandIndex) : null;
            return parent != null ? parent.GetComponent<IslandHorizon>() : null;
        }

        private static Transform RegisteredIsland(int index)
        {
            Transform[] islands = Refs.islands;
            // Slot 0 never counts as registered, which is why Terra Incognita islands, which use
            // index 0, are matched by name instead.
            if (islands == null || index <= 0 || index >= islands.Length) return null;
            return islands[index];
        }

        /// <summary>
        /// The index of the registered island a port stands on, or -1 when it has none.
        /// </summary>
        public static int IslandOf(Port port)
        {
            if (port == null) return -1;
            IslandHorizon island = port.GetComponentInParent<IslandHorizon>();
            // The port's own hierarchy is tried first. The island field is the fallback, and it
            // must also resolve to a registered island.
            if (island != null && RegisteredIsland(island.islandIndex) == island.transform)
                return island.islandIndex;
            island = port.island != null ? port.island.GetComponentInParent<IslandHorizon>() : null;
            if (island == null || RegisteredIsland(island.islandIndex) != island.transform) return -1;
            return island.islandIndex;
        }

        /// <summary>
        /// The port a mooring cleat belongs to: its own parent port, else the one port on its
        /// island that has a recovery point, else the island's only port. Null when ambiguous.
        /// </summary>
        public static Port PortAtCleat(GPButtonDockMooring cleat)
        {
            Port port = cleat.GetComponentInParent<Port>();
            if (port != null && port.isActiveAndEnabled) return port;
            IslandHorizon island = cleat.GetComponentInParent<IslandHorizon>();
            if (island == null || RegisteredIsland(island.islandIndex) != island.transform || Port.ports == null)
                return null;
            Port last = null;
            Port withRecovery = null;
            bool several = false;
            foreach (Port candidate in Port.ports)
            {
                if (candidate == null || !candidate.isActiveAndEnabled || IslandOf(candidate) != island.islandIndex)
                    continue;
                // This becomes true from the second port on this island onward. It only decides
                // the outcome when no port has a recovery point.
                several |= last != null;
                last = candidate;
                RecoveryPort recovery = Recovery.GetPort(candidate.portIndex);
                // This counts only a recovery point whose parent is this very port, not one merely
                // sharing the index.
                if (recovery == null || recovery.parentPort != candidate) continue;
                // Two ports with their own recovery point leave the cleat ambiguous.
                if (withRecovery != null) return null;
                withRecovery = candidate;
            }
            if (withRecovery != null) return withRecovery;
            return several ? null : last;
        }

        // Scrambled Seas' own configuration, read through reflection so this plugin does not
        // link against its assembly.
        private static class ScrambledSeas
        {
            private const string PluginId = "com.nandbrew.scrambledseas";

            private static bool resolved;
            private static bool present;
            private static ConfigFile config;
            private static MethodInfo headingDegrees;
            private static FieldInfo enabled;
            private static PropertyInfo saveContainer;
            private static string version;

            private static void Resolve()
            {
                if (resolved) return;
                // Set before the lookup, so a failed lookup is not retried, and whatever was found
                // stays for the rest of the session.
                resolved = true;
                // No compile-time reference to its assembly: it is looked up among the loaded plugins.
                if (!Chainloader.PluginInfos.TryGetValue(PluginId, out PluginInfo info) || info.Instance == null) return;
                present = true;
                Assembly assembly = info.Instance.GetType().Assembly;
                headingDegrees = assembly.GetType("ScrambledSeas.CompassRose")
                    ?.GetMethod("GetHeadingDegrees", BindingFlags.Public | BindingFlags.Static);
                Type mainType = assembly.GetType("ScrambledSeas.Main");
                enabled = mainType?.GetField("pluginEnabled", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                saveContainer = mainType?.GetProperty("saveContainer", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                config = info.Instance.Config;
                version = info.Metadata.Version?.ToString();
                // Active and Setting rely on config being null whenever either member is missing.
                // So HeadingDegrees is only reached when headingDegrees was found.
                if (headingDegrees == null || enabled == null)
                {
                    // Something the mission hints need is missing (a different build) - no hints at
                    // all, rather than guessed ones.
                    Plugin.LogOnce("Scrambled Seas was found, but not the parts mission hints need, so missions aren't recorded.");
                    config = null;
                }
            }

            public static bool Active
            {
                get
                {
                    Resolve();
                    return config != null && enabled.GetValue(null) is bool b && b;
                }
            }

            /// <summary>
            /// How far Scrambled Seas has moved this island; zero when the mod is absent or off,
            /// null when it cannot be read.
            /// </summary>
            public static Vector3? IslandOffset(int island)
            {
                Resolve();
                if (!present) return Vector3.zero;
                if (!(enabled?.GetValue(null) is bool on)) return null;
                if (!on) return Vector3.zero;
                // Island indices below 1, including the -1 IslandOf gives for a port without an
                // island, have no slot, so they read as unknown.
                if (saveContainer == null || island < 1) return null;
                object container = saveContainer.GetValue(null, null);
                var offsets = container?.GetType().GetProperty("islandOffsets")?.GetValue(container, null) as Vector3[];
                if (offsets == null) return null;
                // Scrambled Seas' offsets start at island 1, so island n reads slot n - 1. An
                // island beyond the end of the array counts as unmoved.
                return island - 1 < offsets.Length ? offsets[island - 1] : Vector3.zero;
            }

            /// <summary>
            /// The world's layout, or null if the mod is present but its settings cannot be read.
            /// </summary>
            public static WorldInfo World()
            {
                Resolve();
                if (!present) return new WorldInfo();
                if (!(enabled?.GetValue(null) is bool on))
                {
                    Plugin.LogOnce("Voyage Recorder could not tell whether Scrambled Seas is on, so recordings leave the world out.");
                    return null;
                }
                if (!on) return new WorldInfo();
                object container = saveContainer?.GetValue(null, null);
                if (container == null)
                {
                    Plugin.LogOnce("Voyage Recorder could not read Scrambled Seas' world settings, so recordings leave the world out.");
                    return null;
                }
                Type type = container.GetType();
                var missing = new List<string>();
                int Number(string name)
                {
                    if (type.GetProperty(name)?.GetValue(container, null) is int value) return value;
                    missing.Add(name);
                    return 0;
                }
                var offsets = new List<double>();
                // Arch offsets come first, then island offsets, each flattened to x, y, z. This
                // order feeds the fingerprint, so changing it changes Layout.
                foreach (string name in new[] { "archOffsets", "islandOffsets" })
                {
                    if (type.GetProperty(name)?.GetValue(container, null) is Vector3[] list)
                        foreach (Vector3 offset in list)
                            offsets.AddRange(new double[] { offset.x, offset.y, offset.z });
                    else missing.Add(name);
                }
                var info = new WorldInfo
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
                    Layout = LogFormat.LayoutFingerprint(offsets),
                };
                // Any unreadable field drops the whole world rather than recording zeros, which
                // Number only returns as a placeholder.
                if (missing.Count > 0)
                {
                    Plugin.LogOnce("Voyage Recorder could not read Scrambled Seas' "
                        + string.Join(", ", missing) + ", so recordings leave the world out.");
                    return null;
                }
                return info;
            }

            /// <summary>
            /// With no config or no such setting this is empty, which the switch in Hint treats as
            /// "missing".
            /// </summary>
            public static string HintKind => Setting("Destination Hint")?.ToString() ?? "";

            public static int Points
            {
                // Anything other than 4, 8 or 16 counts as 32.
                get => Setting("Number of ordinal directions") is int n && (n == 4 || n == 8 || n == 16) ? n : 32;
            }

            public static int Decimals
            {
                // This keeps the precision between 0 and 6, well inside the 0 to 15 digits
                // Math.Round accepts.
                get => Setting("Coordinate precision") is int n ? Mathf.Clamp(n, 0, 6) : 0;
            }

            public static bool HidesDistance => Setting("Hide mission distance") is bool b && b;

            public static double HeadingDegrees(Vector3 origin, Vector3 target)
                => Convert.ToDouble(headingDegrees.Invoke(null, new object[] { origin, target }));

            private static object Setting(string key)
            {
                var definition = new ConfigDefinition("Settings", key);
                return config != null && config.ContainsKey(definition) ? config[definition].BoxedValue : null;
            }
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

        public void Recorded(int island)
        {
            // The caller reports this after writing the landfall. From then on, staying on the
            // island reports nothing more until the player leaves.
            currentIsland = island;
            currentVisitRecorded = true;
            ClearPending();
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
    }
}

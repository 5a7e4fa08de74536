// Stand-in for the Scrambled Seas mod (com.nandbrew.scrambledseas): it moves the game's islands by offsets drawn from
// a world seed, keeps the world's settings in its save container, gives missions a destination hint (a compass
// heading or coordinates) and has the settings for those hints. Scramble and ApplyOffsets are the stand-in's own
// entry points, with which a host makes a scrambled world and builds it.
using System;
using BepInEx;
using UnityEngine;

namespace ScrambledSeas
{
    [BepInPlugin("com.nandbrew.scrambledseas", "Scrambled Seas", "1.2.0")]
    public class Main : BaseUnityPlugin
    {
        // Whether this game's world is scrambled.
        public static bool pluginEnabled;

        // The scrambled world's seed, settings and offsets, or null before a world is scrambled.
        public static SaveContainer saveContainer { get; set; }

        void Awake()
        {
            Config.Bind("Settings", "Destination Hint", "Heading",
                "What a mission shows of its destination: Heading, Coords, or anything else for nothing.");
            Config.Bind("Settings", "Number of ordinal directions", 8,
                "How many compass points a heading hint is given in (4, 8 or 16).");
            Config.Bind("Settings", "Coordinate precision", 1,
                "Decimals of a coordinates hint.");
            Config.Bind("Settings", "Hide mission distance", false,
                "Leave the distance off missions.");
        }

        // Scrambles a world from the seed with fixed settings (those of the world the web stand-in lists, for seed
        // 12345), and switches the scrambled world on. The islands move only when ApplyOffsets is called.
        public static void Scramble(int seed)
        {
            saveContainer = new SaveContainer(seed, 10, 60, 5, -12, 30, 26, 46, 20, 3);
            pluginEnabled = true;
        }

        // Moves island n of the array (index 0 unused, as Refs.islands) by islandOffsets[n - 1]; islands past the
        // offsets, and null slots, stay. Call once, on islands at their unscrambled places.
        public static void ApplyOffsets(Transform[] islands)
        {
            if (!pluginEnabled || saveContainer == null || islands == null)
            {
                return;
            }
            Vector3[] offsets = saveContainer.islandOffsets;
            for (int n = 1; n < islands.Length && n - 1 < offsets.Length; n++)
            {
                if (islands[n] != null)
                {
                    islands[n].position += offsets[n - 1];
                }
            }
        }
    }

    // A scrambled world: its seed and settings, and the offsets (world metres) drawn from the seed. Each archipelago is
    // moved as a whole, and each island within it a little more; island n belongs to archipelago (n - 1) modulo the
    // number of archipelagos.
    public class SaveContainer
    {
        public const int IslandCount = 45;
        public const int ArchipelagoCount = 5;

        public SaveContainer(int seed, int islandSpread, int minArchipelagoSeparation, int minIslandSeparation,
            int lonMin, int lonMax, int latMin, int latMax, int borderExpander, int version)
        {
            worldScramblerSeed = seed;
            this.islandSpread = islandSpread;
            this.minArchipelagoSeparation = minArchipelagoSeparation;
            this.minIslandSeparation = minIslandSeparation;
            worldLonMin = lonMin;
            worldLonMax = lonMax;
            worldLatMin = latMin;
            worldLatMax = latMax;
            this.borderExpander = borderExpander;
            this.version = version;

            // Archipelagos move up to borderExpander hundred metres each way, and islands up to islandSpread times
            // fifty metres more, rounded to whole metres.
            System.Random random = new System.Random(seed);
            archOffsets = new Vector3[ArchipelagoCount];
            for (int a = 0; a < ArchipelagoCount; a++)
            {
                archOffsets[a] = Draw(random, borderExpander * 100f);
            }
            islandOffsets = new Vector3[IslandCount];
            for (int i = 0; i < IslandCount; i++)
            {
                islandOffsets[i] = archOffsets[i % ArchipelagoCount] + Draw(random, islandSpread * 50f);
            }
        }

        public int worldScramblerSeed { get; set; }
        public int islandSpread { get; set; }
        public int minArchipelagoSeparation { get; set; }
        public int minIslandSeparation { get; set; }
        public int worldLonMin { get; set; }
        public int worldLonMax { get; set; }
        public int worldLatMin { get; set; }
        public int worldLatMax { get; set; }
        public int borderExpander { get; set; }
        public int version { get; set; }
        public Vector3[] archOffsets { get; set; }
        public Vector3[] islandOffsets { get; set; }

        // A level offset of up to `reach` metres each way in x and z.
        static Vector3 Draw(System.Random random, float reach)
        {
            float x = (float)Math.Round((random.NextDouble() * 2.0 - 1.0) * reach);
            float z = (float)Math.Round((random.NextDouble() * 2.0 - 1.0) * reach);
            return new Vector3(x, 0f, z);
        }
    }

    public static class CompassRose
    {
        // The compass heading from one world position to another, in degrees from 0 up to 360: 0 is north (+z), 90 east
        // (+x). Height is ignored; the same place gives 0.
        public static float GetHeadingDegrees(Vector3 from, Vector3 to)
        {
            double degrees = Math.Atan2(to.x - from.x, to.z - from.z) * (180.0 / Math.PI);
            return (float)(degrees < 0.0 ? degrees + 360.0 : degrees);
        }
    }
}

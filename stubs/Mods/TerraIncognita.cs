// Stand-in for the Terra Incognita mod (com.terraincognita): it adds islands generated from a seed to the game. Each
// is an IslandHorizon with index 0 named "terra incognita <name>", tracked by IslandDistanceTracker, turned by a
// yaw of 0, 90, 180 or 270 degrees, with a child Terrain whose data is named "<prefab>_terrain rot<yaw>" and a
// ground collider to stand on. The seed is kept in the save's modData. Generate is the stand-in's own entry point,
// with which a host adds the islands.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace TerraIncognita
{
    [BepInPlugin("com.terraincognita", "Terra Incognita", "0.3.0")]
    public class TerraIncognitaPlugin : BaseUnityPlugin
    {
        public const string SeedKey = "TerraIncognita.seed";
        public const string NamePrefix = "terra incognita ";
        // Width of an island's ground, in metres.
        public const float IslandSize = 300f;

        static readonly string[] Prefabs = { "atoll", "reef", "crag", "dune" };
        static readonly string[] Syllables = { "ka", "lo", "mer", "ith", "an", "vel", "sor", "ta", "rin", "dal", "ou", "bre" };

        // Generates `count` islands from the seed, at sea level around `centre` (a scene position) between half of
        // `radius` and `radius` metres from it, one in each equal slice of the compass.
        public static List<IslandHorizon> Generate(int seed, Vector3 centre, int count, float radius = 4000f)
        {
            System.Random random = new System.Random(seed);
            Vector3[] positions = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                double angle = (i + random.NextDouble() * 0.5) * 2.0 * Math.PI / count;
                double distance = radius * (0.5 + random.NextDouble() * 0.5);
                positions[i] = new Vector3(centre.x + (float)(Math.Sin(angle) * distance), 0f,
                    centre.z + (float)(Math.Cos(angle) * distance));
            }
            return Generate(seed, positions);
        }

        // Generates one island at each scene position, its name, prefab and yaw drawn from the seed; adds them to
        // IslandDistanceTracker.instance and keeps the seed in GameState.modData.
        public static List<IslandHorizon> Generate(int seed, params Vector3[] positions)
        {
            if (IslandDistanceTracker.instance == null)
            {
                throw new InvalidOperationException("Terra Incognita needs the game's IslandDistanceTracker to add islands to.");
            }
            if (GameState.modData != null)
            {
                GameState.modData[SeedKey] = seed.ToString(CultureInfo.InvariantCulture);
            }
            // Offset from the seed Generate(seed, centre, ...) draws positions with, so names do not follow them.
            System.Random random = new System.Random(seed ^ 0x5EED);
            HashSet<string> names = new HashSet<string>();
            List<IslandHorizon> islands = new List<IslandHorizon>();
            foreach (Vector3 position in positions)
            {
                string name;
                do
                {
                    name = Name(random);
                }
                while (!names.Add(name));
                string prefab = Prefabs[random.Next(Prefabs.Length)];
                int yaw = random.Next(4) * 90;

                GameObject root = new GameObject(NamePrefix + name);
                root.transform.position = position;
                root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                IslandHorizon island = root.AddComponent<IslandHorizon>();
                island.islandIndex = 0;

                // The ground reaches two metres either side of sea level.
                GameObject ground = new GameObject("terrain");
                ground.transform.SetParent(root.transform, false);
                ground.AddComponent<Terrain>().terrainData = new TerrainData { name = prefab + "_terrain rot" + yaw };
                BoxCollider collider = ground.AddComponent<BoxCollider>();
                collider.size = new Vector3(IslandSize, 4f, IslandSize);

                IslandDistanceTracker.instance.islands.Add(island);
                islands.Add(island);
            }
            return islands;
        }

        // Two or three syllables, capitalised.
        static string Name(System.Random random)
        {
            string name = "";
            int parts = 2 + random.Next(2);
            for (int i = 0; i < parts; i++)
            {
                name += Syllables[random.Next(Syllables.Length)];
            }
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }
    }
}

/*
 * The small world the example host builds in the stand-in engine: the game's manager objects, a
 * few islands at their catalogue positions (ChartroomCatalog.VanillaIslands), each with its
 * IslandHorizon registered in Refs.islands, a ground collider and, for some, a port with a dock
 * cleat; one boat with its mooring rope; and the player. Globe coordinates are world metres over
 * 9000 (x longitude, z latitude); the scene is shifted by a fixed floating origin, as the game's
 * is, so scene position plus FloatingOriginManager.originShift is the world position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoyageRecorder;

namespace ExampleHost
{
    internal sealed class World
    {
        /// <summary>
        /// The islands built: number (null for an unnumbered one), the catalogue name it is found
        /// by, and its port's name, or null for a portless island.
        /// </summary>
        static readonly (int? Number, string Name, string Port)[] Islands =
        {
            (1, "Gold Rock City", "Gold Rock City"),
            (4, "Albacore Town", "Albacore Town"),
            (5, "Isle of Clear Mind", null),
            (6, "Lion's Fang", null),
            (9, "Dragon Cliffs", "Dragon Cliffs"),
            (15, "Fort Aestrin", "Fort Aestrin"),
            (23, "Oracle", null),
            (26, "Fire Fish Town", "Fire Fish Town"),
            (27, "Kicia Bay", null),
            (32, "Eleann Island", null),
            (36, "Bone Isle", null),
            (39, "Pondering Peak", null),
            (42, "Saffron", null),
            (null, "Lagoon Central Island", null),
        };

        // The scene's floating origin: the world position of the scene's zero.
        internal static readonly Vector3 OriginShift = new Vector3(0f, 0f, 30f * FloatingOriginManager.MetresPerDegree);

        internal readonly Dictionary<int, IslandHorizon> Numbered = new Dictionary<int, IslandHorizon>();
        internal readonly List<IslandHorizon> All = new List<IslandHorizon>();
        internal readonly Dictionary<IslandHorizon, BoxCollider> Ground = new Dictionary<IslandHorizon, BoxCollider>();
        internal readonly Dictionary<int, Port> Ports = new Dictionary<int, Port>();
        internal readonly Dictionary<int, GPButtonDockMooring> Cleats = new Dictionary<int, GPButtonDockMooring>();
        // Each catalogue island's own place, where an unscrambled world has it.
        readonly Dictionary<IslandHorizon, Vector3> home = new Dictionary<IslandHorizon, Vector3>();

        internal GameObject Managers;
        internal MissionListUI MissionList;
        internal GameObject Boat;
        internal Transform BoatDeck;
        internal BoxCollider DeckCollider;
        internal PickupableBoatMooringRope Rope;
        internal GameObject Player;

        /// <summary>Scene position of a globe position.</summary>
        internal static Vector3 Scene(double lat, double lon)
        {
            Vector3 world = new Vector3((float)(lon * FloatingOriginManager.MetresPerDegree), 0f,
                (float)(lat * FloatingOriginManager.MetresPerDegree));
            return world - OriginShift;
        }

        internal void Build()
        {
            // The game's managers.
            Managers = new GameObject("Game managers");
            Managers.AddComponent<FloatingOriginManager>().originShift = OriginShift;
            Managers.AddComponent<SaveLoadManager>();
            Managers.AddComponent<StartMenu>();
            Managers.AddComponent<Sleep>();
            Managers.AddComponent<NotificationUi>();
            Managers.AddComponent<IslandDistanceTracker>();
            Managers.AddComponent<GameClock>();
            new GameObject("Sun").AddComponent<Sun>();
            MissionList = new GameObject("mission list UI").AddComponent<MissionListUI>();
            Wind.currentWind = new Vector3(4f, 0f, -3f);

            int highest = 0;
            foreach (var island in Islands)
                if (island.Number.HasValue) highest = Math.Max(highest, island.Number.Value);
            Refs.islands = new Transform[highest + 1];
            int portIndex = 0;
            foreach (var island in Islands) BuildIsland(island.Number, island.Name, island.Port, ref portIndex);

            // One boat: the rigidbody and hull on its root, a deck the player stands on aboard
            // (GameState.currentBoat, as the game gives a part of the boat there), and its rope.
            Boat = new GameObject("BOAT Dhow (Clone)");
            Boat.AddComponent<Rigidbody>();
            Boat.AddComponent<BoatDamage>().hullDamage = 0.03f;
            GameObject deck = new GameObject("deck");
            deck.transform.SetParent(Boat.transform, false);
            DeckCollider = deck.AddComponent<BoxCollider>();
            DeckCollider.size = new Vector3(4f, 1f, 12f);
            BoatDeck = deck.transform;
            GameObject rope = new GameObject("mooring rope");
            rope.transform.SetParent(Boat.transform, false);
            Rope = rope.AddComponent<PickupableBoatMooringRope>();

            // The player: a character controller with footsteps, and the viewpoint above it.
            Player = new GameObject("Player");
            Refs.charController = Player.AddComponent<CharacterController>();
            Player.AddComponent<FootstepsAudio>();
            GameObject eyes = new GameObject("observer mirror");
            eyes.transform.SetParent(Player.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            Refs.observerMirror = eyes.transform;
        }

        void BuildIsland(int? number, string name, string portName, ref int portIndex)
        {
            ChartroomCatalog.IslandSpec spec = Array.Find(ChartroomCatalog.VanillaIslands, s => s.Name == name);
            if (spec == null) throw new InvalidOperationException("No catalogue entry for " + name);
            GameObject root = new GameObject(number.HasValue ? "island " + number + " (" + name + ")" : name);
            root.transform.position = Scene(spec.Lat, spec.Lon);
            IslandHorizon horizon = root.AddComponent<IslandHorizon>();
            horizon.islandIndex = number ?? -1;
            if (number.HasValue)
            {
                Refs.islands[number.Value] = root.transform;
                Numbered[number.Value] = horizon;
            }
            IslandDistanceTracker.instance.islands.Add(horizon);
            All.Add(horizon);
            home[horizon] = root.transform.position;

            // The dry ground: a box as wide as the island's catalogue reach, 20 m tall.
            float side = (float)(spec.ReachDeg * FloatingOriginManager.MetresPerDegree);
            GameObject ground = new GameObject("ground");
            ground.transform.SetParent(root.transform, false);
            BoxCollider box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(side, 20f, side);
            Ground[horizon] = box;

            if (portName == null || !number.HasValue) return;
            // The port on the island's south shore, its dock cleat beside it; Port.Start registers
            // the port at its index on the first frame.
            GameObject portObject = new GameObject("port " + portName);
            portObject.transform.SetParent(root.transform, false);
            portObject.transform.localPosition = new Vector3(0f, 0f, -side / 2f + 5f);
            Port port = portObject.AddComponent<Port>();
            port.portIndex = portIndex++;
            port.portName = portName;
            port.island = root.transform;
            Ports[number.Value] = port;
            GameObject cleat = new GameObject("dock cleat");
            cleat.transform.SetParent(portObject.transform, false);
            cleat.transform.localPosition = new Vector3(4f, 0f, -6f);
            Cleats[number.Value] = cleat.AddComponent<GPButtonDockMooring>();
        }

        /// <summary>Puts the catalogue islands back at their own places (with their ports).</summary>
        internal void PlaceIslandsHome()
        {
            foreach (KeyValuePair<IslandHorizon, Vector3> island in home) island.Key.transform.position = island.Value;
        }

        /// <summary>Adds islands another mod made, with the ground collider each has, to those the player can walk on.</summary>
        internal void AddIslands(IEnumerable<IslandHorizon> islands)
        {
            foreach (IslandHorizon island in islands)
            {
                BoxCollider ground = island.GetComponentInChildren<BoxCollider>();
                if (ground == null) continue;
                All.Add(island);
                Ground[island] = ground;
            }
        }

        /// <summary>The island whose ground lies under this scene position, if any.</summary>
        internal IslandHorizon IslandAt(Vector3 scene)
        {
            foreach (IslandHorizon island in All)
            {
                Bounds b = Ground[island].bounds;
                if (scene.x >= b.min.x && scene.x <= b.max.x && scene.z >= b.min.z && scene.z <= b.max.z) return island;
            }
            return null;
        }
    }

    /// <summary>
    /// The game's clock: while playing, one game hour passes every 60 seconds of game time, the
    /// day rolls over at 24, and the sun is turned to stand at its elevation for the hour.
    /// </summary>
    internal sealed class GameClock : MonoBehaviour
    {
        internal const float SecondsPerHour = 60f;

        void Update()
        {
            if (!GameState.playing || Sun.sun == null) return;
            Sun.sun.globalTime += Time.deltaTime / SecondsPerHour;
            while (Sun.sun.globalTime >= 24f)
            {
                Sun.sun.globalTime -= 24f;
                GameState.day++;
            }
            TurnSun();
        }

        /// <summary>Up to 60 degrees at noon, as far below at midnight, on the horizon at 6 and 18.</summary>
        internal static void TurnSun()
        {
            if (Sun.sun == null) return;
            float elevation = (float)(60.0 * Math.Sin((Sun.sun.globalTime - 6.0) / 12.0 * Math.PI));
            Sun.sun.transform.rotation = Quaternion.Euler(elevation, 0f, 0f);
        }
    }
}

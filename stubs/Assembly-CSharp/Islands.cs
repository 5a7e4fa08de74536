// Stand-in for the game's IslandHorizon, IslandSceneryScene and IslandDistanceTracker: an island's root with its
// number, a scenery scene that belongs to a numbered island, and the list of islands the game tracks.
using System.Collections.Generic;
using UnityEngine;

public class IslandHorizon : MonoBehaviour
{
    // The island's number, its index in Refs.islands; 0 for generated islands, negative for unnumbered ones.
    public int islandIndex;
}

public class IslandSceneryScene : MonoBehaviour
{
    // The number of the island this scenery belongs to.
    public int parentIslandIndex;
}

public class IslandDistanceTracker : MonoBehaviour
{
    public static IslandDistanceTracker instance;

    public List<IslandHorizon> islands = new List<IslandHorizon>();

    void Awake()
    {
        instance = this;
    }
}

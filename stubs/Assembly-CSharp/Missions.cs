// Stand-in for the game's Mission and MissionListUI: a delivery from one port to another, and the mission book or a
// port's mission board showing a list of them.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Mission
{
    public Port originPort;
    public Port destinationPort;
    // The straight distance between the two ports, in hundreds of world metres.
    public float distance;

    public Mission(Port origin, Port destination)
    {
        originPort = origin;
        destinationPort = destination;
        distance = Vector3.Distance(origin.transform.position, destination.transform.position) / 100f;
    }
}

public class MissionListUI : MonoBehaviour
{
    // Not inlined, so a patch on it runs whenever a list is shown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayMissions(Mission[] missions)
    {
    }
}

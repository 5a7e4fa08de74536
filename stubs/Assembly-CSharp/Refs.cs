// Stand-in for the game's Refs and FloatingOriginManager: scene references a host fills in, and the conversion from
// scene positions to globe coordinates (x longitude, z latitude, in degrees).
using UnityEngine;

public class Refs
{
    // Island transforms by island number; index 0 is unused.
    public static Transform[] islands;
    // The player's viewpoint, whose position is the player's.
    public static Transform observerMirror;
    public static CharacterController charController;
}

public class FloatingOriginManager : MonoBehaviour
{
    public static FloatingOriginManager instance;

    // World metres in one degree of the globe.
    public const float MetresPerDegree = 9000f;

    // How far the scene has been shifted from the world origin, in world metres; scene position plus this is the
    // position in the unshifted world.
    public Vector3 originShift;

    void Awake()
    {
        instance = this;
    }

    // Globe coordinates of a transform: x is longitude and z latitude, in degrees.
    public Vector3 GetGlobeCoords(Transform t)
    {
        return (t.position + originShift) / MetresPerDegree;
    }
}

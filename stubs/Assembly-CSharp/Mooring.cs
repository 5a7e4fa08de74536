// Stand-in for the game's PickupableBoatMooringRope and GPButtonDockMooring: a boat's mooring rope, and a dock cleat
// whose spring joint holds the boat once the rope is tied to it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PickupableBoatMooringRope : MonoBehaviour
{
    // The boat's rigidbody; when unset, the nearest rigidbody up the rope's parents.
    public Rigidbody boatRigidbody;
    // The cleat the rope is tied to, or null.
    public GPButtonDockMooring mooredTo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoorTo(GPButtonDockMooring mooring)
    {
        mooring.spring.connectedBody = GetBoatRigidbody();
        mooredTo = mooring;
    }

    public Rigidbody GetBoatRigidbody()
    {
        return boatRigidbody != null ? boatRigidbody : GetComponentInParent<Rigidbody>();
    }
}

public class GPButtonDockMooring : MonoBehaviour
{
    // The joint that holds a moored boat; the cleat's own, added when it has none.
    public SpringJoint spring;

    void Awake()
    {
        if (spring == null) spring = GetComponent<SpringJoint>();
        if (spring == null) spring = gameObject.AddComponent<SpringJoint>();
    }
}

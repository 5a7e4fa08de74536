// Stand-in for UnityEngine's physics pieces: Collider and BoxCollider (an axis-aligned box around the transformed
// box), Rigidbody, CharacterController, SpringJoint, and Physics.OverlapBoxNonAlloc over the live colliders. No
// simulation runs: bodies move only when the host moves them.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public class Collider : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        public bool isTrigger { get; set; }

        // A unit box scaled and placed by the transform, for colliders without a size of their own.
        public virtual Bounds bounds
        {
            get { return WorldBox(Vector3.zero, Vector3.one); }
        }

        // The axis-aligned box around a local box (centre, size) carried through the transform.
        internal Bounds WorldBox(Vector3 center, Vector3 size)
        {
            Transform t = transform;
            Vector3 half = Vector3.Scale(size * 0.5f, t.lossyScale);
            Quaternion r = t.rotation;
            Vector3 ax = r * new Vector3(half.x, 0f, 0f);
            Vector3 ay = r * new Vector3(0f, half.y, 0f);
            Vector3 az = r * new Vector3(0f, 0f, half.z);
            Vector3 extents = new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(t.TransformPoint(center), extents * 2f);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get { return WorldBox(center, size); }
        }
    }

    public class CharacterController : Collider
    {
        // Read-only in Unity; here the host sets it, since no physics decides it.
        public bool isGrounded { get; set; }
        public Vector3 velocity { get; set; }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public class SpringJoint : Joint
    {
        public float spring { get; set; } = 10f;
    }

    public static class Physics
    {
        // Fills `results` with the live, enabled, active colliders whose boxes meet the query box; returns the count.
        // Every object is on layer 0 here, so a layer mask without bit 0 finds nothing.
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if ((layerMask & 1) == 0)
            {
                return 0;
            }
            Bounds query = new Bounds(center, Vector3.zero);
            Vector3 ax = orientation * new Vector3(halfExtents.x, 0f, 0f);
            Vector3 ay = orientation * new Vector3(0f, halfExtents.y, 0f);
            Vector3 az = orientation * new Vector3(0f, 0f, halfExtents.z);
            query.extents = new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            int count = 0;
            foreach (GameObject go in StandIn.Driver.AllObjects)
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Collider c in go.GetComponents<Collider>())
                {
                    if (count >= results.Length)
                    {
                        return count;
                    }
                    if (!c.enabled || (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    if (c.bounds.Intersects(query))
                    {
                        results[count++] = c;
                    }
                }
            }
            return count;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask)
        {
            return OverlapBoxNonAlloc(center, halfExtents, results, orientation, layerMask, QueryTriggerInteraction.UseGlobal);
        }
    }
}

// Stand-in for UnityEngine.Object: the base of every engine object. It carries a name and an instance id, and once
// destroyed it compares equal to null through its operators, as Unity's objects do.
using System;

namespace UnityEngine
{
    public class Object
    {
        static int nextId = 1;
        readonly int instanceId;
        string objectName = "";

        // Set when the object has been destroyed; from then on it compares equal to null.
        internal bool IsDestroyed;

        public Object()
        {
            instanceId = nextId++;
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? ""; }
        }

        public int GetInstanceID()
        {
            return instanceId;
        }

        // Destroys a GameObject or a component at the end of the current frame (or the next one run by the driver).
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.IsDestroyed)
            {
                return;
            }
            StandIn.Driver.QueueDestroy(obj, t);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        static bool IsNull(Object o)
        {
            return o is null || o.IsDestroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a);
            bool bn = IsNull(b);
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (other != null && o is null)
            {
                return false;
            }
            return this == o;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }
    }
}

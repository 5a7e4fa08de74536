// Stand-in for UnityEngine's GameObject: a named holder of components (always a Transform first), with an active
// state, component look-ups on itself, its parents and its children, and CreatePrimitive for simple shapes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.Attach(this);
            Components.Add(t);
            StandIn.Driver.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform
        {
            get { return (Transform)Components[0]; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = transform.parent;
                return active && (parent is null || parent.gameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            active = value;
            if (activeInHierarchy)
            {
                // Behaviours added while the object was inactive wake now, as in Unity.
                StandIn.Driver.AwakeTree(this);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return transform;
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                StandIn.Driver.Register(mb);
                if (activeInHierarchy)
                {
                    StandIn.Driver.Awake(mb);
                }
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
            {
                if (!c.IsDestroyed && c is T t)
                {
                    return t;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components)
            {
                if (!c.IsDestroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        // Finds a component by its class name, as GetComponent("Outline") does in Unity.
        public Component GetComponent(string type)
        {
            foreach (Component c in Components)
            {
                if (!c.IsDestroyed && (c.GetType().Name == type || c.GetType().FullName == type))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in Components)
            {
                if (!c.IsDestroyed && c is T t)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; !(t is null); t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        // Depth first, this object before its children; inactive objects only when includeInactive.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
            {
                return;
            }
            found.AddRange(t.gameObject.GetComponents<T>());
            for (int i = 0; i < t.childCount; i++)
            {
                Collect(t.GetChild(i), includeInactive, found);
            }
        }

        // A shape with a MeshRenderer and a BoxCollider of unit size (flat for Quad and Plane), scaled by the transform.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            // Every shape gets a BoxCollider and no MeshFilter in this stub, unlike Unity, which
            // adds a MeshFilter and gives spheres a SphereCollider, capsules and cylinders a
            // CapsuleCollider, and planes and quads a MeshCollider.
            BoxCollider box = go.AddComponent<BoxCollider>();
            if (type == PrimitiveType.Quad)
            {
                box.size = new Vector3(1f, 1f, 0f);
            }
            else if (type == PrimitiveType.Plane)
            {
                box.size = new Vector3(10f, 0f, 10f);
            }
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder)
            {
                box.size = new Vector3(1f, 2f, 1f);
            }
            return go;
        }
    }
}

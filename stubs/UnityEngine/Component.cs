// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour: parts attached to a GameObject. MonoBehaviour's
// messages (Awake, Start, Update, LateUpdate, OnGUI, OnDestroy) are found by reflection and sent by the driver;
// coroutines are stepped by the driver each frame.
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        GameObject owner;

        internal void Attach(GameObject go)
        {
            owner = go;
        }

        public GameObject gameObject
        {
            get { return owner; }
        }

        public Transform transform
        {
            get { return owner.transform; }
        }

        public override string name
        {
            get { return owner is null ? base.name : owner.name; }
            set
            {
                if (owner is null)
                {
                    base.name = value;
                }
                else
                {
                    owner.name = value;
                }
            }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return owner.GetComponent(type);
        }

        public Component GetComponent(string type)
        {
            return owner.GetComponent(type);
        }

        public T[] GetComponents<T>()
        {
            return owner.GetComponents<T>();
        }

        public T GetComponentInParent<T>()
        {
            return owner.GetComponentInParent<T>();
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return owner.GetComponentInParent<T>(includeInactive);
        }

        public T GetComponentInChildren<T>()
        {
            return owner.GetComponentInChildren<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return owner.GetComponentsInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        public bool isActiveAndEnabled
        {
            get { return isEnabled && !IsDestroyed && !(gameObject is null) && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Lifecycle flags the driver keeps.
        internal bool Awoken;
        internal bool Started;

        // Starts a coroutine; it runs at once up to its first yield, then the driver resumes it each frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }
            return StandIn.Driver.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                StandIn.Driver.StopCoroutine(this, routine, null);
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine != null)
            {
                StandIn.Driver.StopCoroutine(this, null, routine);
            }
        }

        public void StopAllCoroutines()
        {
            StandIn.Driver.StopCoroutine(this, null, null);
        }
    }

    // What StartCoroutine returns; a coroutine may yield it to wait until it has finished.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal readonly System.Collections.Generic.List<IEnumerator> Stack = new System.Collections.Generic.List<IEnumerator>();
        internal object Waiting;
        internal double WaitUntil;
        internal bool Finished;
        internal int SteppedFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
            Stack.Add(routine);
        }
    }

    public class YieldInstruction
    {
    }

    // Resumes the coroutine once `seconds` of game time (scaled by Time.timeScale) have passed.
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    // Resumes the coroutine once `time` seconds of real time have passed.
    public class WaitForSecondsRealtime
    {
        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }
    }

    // An operation that finishes some frames later (a web request here); a coroutine may yield it.
    public class AsyncOperation : YieldInstruction
    {
        internal Func<bool> DoneCheck;

        // Blocks up to the given milliseconds for the operation to finish; the driver uses it to let real work
        // (a web request) take up to the frame's own length of real time.
        internal Func<int, bool> Waiter;

        public bool isDone
        {
            get { return DoneCheck == null || DoneCheck(); }
        }
    }
}

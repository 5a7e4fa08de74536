// The stand-in engine's own driver (no Unity counterpart): hosts and tests run the stand-in engine through it. It runs
// frames (time, Start/Update/coroutines/LateUpdate/OnGUI, then pending destruction), presses keys for a frame, clicks a
// GUI control or types into a text field during the OnGUI pass, and reports what the last pass drew. A coroutine waiting
// on a web request may hold a frame up to that frame's length of real time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Driver
    {
        // Settings the host gives.
        public static string PersistentDataPath;
        public static int ScreenWidth = 1920, ScreenHeight = 1080;
        public static readonly List<string> OpenedUrls = new List<string>();

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, double>> doomed = new List<KeyValuePair<Object, double>>();
        static readonly HashSet<KeyCode> nextKeys = new HashSet<KeyCode>();
        static readonly Dictionary<System.Type, Dictionary<string, MethodInfo>> messageCache = new Dictionary<System.Type, Dictionary<string, MethodInfo>>();

        // What the current (then last) OnGUI pass drew.
        internal static readonly List<string> Texts = new List<string>();
        internal static readonly List<Texture> Textures = new List<Texture>();

        // A click or typing waiting for the next OnGUI pass.
        internal static string PendingClick;
        internal static bool ClickTaken;
        internal static string PendingText;
        internal static string PendingTextControl;
        internal static bool TextTaken;

        public static IReadOnlyList<string> DrawnTexts
        {
            get { return Texts; }
        }

        public static IReadOnlyList<Texture> DrawnTextures
        {
            get { return Textures; }
        }

        public static IEnumerable<GameObject> AllObjects
        {
            get
            {
                foreach (GameObject go in objects.ToArray())
                {
                    if (!go.IsDestroyed)
                    {
                        yield return go;
                    }
                }
            }
        }

        // One frame of `seconds` of real time; game time moves by seconds * Time.timeScale.
        public static void Frame(float seconds = 0.02f)
        {
            Input.Pressed.Clear();
            Input.Pressed.UnionWith(nextKeys);
            nextKeys.Clear();

            Time.unscaledDeltaTime = seconds;
            Time.deltaTime = seconds * Time.timeScale;
            Time.GameTime += (double)seconds * Time.timeScale;
            Time.UnscaledTime += seconds;
            Time.RealTime += seconds;
            Time.frameCount++;

            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.Started && mb.Awoken && mb.isActiveAndEnabled)
                {
                    mb.Started = true;
                    Send(mb, "Start");
                }
            }
            SendAll("Update");
            StepCoroutines(seconds);
            SendAll("LateUpdate");

            Texts.Clear();
            Textures.Clear();
            GUI.BeginPass();
            SendAll("OnGUI");

            DestroyDue();
            Input.Pressed.Clear();
        }

        // Frames of `step` seconds until `seconds` have passed.
        public static void Run(float seconds, float step = 0.1f)
        {
            double left = seconds;
            while (left > 1e-6)
            {
                float s = (float)Math.Min(step, left);
                Frame(s);
                left -= s;
            }
        }

        // Keys pressed for the next frame only.
        public static void Press(params KeyCode[] keys)
        {
            nextKeys.UnionWith(keys);
        }

        // Runs one frame in whose OnGUI pass the first Button or Toggle with this text is clicked.
        public static bool Click(string text)
        {
            PendingClick = text;
            ClickTaken = false;
            try
            {
                Frame();
            }
            finally
            {
                PendingClick = null;
            }
            return ClickTaken;
        }

        // Runs one frame in whose OnGUI pass a text field returns `text`: the one named controlName, or when that is
        // null the focused one, else the first drawn.
        public static bool Type(string text, string controlName = null)
        {
            PendingText = text;
            PendingTextControl = controlName;
            TextTaken = false;
            try
            {
                Frame();
            }
            finally
            {
                PendingText = null;
                PendingTextControl = null;
            }
            return TextTaken;
        }

        internal static void Register(GameObject go)
        {
            objects.Add(go);
        }

        internal static void Register(MonoBehaviour mb)
        {
            behaviours.Add(mb);
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.Awoken || mb.IsDestroyed)
            {
                return;
            }
            mb.Awoken = true;
            Send(mb, "Awake");
        }

        // Wakes the behaviours of an object and its children that have become active.
        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    Awake(mb);
                }
            }
            Transform t = go.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                AwakeTree(t.GetChild(i).gameObject);
            }
        }

        static void SendAll(string message)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.Awoken && mb.isActiveAndEnabled)
                {
                    Send(mb, message);
                }
            }
        }

        // Calls a message method (public or not, declared on the class or a base) when the behaviour has one.
        static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo method = Message(mb.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Report(mb, message, e.InnerException ?? e);
            }
        }

        static void Report(MonoBehaviour mb, string where, Exception e)
        {
            // Unity logs an exception thrown by a message and carries on with the frame; so does the stand-in.
            Console.Error.WriteLine("[Exception] " + mb.GetType().Name + "." + where + ": " + e);
        }

        static MethodInfo Message(System.Type type, string message)
        {
            if (!messageCache.TryGetValue(type, out Dictionary<string, MethodInfo> methods))
            {
                methods = new Dictionary<string, MethodInfo>();
                messageCache[type] = methods;
            }
            if (!methods.TryGetValue(message, out MethodInfo found))
            {
                for (System.Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, System.Type.EmptyTypes, null);
                    if (found != null)
                    {
                        break;
                    }
                }
                methods[message] = found;
            }
            return found;
        }

        // Coroutines: each keeps a stack of enumerators (a yielded IEnumerator runs nested) and what it waits on.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (owner.IsDestroyed || !owner.gameObject.activeInHierarchy)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine, IEnumerator enumerator)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.Owner == owner && (routine == null || c == routine) && (enumerator == null || c.Routine == enumerator))
                {
                    Finish(c);
                }
            }
        }

        static void Finish(Coroutine c)
        {
            c.Finished = true;
            coroutines.Remove(c);
        }

        // A coroutine waiting on real work (a web request) may hold the frame up to the frame's length of real time, so
        // that a frame of N seconds gives an operation up to N seconds of wall-clock time to finish.
        static void StepCoroutines(float seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.Finished)
                {
                    continue;
                }
                if (c.Owner.IsDestroyed || !c.Owner.gameObject.activeInHierarchy)
                {
                    // Unity stops a behaviour's coroutines when it is destroyed or its object deactivated.
                    Finish(c);
                    continue;
                }
                if (c.Waiting is AsyncOperation pending && pending.Waiter != null && !pending.isDone)
                {
                    int left = (int)(seconds * 1000.0 - clock.ElapsedMilliseconds);
                    if (left > 0)
                    {
                        pending.Waiter(left);
                    }
                }
                if (c.SteppedFrame < Time.frameCount && Ready(c))
                {
                    Step(c);
                }
            }
        }

        static bool Ready(Coroutine c)
        {
            object w = c.Waiting;
            if (w is WaitForSeconds)
            {
                return Time.GameTime >= c.WaitUntil;
            }
            if (w is WaitForSecondsRealtime)
            {
                return Time.RealTime >= c.WaitUntil;
            }
            if (w is Coroutine other)
            {
                return other.Finished;
            }
            if (w is AsyncOperation op)
            {
                return op.isDone;
            }
            return true;
        }

        static void Step(Coroutine c)
        {
            c.SteppedFrame = Time.frameCount;
            while (!c.Finished)
            {
                IEnumerator top = c.Stack[c.Stack.Count - 1];
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(c.Owner, "coroutine", e);
                    Finish(c);
                    return;
                }
                if (!moved)
                {
                    c.Stack.RemoveAt(c.Stack.Count - 1);
                    if (c.Stack.Count == 0)
                    {
                        Finish(c);
                    }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    c.Stack.Add(nested);
                    continue;
                }
                c.Waiting = y;
                if (y is WaitForSeconds wfs)
                {
                    c.WaitUntil = Time.GameTime + wfs.Seconds;
                }
                else if (y is WaitForSecondsRealtime wfr)
                {
                    c.WaitUntil = Time.RealTime + wfr.waitTime;
                }
                return;
            }
        }

        // Destruction is carried out at the end of a frame (after `delay` seconds of game time when one is given).
        internal static void QueueDestroy(Object obj, float delay)
        {
            doomed.Add(new KeyValuePair<Object, double>(obj, Time.GameTime + delay));
        }

        static void DestroyDue()
        {
            foreach (KeyValuePair<Object, double> entry in doomed.ToArray())
            {
                if (entry.Value <= Time.GameTime + 1e-9)
                {
                    doomed.Remove(entry);
                    DestroyNow(entry.Key);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.IsDestroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                Transform t = go.transform;
                for (int i = t.childCount - 1; i >= 0; i--)
                {
                    DestroyNow(t.GetChild(i).gameObject);
                }
                for (int i = go.Components.Count - 1; i >= 1; i--)
                {
                    DestroyNow(go.Components[i]);
                }
                Transform parent = t.parent;
                if (!(parent is null))
                {
                    parent.Detach(t);
                }
                t.IsDestroyed = true;
                go.IsDestroyed = true;
                objects.Remove(go);
                return;
            }
            if (obj is Transform)
            {
                Console.Error.WriteLine("Destroying the transform component is not permitted.");
                return;
            }
            Component component = obj as Component;
            if (component is MonoBehaviour mb)
            {
                if (mb.Awoken)
                {
                    Send(mb, "OnDestroy");
                }
                behaviours.Remove(mb);
                foreach (Coroutine c in coroutines.ToArray())
                {
                    if (c.Owner == mb)
                    {
                        Finish(c);
                    }
                }
            }
            obj.IsDestroyed = true;
            if (!(component is null) && !(component.gameObject is null))
            {
                component.gameObject.Components.Remove(component);
            }
        }
    }
}

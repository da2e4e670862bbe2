// Stand-in for the Unity engine: the player loop (not part of Unity's API) — messages, coroutines, Invoke, destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The engine's inner loop: the live objects, the message calls to behaviours (found by name,
    /// whatever their visibility), coroutines, Invoke timers and delayed destruction.
    /// </summary>
    internal static class Runtime
    {
        /// <summary>The message methods a behaviour type declares, looked up once per type.</summary>
        private sealed class Messages
        {
            internal MethodInfo awake, onEnable, start, update, lateUpdate, onGUI, onDisable, onDestroy;
        }

        /// <summary>A pending Invoke call.</summary>
        private sealed class Invocation
        {
            internal MonoBehaviour target;
            internal string methodName;
            internal double due;
        }

        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Invocation> invocations = new List<Invocation>();
        private static readonly List<KeyValuePair<Object, double>> destroyQueue = new List<KeyValuePair<Object, double>>();
        private static readonly Dictionary<Type, Messages> messageCache = new Dictionary<Type, Messages>();

        // ---- objects ----

        internal static void Register(GameObject go)
        {
            gameObjects.Add(go);
        }

        /// <summary>The live GameObjects, in the order they were made (a copy, safe to change the scene while walking it).</summary>
        internal static List<GameObject> LiveGameObjects()
        {
            return gameObjects.FindAll(go => !go.destroyed);
        }

        /// <summary>Live objects of the type on active GameObjects: the GameObjects themselves or their components.</summary>
        internal static IEnumerable<T> FindLive<T>() where T : Object
        {
            // Walked by index, without copying: objects made meanwhile are appended and simply visited too.
            for (int i = 0; i < gameObjects.Count; i++)
            {
                GameObject go = gameObjects[i];
                if (go.destroyed || !go.activeInHierarchy)
                    continue;
                if (go is T self)
                    yield return self;
                List<Component> components = go.components;
                for (int j = 0; j < components.Count; j++)
                {
                    if (!components[j].destroyed && components[j] is T found)
                        yield return found;
                }
            }
        }

        /// <summary>The object and its descendants that are active in the hierarchy now.</summary>
        internal static List<GameObject> ActiveInHierarchyBelow(GameObject root)
        {
            List<GameObject> active = new List<GameObject>();
            foreach (GameObject go in Below(root))
            {
                if (go.activeInHierarchy)
                    active.Add(go);
            }
            return active;
        }

        /// <summary>The object and all its descendants, parents before children.</summary>
        private static List<GameObject> Below(GameObject root)
        {
            List<GameObject> all = new List<GameObject>();
            void Walk(Transform t)
            {
                all.Add(t.gameObject);
                foreach (Transform child in t.children.ToArray())
                    Walk(child);
            }
            Walk(root.transform);
            return all;
        }

        /// <summary>Sends Awake/OnEnable or OnDisable to the behaviours whose activity in the hierarchy changed.</summary>
        internal static void ActivationChanged(GameObject root, List<GameObject> wereActive)
        {
            foreach (GameObject go in Below(root))
            {
                bool now = go.activeInHierarchy, was = wereActive.Contains(go);
                if (now == was)
                    continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || b.destroyed)
                        continue;
                    if (now)
                    {
                        if (!b.awoken)
                            Awake(b);
                        if (b.enabledFlag && !b.live && !b.destroyed && go.activeInHierarchy)
                            Enable(b);
                    }
                    else
                    {
                        if (b.live)
                            Disable(b);
                        // Deactivating an object stops its coroutines, as in Unity.
                        StopCoroutines(b);
                    }
                }
            }
        }

        /// <summary>A behaviour was just added: Awake and OnEnable run at once when its object is active.</summary>
        internal static void Added(MonoBehaviour b)
        {
            behaviours.Add(b);
            if (!b.gameObject.activeInHierarchy)
                return;
            Awake(b);
            if (b.enabledFlag && !b.destroyed && b.gameObject.activeInHierarchy && !b.live)
                Enable(b);
        }

        /// <summary>Behaviour.enabled changed: OnEnable or OnDisable, if the object is active and awake.</summary>
        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (b.destroyed || !b.awoken || !b.gameObject.activeInHierarchy)
                return;
            if (b.enabledFlag && !b.live)
                Enable(b);
            else if (!b.enabledFlag && b.live)
                Disable(b);
        }

        private static void Awake(MonoBehaviour b)
        {
            b.awoken = true;
            Send(b, MessagesOf(b).awake);
        }

        private static void Enable(MonoBehaviour b)
        {
            b.live = true;
            Send(b, MessagesOf(b).onEnable);
        }

        private static void Disable(MonoBehaviour b)
        {
            b.live = false;
            Send(b, MessagesOf(b).onDisable);
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            destroyQueue.Add(new KeyValuePair<Object, double>(obj, Time.Exact + Math.Max(0f, delay)));
        }

        /// <summary>Destroys every queued object whose time has come.</summary>
        private static void ProcessDestroys()
        {
            // Destroying can queue more (from OnDestroy), so the queue is read until nothing due is left.
            while (true)
            {
                List<Object> due = new List<Object>();
                destroyQueue.RemoveAll(entry =>
                {
                    if (entry.Value > Time.Exact + 1e-5)
                        return false;
                    due.Add(entry.Key);
                    return true;
                });
                if (due.Count == 0)
                    return;
                foreach (Object obj in due)
                {
                    if (!obj.destroyed)
                        DestroyNow(obj);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour b)
                    Retire(b);
                component.destroyed = true;
                component.gameObject.components.Remove(component);
                component.OnDestroyed();
            }
            else
            {
                obj.destroyed = true;
                obj.OnDestroyed();
            }
        }

        private static void DestroyGameObject(GameObject root)
        {
            List<GameObject> all = Below(root);
            // Every behaviour gets OnDisable, then every one gets OnDestroy, then all is gone.
            foreach (GameObject go in all)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MonoBehaviour b && b.live && !b.destroyed)
                        Disable(b);
                }
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MonoBehaviour b && !b.destroyed)
                        Retire(b);
                }
            }
            Transform parent = root.transform.parentTransform;
            if (parent != null)
                parent.children.Remove(root.transform);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.components)
                {
                    c.destroyed = true;
                    c.OnDestroyed();
                }
                go.destroyed = true;
            }
        }

        /// <summary>A behaviour is going away: OnDisable if still enabled, OnDestroy if it ever woke, no more coroutines or Invokes.</summary>
        private static void Retire(MonoBehaviour b)
        {
            if (b.live)
                Disable(b);
            StopCoroutines(b);
            invocations.RemoveAll(i => i.target == (object)b);
            if (b.awoken)
            {
                b.awoken = false;
                Send(b, MessagesOf(b).onDestroy);
            }
            b.destroyed = true;
        }

        /// <summary>At the end of the run Unity destroys everything, so OnDisable and OnDestroy run.</summary>
        internal static void DestroyAll()
        {
            foreach (GameObject go in LiveGameObjects())
            {
                if (!go.destroyed && go.transform.parentTransform == null)
                    DestroyGameObject(go);
            }
        }

        // ---- messages ----

        private static Messages MessagesOf(MonoBehaviour b)
        {
            Type type = b.GetType();
            if (!messageCache.TryGetValue(type, out Messages m))
            {
                m = new Messages
                {
                    awake = Find(type, "Awake"),
                    onEnable = Find(type, "OnEnable"),
                    start = Find(type, "Start"),
                    update = Find(type, "Update"),
                    lateUpdate = Find(type, "LateUpdate"),
                    onGUI = Find(type, "OnGUI"),
                    onDisable = Find(type, "OnDisable"),
                    onDestroy = Find(type, "OnDestroy")
                };
                messageCache[type] = m;
            }
            return m;
        }

        /// <summary>A parameterless method by name, of any visibility, declared by the type or a base below MonoBehaviour.</summary>
        private static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, AnyInstance, null, Type.EmptyTypes, null);
                if (method != null)
                    return method;
            }
            return null;
        }

        /// <summary>Calls a message; an exception is logged and the frame goes on, as in Unity.</summary>
        private static void Send(MonoBehaviour b, MethodInfo method)
        {
            if (method == null)
                return;
            try
            {
                object result = method.Invoke(b, null);
                // Start may be a coroutine.
                if (result is IEnumerator routine)
                    StartCoroutine(b, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>Can run Start, Update, LateUpdate and OnGUI: awake, enabled, on an active object.</summary>
        private static bool Runs(MonoBehaviour b)
        {
            return !b.destroyed && b.awoken && b.enabledFlag && b.gameObject.activeInHierarchy;
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines)
            {
                if (co.owner == (object)owner)
                    co.finished = true;
            }
        }

        /// <summary>Runs a coroutine until it yields something that waits; a nested IEnumerator runs to its end first.</summary>
        private static void Step(Coroutine co)
        {
            while (!co.finished)
            {
                IEnumerator top = co.stack[co.stack.Count - 1];
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.finished = true;
                    return;
                }
                if (co.finished)
                    return;
                if (!more)
                {
                    co.stack.RemoveAt(co.stack.Count - 1);
                    if (co.stack.Count == 0)
                        co.finished = true;
                    continue;
                }
                object yielded = top.Current;
                co.resumeFrame = Time.frameCount + 1;
                co.resumeTime = 0;
                switch (yielded)
                {
                    case IEnumerator nested:
                        co.stack.Add(nested);
                        continue;
                    case WaitForSeconds wait:
                        co.resumeTime = Time.Exact + wait.seconds - 1e-5;
                        return;
                    case WaitForEndOfFrame _:
                        co.atEndOfFrame = true;
                        return;
                    case Coroutine other:
                        if (other.finished)
                            continue;
                        co.waitingOn = other;
                        return;
                    default:
                        // null, or anything else: wait for the next frame.
                        return;
                }
            }
        }

        /// <summary>Resumes the coroutines that are due: the ordinary ones after Update, or those waiting for the frame's end.</summary>
        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.finished)
                    continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy)
                {
                    co.finished = true;
                    continue;
                }
                if (endOfFrame != co.atEndOfFrame)
                    continue;
                if (endOfFrame)
                {
                    co.atEndOfFrame = false;
                    Step(co);
                    continue;
                }
                if (co.waitingOn != null)
                {
                    if (!co.waitingOn.finished)
                        continue;
                    co.waitingOn = null;
                }
                else if (Time.frameCount < co.resumeFrame || Time.Exact < co.resumeTime)
                {
                    continue;
                }
                Step(co);
            }
            coroutines.RemoveAll(co => co.finished);
        }

        // ---- Invoke ----

        internal static void Invoke(MonoBehaviour target, string methodName, float time)
        {
            invocations.Add(new Invocation { target = target, methodName = methodName, due = Time.Exact + time - 1e-5 });
        }

        internal static void CancelInvoke(MonoBehaviour target, string methodName)
        {
            invocations.RemoveAll(i => i.target == (object)target && i.methodName == methodName);
        }

        private static void RunInvokes()
        {
            foreach (Invocation call in invocations.ToArray())
            {
                if (call.due > Time.Exact || !invocations.Contains(call))
                    continue;
                invocations.Remove(call);
                if (call.target.destroyed)
                    continue;
                MethodInfo method = Find(call.target.GetType(), call.methodName);
                if (method == null)
                {
                    Debug.LogError("Trying to Invoke method: " + call.target.GetType().Name + "." + call.methodName + " couldn't be called.");
                    continue;
                }
                Send(call.target, method);
            }
        }

        // ---- the frame ----

        /// <summary>
        /// One frame in Unity's order: time moves on, input is read, Start for new behaviours,
        /// Update, Invoke timers, coroutines, LateUpdate, destruction, the OnGUI passes (Layout
        /// before each event, then Repaint), end-of-frame coroutines, destruction again.
        /// </summary>
        internal static void RunFrame()
        {
            Time.Advance();
            List<Event> events = Input.BeginFrame();

            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.started && Runs(b))
                {
                    b.started = true;
                    Send(b, MessagesOf(b).start);
                }
            }
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.started && Runs(b))
                    Send(b, MessagesOf(b).update);
            }
            RunInvokes();
            RunCoroutines(false);
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.started && Runs(b))
                    Send(b, MessagesOf(b).lateUpdate);
            }
            ProcessDestroys();

            if (GuiRuntime.ClickPending)
                events.Add(new Event(EventType.MouseUp, GuiRuntime.ClickPoint) { scriptedClick = true });
            foreach (Event e in events)
            {
                GuiRuntime.Pass(new Event(EventType.Layout), EachOnGui);
                GuiRuntime.Pass(e, EachOnGui);
            }
            GuiRuntime.Pass(new Event(EventType.Layout), EachOnGui);
            GuiRuntime.Pass(new Event(EventType.Repaint), EachOnGui);
            GuiRuntime.EndFrame();

            RunCoroutines(true);
            ProcessDestroys();
            behaviours.RemoveAll(b => b.destroyed);
            gameObjects.RemoveAll(go => go.destroyed);
        }

        /// <summary>Calls OnGUI on every running behaviour that has one, after the GUI state is reset.</summary>
        private static void EachOnGui(Action beginCall)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                MethodInfo onGui = MessagesOf(b).onGUI;
                if (onGui != null && Runs(b))
                {
                    beginCall();
                    Send(b, onGui);
                }
            }
        }
    }
}

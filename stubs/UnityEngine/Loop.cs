// Stand-in for the engine's player loop: messages, activation, coroutines, invokes, deferred destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Finds message methods (Awake, Update, ...) by name on a type, private or public, cached per type.
    internal static class Messages
    {
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> cache =
            new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (!cache.TryGetValue(type, out var byName))
            {
                byName = new Dictionary<string, MethodInfo>();
                cache[type] = byName;
            }
            if (byName.TryGetValue(name, out MethodInfo found))
            {
                return found;
            }
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition)
                    {
                        found = m;
                        break;
                    }
                }
                if (found != null)
                {
                    break;
                }
            }
            byName[name] = found;
            return found;
        }

        internal static bool Has(object target, string name)
        {
            return Find(target.GetType(), name) != null;
        }

        // Calls the message if the type has it; exceptions are logged like the engine does.
        internal static object Send(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return null;
        }
    }

    internal enum WaitKind
    {
        Frame,
        Seconds,
        Realtime,
        Fixed,
        EndOfFrame,
        Routine
    }

    internal static class Loop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        private static readonly List<KeyValuePair<Object, float>> delayedDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        internal static bool Stopped;
        private static float fixedAccumulator;

        private sealed class InvokeEntry
        {
            internal MonoBehaviour Target;
            internal string Method;
            internal float Due;
            internal float Repeat;
        }

        // ---- lifecycle ----

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.Registered = true;
                Behaviours.Add(mb);
                if (c.gameObject.Live)
                {
                    Wake(mb);
                }
            }
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.Registered)
            {
                return;
            }
            if (!mb.Awoken)
            {
                mb.Awoken = true;
                Messages.Send(mb, "Awake");
            }
            if (mb.enabled && !mb.destroyed && mb.gameObject.Live && !mb.EnableCalled)
            {
                mb.EnableCalled = true;
                Messages.Send(mb, "OnEnable");
            }
        }

        private static void Sleep(MonoBehaviour mb)
        {
            if (mb.EnableCalled)
            {
                mb.EnableCalled = false;
                Messages.Send(mb, "OnDisable");
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb, bool enabled)
        {
            if (enabled)
            {
                Wake(mb);
            }
            else
            {
                Sleep(mb);
            }
        }

        // Records which objects of a subtree are live, before an active flag or parent changes.
        internal static List<KeyValuePair<GameObject, bool>> CaptureActive(GameObject go)
        {
            var list = new List<KeyValuePair<GameObject, bool>>();
            Capture(go.transform, list);
            return list;
        }

        private static void Capture(Transform t, List<KeyValuePair<GameObject, bool>> list)
        {
            list.Add(new KeyValuePair<GameObject, bool>(t.gameObject, t.gameObject.Live));
            foreach (Transform child in t.Children)
            {
                Capture(child, list);
            }
        }

        // Sends Awake/OnEnable or OnDisable to every object whose live state changed.
        internal static void ApplyActivation(List<KeyValuePair<GameObject, bool>> before)
        {
            foreach (var pair in before)
            {
                GameObject go = pair.Key;
                if (go.destroyed)
                {
                    continue;
                }
                bool now = go.Live;
                if (now == pair.Value)
                {
                    continue;
                }
                foreach (Component c in go.ComponentList.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed)
                    {
                        continue;
                    }
                    if (now)
                    {
                        Wake(mb);
                    }
                    else
                    {
                        Sleep(mb);
                        StopAllCoroutines(mb);
                    }
                }
            }
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (delay > 0f)
            {
                delayedDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
            }
            else if (!obj.destroyQueued)
            {
                obj.destroyQueued = true;
                destroyQueue.Add(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component c in go.ComponentList.ToArray())
                {
                    EndComponent(c);
                }
                go.transform.DetachFromParent();
                go.destroyed = true;
                Registry.Remove(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                EndComponent(c);
                c.gameObject.RemoveComponent(c);
            }
            else
            {
                if (obj is ScriptableObject)
                {
                    Messages.Send(obj, "OnDisable");
                    Messages.Send(obj, "OnDestroy");
                }
                obj.destroyed = true;
                Registry.Remove(obj);
            }
        }

        private static void EndComponent(Component c)
        {
            if (c.destroyed)
            {
                return;
            }
            if (c is MonoBehaviour mb)
            {
                Sleep(mb);
                StopAllCoroutines(mb);
                CancelInvoke(mb, null);
                if (mb.Awoken)
                {
                    Messages.Send(mb, "OnDestroy");
                }
                Behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!owner.gameObject.Live)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co, IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.Owner == owner && (c == co || (routine != null && c.Root == routine)))
                {
                    Finish(c);
                }
            }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.Owner == owner)
                {
                    Finish(c);
                }
            }
        }

        private static void Finish(Coroutine c)
        {
            c.Done = true;
            coroutines.Remove(c);
        }

        // Runs the routine up to its next yield and records what it waits for.
        private static void Advance(Coroutine c)
        {
            c.LastFrame = Time.frameCount;
            while (!c.Done)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }
                if (c.Done)
                {
                    return;
                }
                if (!more)
                {
                    c.Stack.Pop();
                    if (c.Stack.Count == 0)
                    {
                        Finish(c);
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case null:
                        c.Kind = WaitKind.Frame;
                        return;
                    case WaitForSeconds w:
                        c.Kind = WaitKind.Seconds;
                        c.Until = Time.time + w.Seconds;
                        return;
                    case WaitForSecondsRealtime r:
                        c.Kind = WaitKind.Realtime;
                        c.Until = Time.realtimeSinceStartup + r.Seconds;
                        return;
                    case WaitForFixedUpdate _:
                        c.Kind = WaitKind.Fixed;
                        return;
                    case WaitForEndOfFrame _:
                        c.Kind = WaitKind.EndOfFrame;
                        return;
                    case Coroutine other:
                        c.Kind = WaitKind.Routine;
                        c.Awaited = other;
                        return;
                    case IEnumerator nested:
                        c.Stack.Push(nested);
                        continue;
                    default:
                        c.Kind = WaitKind.Frame;
                        return;
                }
            }
        }

        private static bool Ready(Coroutine c)
        {
            switch (c.Kind)
            {
                case WaitKind.Frame:
                    return c.LastFrame < Time.frameCount;
                case WaitKind.Seconds:
                    return c.LastFrame < Time.frameCount && Time.time >= c.Until;
                case WaitKind.Realtime:
                    return c.LastFrame < Time.frameCount && Time.realtimeSinceStartup >= c.Until;
                case WaitKind.Routine:
                    return c.Awaited == null || c.Awaited.Done;
                default:
                    return false;
            }
        }

        private static void RunCoroutines(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.Done || !ready(c))
                {
                    continue;
                }
                if (c.Owner.destroyed || !c.Owner.gameObject.Live)
                {
                    Finish(c);
                    continue;
                }
                Advance(c);
            }
        }

        // ---- invoke ----

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
        {
            if (Messages.Find(target.GetType(), method) == null)
            {
                Debug.LogError("Trying to Invoke method: " + target.GetType().Name + "." + method + " couldn't be called.");
                return;
            }
            invokes.Add(new InvokeEntry { Target = target, Method = method, Due = Time.time + time, Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            invokes.RemoveAll(e => e.Target == target && (method == null || e.Method == method));
        }

        internal static bool IsInvoking(MonoBehaviour target, string method)
        {
            return invokes.Exists(e => e.Target == target && (method == null || e.Method == method));
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in invokes.ToArray())
            {
                if (!invokes.Contains(e) || Time.time < e.Due)
                {
                    continue;
                }
                if (e.Target.destroyed)
                {
                    invokes.Remove(e);
                    continue;
                }
                if (e.Repeat > 0f)
                {
                    e.Due += e.Repeat;
                }
                else
                {
                    invokes.Remove(e);
                }
                Messages.Send(e.Target, e.Method);
            }
        }

        // ---- frame ----

        private static void CallAll(string message, Action before = null)
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (!mb.destroyed && mb.Started && mb.EnableCalled && mb.enabled && mb.gameObject.Live
                    && Messages.Has(mb, message))
                {
                    before?.Invoke();
                    Messages.Send(mb, message);
                }
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (!mb.destroyed && !mb.Started && mb.EnableCalled && mb.enabled && mb.gameObject.Live)
                {
                    mb.Started = true;
                    object result = Messages.Send(mb, "Start");
                    if (result is IEnumerator routine && !mb.destroyed && mb.gameObject.Live)
                    {
                        mb.StartCoroutine(routine);
                    }
                }
            }
        }

        // As many fixed steps as fit in the scaled time since the last frame (at most 16 per frame), each
        // with Time.deltaTime = Time.fixedDeltaTime; WaitForFixedUpdate coroutines resume after each.
        private static void RunFixedSteps()
        {
            float frameDelta = Time.deltaTime;
            fixedAccumulator += frameDelta;
            int steps = 0;
            while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                // When the cap is hit, the rest of the accumulated time is dropped, not carried
                // over. With fixedDeltaTime 0.02 and a frame delta of 0.5, sixteen steps use 0.32
                // and the remaining 0.18 is discarded. Unity instead bounds catch-up through
                // Time.maximumDeltaTime.
                if (++steps > 16)
                {
                    fixedAccumulator = 0f;
                    break;
                }
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.SetDelta(Time.fixedDeltaTime);
                CallAll("FixedUpdate");
                RunCoroutines(c => c.Kind == WaitKind.Fixed);
            }
            Time.SetDelta(frameDelta);
        }

        internal static void Step(float deltaTime)
        {
            if (Stopped)
            {
                return;
            }
            Time.Advance(deltaTime);
            Input.BeginFrame();
            SceneManagement.SceneManager.RunPendingLoads();
            RunStarts();
            RunFixedSteps();
            CallAll("Update");
            RunInvokes();
            RunCoroutines(Ready);
            CallAll("LateUpdate");
            GUI.BeginFrame();
            // OnGUI runs once per frame here, with GUI.ResetState called before each behaviour's
            // call. Unity calls it at least twice per frame, for the layout and repaint events,
            // plus once per input event.
            CallAll("OnGUI", GUI.ResetState);
            GUI.EndFrame();
            RunCoroutines(c => c.Kind == WaitKind.EndOfFrame);
            foreach (var pair in delayedDestroys.ToArray())
            {
                if (Time.time >= pair.Value)
                {
                    delayedDestroys.Remove(pair);
                    QueueDestroy(pair.Key, 0f);
                }
            }
            FlushDestroys();
            Input.EndFrame();
        }

        internal static void FlushDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch)
                {
                    DestroyNow(o);
                }
            }
        }

        internal static void Quit()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (!mb.destroyed && mb.Awoken)
                {
                    Messages.Send(mb, "OnApplicationQuit");
                }
            }
            Application.RaiseQuitting();
            Stopped = true;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Done;
        internal WaitKind Kind;
        internal float Until;
        internal int LastFrame;
        internal Coroutine Awaited;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Root = routine;
            Stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>
    /// Unity's WaitForSecondsRealtime is a CustomYieldInstruction, which a coroutine polls like an
    /// enumerator. This stub makes it a plain YieldInstruction that Advance matches by type and
    /// Ready compares against Time.realtimeSinceStartup.
    /// </summary>
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSecondsRealtime(float time)
        {
            Seconds = time;
        }
    }
}

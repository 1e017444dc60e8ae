// Stand-in for the engine's UnityEvent family (UnityEngine.Events): persistent (by name) and runtime listeners.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public abstract class UnityEventBase
    {
        private sealed class Persistent
        {
            internal Object Target;
            internal string MethodName;
        }

        private readonly List<Persistent> persistent = new List<Persistent>();

        public int GetPersistentEventCount()
        {
            return persistent.Count;
        }

        public string GetPersistentMethodName(int index)
        {
            return persistent[index].MethodName;
        }

        internal void AddPersistent(Object target, string methodName)
        {
            persistent.Add(new Persistent { Target = target, MethodName = methodName });
        }

        // Calls the persistent listeners (by method name on their target, the event's arguments passed
        // when the method takes them), then the runtime ones.
        protected void InvokeAll(object[] args, Action runtime)
        {
            foreach (Persistent p in persistent.ToArray())
            {
                if (p.Target == null)
                {
                    continue;
                }
                MethodInfo method = FindMethod(p.Target.GetType(), p.MethodName, args.Length);
                if (method == null)
                {
                    continue;
                }
                try
                {
                    method.Invoke(p.Target, method.GetParameters().Length == 0 ? null : args);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
            runtime();
        }

        /// <summary>
        /// Takes the first method with this name that has no parameters or as many as the event
        /// passes, searching the type and then its bases. Unity instead calls the method with the
        /// exact signature stored with the persistent listener.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    int n = m.GetParameters().Length;
                    if (m.Name == name && (n == 0 || n == argCount))
                    {
                        return m;
                    }
                }
            }
            return null;
        }

        // A copy for Instantiate: persistent listeners with mapped targets, no runtime listeners.
        internal UnityEventBase CloneWith(Func<Object, Object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach (Persistent p in persistent)
            {
                copy.persistent.Add(new Persistent { Target = map(p.Target), MethodName = p.MethodName });
            }
            return copy;
        }

        public abstract void RemoveAllListeners();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public override void RemoveAllListeners()
        {
            listeners.Clear();
        }

        public void Invoke()
        {
            InvokeAll(new object[0], () =>
            {
                foreach (UnityAction call in listeners.ToArray())
                {
                    call();
                }
            });
        }
    }
}

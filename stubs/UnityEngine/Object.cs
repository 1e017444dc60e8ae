// Stand-in for the engine's base object (UnityEngine.Object): null semantics, Instantiate, Destroy, Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Gives every engine object an instance id and adds it to the static Registry at construction,
    /// so Find can walk the live objects. Equality and the bool conversion treat a destroyed object
    /// as null. Instantiate passes its arguments to Cloner.Clone, Destroy queues the object through
    /// Loop, and DestroyImmediate calls Loop.DestroyNow.
    /// </summary>
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int nextId;

        internal bool destroyed;
        internal bool destroyQueued;
        private string objectName = "";
        private readonly int instanceId;

        public HideFlags hideFlags { get; set; }

        public Object()
        {
            instanceId = ++nextId;
            Registry.Add(this);
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName()
        {
            return objectName;
        }

        internal virtual void SetName(string value)
        {
            objectName = value ?? "";
        }

        public int GetInstanceID()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object))
            {
                return false;
            }
            return this == o;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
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

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, parent);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation, parent);
        }

        public static Object Instantiate(Object original)
        {
            return Cloner.Clone(original, null, false, null, null);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Instantiate(original, parent, false);
        }

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            return Cloner.Clone(original, parent, worldPositionStays, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Cloner.Clone(original, null, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Cloner.Clone(original, parent, true, position, rotation);
        }

        // ---- Destroy ----

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
            {
                return;
            }
            Loop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            Loop.DestroyNow(obj);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // The allowDestroyingAssets flag is ignored here, so assets are destroyed like any
            // other object; Unity refuses to destroy an asset unless this flag is true.
            DestroyImmediate(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component c)
            {
                go = c.gameObject;
            }
            if (go != null)
            {
                go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyScene);
            }
        }

        // ---- Find ----

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T));
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Registry.Find(typeof(T), false).Cast<T>().ToArray();
        }

        public static Object FindObjectOfType(Type type)
        {
            return Registry.Find(type, false).FirstOrDefault();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return Registry.Find(type, false).ToArray();
        }
    }

    // Every live Object; scene objects are kept strongly, assets (meshes, textures, clips...) weakly.
    internal static class Registry
    {
        private static readonly List<WeakReference> assets = new List<WeakReference>();
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<ScriptableObject> Scriptables = new List<ScriptableObject>();
        private static int pruneCounter;

        internal static void Add(Object o)
        {
            if (o is GameObject go)
            {
                GameObjects.Add(go);
            }
            else if (o is ScriptableObject so)
            {
                Scriptables.Add(so);
            }
            else if (!(o is Component))
            {
                if (++pruneCounter >= 4096)
                {
                    pruneCounter = 0;
                    assets.RemoveAll(w => !w.IsAlive || ((Object)w.Target).destroyed);
                }
                assets.Add(new WeakReference(o));
            }
        }

        internal static void Remove(Object o)
        {
            if (o is GameObject go)
            {
                GameObjects.Remove(go);
            }
            else if (o is ScriptableObject so)
            {
                Scriptables.Remove(so);
            }
        }

        // includeAll: also inactive objects, prefabs/assets and disabled behaviours.
        internal static List<Object> Find(Type type, bool includeAll)
        {
            var result = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type == typeof(Object))
            {
                foreach (GameObject go in GameObjects.ToArray())
                {
                    if (go.destroyed || (!includeAll && !go.Live))
                    {
                        continue;
                    }
                    if (type.IsInstanceOfType(go))
                    {
                        result.Add(go);
                    }
                    foreach (Component c in go.ComponentList)
                    {
                        if (!c.destroyed && type.IsInstanceOfType(c))
                        {
                            result.Add(c);
                        }
                    }
                }
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(Object))
            {
                result.AddRange(Scriptables.Where(s => !s.destroyed && type.IsInstanceOfType(s)));
            }
            if (includeAll && !typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type)
                && !typeof(ScriptableObject).IsAssignableFrom(type))
            {
                foreach (WeakReference w in assets.ToArray())
                {
                    if (w.Target is Object o && !o.destroyed && type.IsInstanceOfType(o))
                    {
                        result.Add(o);
                    }
                }
            }
            return result;
        }
    }
}

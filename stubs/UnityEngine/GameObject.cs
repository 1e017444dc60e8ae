// Stand-in for the engine's GameObject: components, active flag, layer, tag, scene.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        private bool activeFlag = true;
        internal SceneData SceneRef;
        internal bool IsAsset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            SceneRef = SceneManager.ActiveData;
            Transform t = new Transform();
            t.Attach(this);
            ComponentList.Add(t);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public Transform transform
        {
            get { return (Transform)ComponentList[0]; }
        }

        /// <summary>
        /// Any int is stored as the layer in this stub, unlike Unity, whose layer setter rejects
        /// values outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project's tag settings. CompareTag here is only a plain string
        /// comparison.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        public Scene scene
        {
            get
            {
                GameObject root = transform.root.gameObject;
                return root.IsAsset || root.SceneRef == null ? default(Scene) : new Scene(root.SceneRef);
            }
        }

        internal void MoveToScene(SceneData data)
        {
            SceneRef = data;
        }

        public bool activeSelf
        {
            get { return activeFlag; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeFlag)
                {
                    return false;
                }
                Transform parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        // Active and part of a scene (not a prefab/asset): gets Awake, Update and the other messages.
        internal bool Live
        {
            get { return activeInHierarchy && !transform.root.gameObject.IsAsset; }
        }

        public void SetActive(bool value)
        {
            // On a destroyed object this stub returns silently, unlike Unity, which throws a
            // MissingReferenceException.
            if (activeFlag == value || destroyed)
            {
                return;
            }
            var before = Loop.CaptureActive(this);
            activeFlag = value;
            Loop.ApplyActivation(before);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                    go.AddComponent<MeshCollider>();
                    break;
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in Registry.GameObjects.ToArray())
            {
                if (!go.Live)
                {
                    continue;
                }
                if (name.Contains("/"))
                {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    if (go.transform.parent == null && go.name == path.Substring(0, slash))
                    {
                        Transform t = go.transform.Find(path.Substring(slash + 1));
                        if (t != null && t.gameObject.activeInHierarchy)
                        {
                            return t.gameObject;
                        }
                    }
                }
                else if (go.name == name)
                {
                    return go;
                }
            }
            return null;
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            // A destroyed GameObject gives null here, unlike Unity, which throws a
            // MissingReferenceException when a component is added to it.
            if (destroyed)
            {
                return null;
            }
            if (componentType == typeof(Transform))
            {
                return transform;
            }
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform existing)
                {
                    return existing;
                }
                return transform.BecomeRect();
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1 })
                {
                    if (needed != null && GetComponent(needed) == null)
                    {
                        AddComponent(needed);
                    }
                }
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            ComponentList.Add(c);
            if (c is Collider collider && Collider.MeshBounds(this, out Bounds meshBounds))
            {
                collider.FitToMesh(meshBounds);
            }
            if (c is MeshCollider meshCollider && GetComponent<MeshFilter>() != null)
            {
                meshCollider.sharedMesh = GetComponent<MeshFilter>().sharedMesh;
            }
            Loop.ComponentAdded(c);
            return c;
        }

        internal void ReplaceTransform(Transform t)
        {
            ComponentList[0] = t;
        }

        internal void RemoveComponent(Component c)
        {
            ComponentList.Remove(c);
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in ComponentList)
            {
                if (!c.destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in ComponentList)
            {
                if (!c.destroyed && c.GetType().Name == type)
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            Collect(this, typeof(T), list);
            return list.ToArray();
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            Collect(this, type, list);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        }

        public Component GetComponentInChildren(Type type)
        {
            return GetComponentInChildren(type, false);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectChildren(this, type, includeInactive, list);
            return list.Count > 0 ? list[0] : null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectChildren(this, typeof(T), includeInactive, list);
            return list.ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            CollectChildren(this, type, includeInactive, list);
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return (T)(object)GetComponentInParent(typeof(T));
        }

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Component c = t.gameObject.GetComponent(type);
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    Collect(t.gameObject, typeof(T), list);
                }
            }
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, Type type, List<T> into)
        {
            foreach (Component c in go.ComponentList)
            {
                if (!c.destroyed && type.IsInstanceOfType(c))
                {
                    into.Add((T)(object)c);
                }
            }
        }

        private static void CollectChildren<T>(GameObject go, Type type, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            Collect(go, type, into);
            foreach (Transform child in go.transform.Children.ToArray())
            {
                CollectChildren(child.gameObject, type, includeInactive, into);
            }
        }
    }
}

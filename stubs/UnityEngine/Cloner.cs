// Stand-in for the engine's Instantiate: copies a GameObject tree (or a ScriptableObject/asset) with its fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                return CloneAsset(original);
            }
            var map = new Dictionary<object, object>(ReferenceComparer.Instance);
            var created = new List<GameObject>();
            GameObject clone = BuildTree(sourceGo, map, created);
            clone.name = sourceGo.name + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopyFields(from, pair.Value, map);
                }
                else if (pair.Key is RectTransform rectFrom)
                {
                    CopyFields(rectFrom, pair.Value, map);
                }
            }
            Transform t = clone.transform;
            Transform src = sourceGo.transform;
            if (parent != null)
            {
                t.SetParent(parent, false);
            }
            else
            {
                clone.SceneRef = SceneManagement.SceneManager.ActiveData;
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent == null || worldPositionStays)
            {
                t.position = src.position;
                t.rotation = src.rotation;
                if (parent == null)
                {
                    t.localScale = src.lossyScale;
                }
            }
            foreach (GameObject go in created)
            {
                foreach (Component c in go.ComponentList.ToArray())
                {
                    if (!c.destroyed && !(c is Transform))
                    {
                        Loop.ComponentAdded(c);
                    }
                }
            }
            return original is GameObject ? (Object)clone : (Object)map[original];
        }

        private static GameObject BuildTree(GameObject source, Dictionary<object, object> map, List<GameObject> created)
        {
            GameObject go = new GameObject(source.name);
            created.Add(go);
            map[source] = go;
            go.layer = source.layer;
            go.tag = source.tag;
            go.hideFlags = source.hideFlags;
            if (!source.activeSelf)
            {
                go.SetActive(false);
            }
            Transform st = source.transform;
            Transform t = st is RectTransform ? go.AddComponent<RectTransform>() : go.transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            map[st] = t;
            foreach (Component c in source.ComponentList)
            {
                if (c is Transform || c.destroyed)
                {
                    continue;
                }
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(go);
                go.ComponentList.Add(copy);
                if (c is Behaviour b)
                {
                    ((Behaviour)copy).SetEnabledSilently(b.enabled);
                }
                copy.hideFlags = c.hideFlags;
                map[c] = copy;
            }
            foreach (Transform child in st.Children)
            {
                GameObject childCopy = BuildTree(child.gameObject, map, created);
                childCopy.transform.SetParent(t, false);
            }
            return go;
        }

        private static Object CloneAsset(Object original)
        {
            var map = new Dictionary<object, object>(ReferenceComparer.Instance);
            Type type = original.GetType();
            var copyConstructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { type }, null);
            Object copy;
            if (copyConstructor != null)
            {
                copy = (Object)copyConstructor.Invoke(new object[] { original });
            }
            else
            {
                copy = (Object)Activator.CreateInstance(type, true);
                map[original] = copy;
                CopyFields(original, copy, map);
            }
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject)
            {
                Messages.Send(copy, "Awake");
                Messages.Send(copy, "OnEnable");
            }
            return copy;
        }

        private static List<FieldInfo> Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var list))
            {
                return list;
            }
            list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                    || t == typeof(Transform))
                {
                    continue;
                }
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field not marked [NonSerialized] is copied here, including
                    // private fields without [SerializeField]. Unity's Instantiate copies only
                    // serialized fields, so in Unity such private fields keep the initial values
                    // the new object gets, not the original's values.
                    if (!f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        list.Add(f);
                    }
                }
            }
            fieldCache[type] = list;
            return list;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                f.SetValue(to, CopyValue(f.GetValue(from), map));
            }
        }

        // References to objects inside the cloned tree point at their clones; containers, events and
        // [Serializable] plain classes are copied; anything else is shared.
        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
            {
                return value;
            }
            if (value is Object)
            {
                return map.TryGetValue(value, out object mapped) ? mapped : value;
            }
            if (value is YieldInstruction)
            {
                return null;
            }
            if (map.TryGetValue(value, out object done))
            {
                return done;
            }
            Type type = value.GetType();
            if (value is UnityEventBase ev)
            {
                UnityEventBase copy = ev.CloneWith(o => (Object)CopyValue(o, map));
                map[value] = copy;
                return copy;
            }
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in (IList)value)
                {
                    copy.Add(CopyValue(item, map));
                }
                return copy;
            }
            // Dictionaries and hash sets get a shallow copy here. Unity does not serialize these
            // types, so its Instantiate leaves such fields as the clone's own constructor and
            // field initializers set them.
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                object copy = Activator.CreateInstance(type, value);
                map[value] = copy;
                return copy;
            }
            if (type.IsValueType)
            {
                return value;
            }
            if (type.IsSerializable && type.Assembly != typeof(object).Assembly && type.GetConstructor(Type.EmptyTypes) != null)
            {
                object copy = Activator.CreateInstance(type, true);
                map[value] = copy;
                CopyFields(value, copy, map);
                return copy;
            }
            // Any other reference value ends up shared between the original and the clone. In
            // Unity, a field of a type it does not serialize is not carried over and keeps the
            // clone's initial value.
            return value;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object a, object b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(object o)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
            }
        }
    }
}

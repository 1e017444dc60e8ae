// Stand-in for the engine's Transform and RectTransform: hierarchy, local/world pose, UI layout data.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World,
        Self
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;
        // Renewed on every change of pose or parent, so physics keeps a collider's world box until it moves.
        private static long lastStamp;
        private long stamp = ++lastStamp;

        internal long WorldStamp
        {
            get
            {
                long newest = 0;
                for (Transform t = this; t != null; t = t.parentTransform)
                {
                    newest = t.stamp > newest ? t.stamp : newest;
                }
                return newest;
            }
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentTransform != null)
                {
                    t = t.parentTransform;
                }
                return t;
            }
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform || destroyed)
            {
                return;
            }
            for (Transform p = parent; p != null; p = p.parentTransform)
            {
                if (p == this)
                {
                    Debug.LogError("Cannot make a transform a child of itself.");
                    return;
                }
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            var before = Loop.CaptureActive(gameObject);
            if (parentTransform != null)
            {
                parentTransform.Children.Remove(this);
            }
            else if (!ReferenceEquals(parent, null))
            {
                // leaving the root level: belongs to the new parent's scene from now on
            }
            parentTransform = parent == null ? null : parent;
            stamp = ++lastStamp;
            if (parentTransform != null)
            {
                parentTransform.Children.Add(this);
            }
            else
            {
                gameObject.SceneRef = SceneManagement.SceneManager.ActiveData;
            }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = parentTransform == null ? Vector3.one : parentTransform.lossyScale;
                localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Loop.ApplyActivation(before);
        }

        private static float Div(float a, float b)
        {
            return b == 0f ? a : a / b;
        }

        internal void DetachFromParent()
        {
            if (parentTransform != null)
            {
                parentTransform.Children.Remove(this);
                parentTransform = null;
                stamp = ++lastStamp;
            }
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.Children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public int GetSiblingIndex()
        {
            return parentTransform == null ? RootIndex() : parentTransform.Children.IndexOf(this);
        }

        private int RootIndex()
        {
            int index = 0;
            foreach (GameObject go in Registry.GameObjects)
            {
                if (go == gameObject)
                {
                    return index;
                }
                if (go.transform.parentTransform == null)
                {
                    index++;
                }
            }
            return 0;
        }

        public void SetSiblingIndex(int index)
        {
            // A root object keeps its place here, while Unity reorders it among the roots of its
            // scene.
            if (parentTransform == null)
            {
                return;
            }
            List<Transform> list = parentTransform.Children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public IEnumerator GetEnumerator()
        {
            return Children.ToArray().GetEnumerator();
        }

        // ---- pose ----

        public Vector3 localPosition
        {
            get { return localPos; }
            set { localPos = value; stamp = ++lastStamp; }
        }

        public Quaternion localRotation
        {
            get { return localRot; }
            set { localRot = value.Normalized(); stamp = ++lastStamp; }
        }

        public Vector3 localScale
        {
            get { return localScl; }
            set { localScl = value; stamp = ++lastStamp; }
        }

        public Vector3 localEulerAngles
        {
            get { return localRot.eulerAngles; }
            set { localRot = Quaternion.Euler(value); stamp = ++lastStamp; }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPos : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPos); }
            set { localPos = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value); stamp = ++lastStamp; }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRot : parentTransform.rotation * localRot; }
            set { localRot = (parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value).Normalized(); stamp = ++lastStamp; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            get
            {
                return parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get { return localToWorldMatrix.inverse; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            return localToWorldMatrix.MultiplyPoint3x4(position);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            return worldToLocalMatrix.MultiplyPoint3x4(position);
        }

        public void Rotate(Vector3 eulers)
        {
            Rotate(eulers, Space.Self);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        }

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
            {
                localRotation = localRot * q;
            }
            else
            {
                rotation = q * rotation;
            }
        }

        public void Rotate(Vector3 axis, float angle)
        {
            localRotation = localRot * Quaternion.AngleAxis(angle, axis);
        }

        public void LookAt(Transform target)
        {
            LookAt(target.position, Vector3.up);
        }

        public void LookAt(Vector3 worldPosition)
        {
            LookAt(worldPosition, Vector3.up);
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 0f)
            {
                rotation = Quaternion.LookRotation(dir, worldUp);
            }
        }

        // Swaps this Transform for a RectTransform with the same pose, parent and children.
        internal RectTransform BecomeRect()
        {
            var rect = new RectTransform();
            rect.Attach(gameObject);
            rect.localPos = localPos;
            rect.localRot = localRot;
            rect.localScl = localScl;
            rect.parentTransform = parentTransform;
            if (parentTransform != null)
            {
                int i = parentTransform.Children.IndexOf(this);
                parentTransform.Children[i] = rect;
            }
            foreach (Transform child in Children)
            {
                child.parentTransform = rect;
                rect.Children.Add(child);
            }
            Children.Clear();
            parentTransform = null;
            gameObject.ReplaceTransform(rect);
            destroyed = true;
            return rect;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        // The rectangle in local space: size from the parent's rect and the anchors, placed by the pivot.
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p
                    ? p.rect.size
                    : new Vector2(Screen.width, Screen.height);
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, parentSize);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}

// Stand-in for the engine's physics: colliders as axis-aligned boxes (spheres exact), queries by layer mask, Rigidbody as data.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider { get; set; }

        public Transform transform
        {
            // Always the hit collider's own transform; Unity gives the transform of the Rigidbody
            // the collider is attached to when there is one, which can be a parent object.
            get { return collider == null ? null : collider.transform; }
        }
    }

    public class Collider : Component
    {
        private bool enabledFlag = true;

        public bool enabled
        {
            get { return enabledFlag; }
            set { enabledFlag = value; }
        }

        public bool isTrigger { get; set; }

        private long boundsStamp = -1;
        private Bounds boundsLocal;
        private Bounds boundsWorld;

        // The world box of a local box, kept until the object or a parent moves or the local box changes.
        internal Bounds WorldBounds(Bounds local)
        {
            long stamp = transform.WorldStamp;
            if (stamp != boundsStamp || local != boundsLocal)
            {
                boundsStamp = stamp;
                boundsLocal = local;
                boundsWorld = Physics.TransformBounds(local, transform);
            }
            return boundsWorld;
        }

        // The collider's world-space axis-aligned box.
        public virtual Bounds bounds
        {
            // None of the bounds getters here look at enabled or at whether the object is active;
            // Unity gives an empty box for a disabled collider or an inactive object.
            get { return new Bounds(transform.position, Vector3.zero); }
        }

        // Sized to the object's mesh when added, as the engine does.
        internal virtual void FitToMesh(Bounds meshBounds)
        {
        }

        internal static bool MeshBounds(GameObject go, out Bounds b)
        {
            MeshFilter filter = go.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                b = filter.sharedMesh.bounds;
                return true;
            }
            b = default(Bounds);
            return false;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get { return WorldBounds(new Bounds(center, size)); }
        }

        internal override void FitToMesh(Bounds meshBounds)
        {
            center = meshBounds.center;
            size = meshBounds.size;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter
        {
            get { return transform.TransformPoint(center); }
        }

        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds
        {
            get
            {
                float r = WorldRadius;
                return new Bounds(WorldCenter, new Vector3(r, r, r) * 2f);
            }
        }

        internal override void FitToMesh(Bounds meshBounds)
        {
            center = meshBounds.center;
            Vector3 e = meshBounds.extents;
            radius = Math.Max(e.x, Math.Max(e.y, e.z));
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        // 0 = X, 1 = Y, 2 = Z axis.
        public int direction { get; set; } = 1;

        public override Bounds bounds
        {
            get
            {
                Vector3 size = new Vector3(radius * 2f, radius * 2f, radius * 2f);
                size[direction] = Math.Max(height, radius * 2f);
                return WorldBounds(new Bounds(center, size));
            }
        }

        internal override void FitToMesh(Bounds meshBounds)
        {
            center = meshBounds.center;
            Vector3 e = meshBounds.extents;
            radius = Math.Max(e.x, e.z);
            height = meshBounds.size.y;
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public override Bounds bounds
        {
            get
            {
                Mesh mesh = sharedMesh;
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return WorldBounds(mesh.bounds);
            }
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public float mass { get; set; } = 1f;

        public float drag { get; set; }

        public bool isKinematic { get; set; }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void MovePosition(Vector3 position)
        {
            // Moves the transform at once; Unity moves the body during the next physics step.
            transform.position = position;
        }

        public void MoveRotation(Quaternion rot)
        {
            transform.rotation = rot;
        }

        public void AddForce(Vector3 force)
        {
            AddForce(force, ForceMode.Force);
        }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic)
            {
                return;
            }
            // The velocity changes at once on each call; Unity accumulates the force and applies
            // it in the next physics step, so there velocity read right after AddForce does not
            // yet show it.
            switch (mode)
            {
                case ForceMode.Force:
                    velocity += force / mass * Time.fixedDeltaTime;
                    break;
                case ForceMode.Acceleration:
                    velocity += force * Time.fixedDeltaTime;
                    break;
                case ForceMode.Impulse:
                    velocity += force / mass;
                    break;
                default:
                    velocity += force;
                    break;
            }
        }
    }

    public static class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;

        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        // World axis-aligned box around a local box moved by the transform (its eight corners).
        internal static Bounds TransformBounds(Bounds local, Transform t)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3 e = local.extents;
            Bounds result = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                result.Encapsulate(m.MultiplyPoint3x4(corner));
            }
            return result;
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            bool triggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            List<GameObject> all = Registry.GameObjects;
            for (int i = 0; i < all.Count; i++)
            {
                GameObject go = all[i];
                if (go.destroyed || ((1 << go.layer) & layerMask) == 0 || !go.Live)
                {
                    continue;
                }
                foreach (Component c in go.ComponentList)
                {
                    if (c is Collider col && !col.destroyed && col.enabled && (triggers || !col.isTrigger))
                    {
                        yield return col;
                    }
                }
            }
        }

        // Ray against a box: distance and normal of entry; false if the ray starts inside or misses.
        private static bool RayBox(Vector3 origin, Vector3 dir, Bounds b, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if (b.Contains(origin))
            {
                return false;
            }
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            int axisMin = 0;
            Vector3 lo = b.min;
            Vector3 hi = b.max;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis];
                float d = dir[axis];
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < lo[axis] || o > hi[axis])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[axis] - o) / d;
                float t2 = (hi[axis] - o) / d;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    axisMin = axis;
                }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                {
                    return false;
                }
            }
            if (tMin < 0f)
            {
                return false;
            }
            distance = tMin;
            Vector3 n = Vector3.zero;
            n[axisMin] = dir[axisMin] > 0f ? -1f : 1f;
            normal = n;
            return true;
        }

        // Ray against a sphere: first entry; false if the ray starts inside or misses.
        private static bool RaySphere(Vector3 origin, Vector3 dir, Vector3 center, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 oc = origin - center;
            float c = oc.sqrMagnitude - radius * radius;
            if (c <= 0f)
            {
                return false;
            }
            float b = Vector3.Dot(oc, dir);
            float disc = b * b - c;
            if (disc < 0f || b > 0f)
            {
                return false;
            }
            distance = -b - (float)Math.Sqrt(disc);
            normal = (origin + dir * distance - center).normalized;
            return distance >= 0f;
        }

        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default(RaycastHit);
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
            {
                return false;
            }
            bool found = false;
            float best = maxDistance;
            foreach (Collider col in Candidates(layerMask, query))
            {
                float d;
                Vector3 n;
                bool hit;
                if (col is SphereCollider sphere)
                {
                    hit = RaySphere(origin, dir, sphere.WorldCenter, sphere.WorldRadius + radius, out d, out n);
                }
                else
                {
                    Bounds b = col.bounds;
                    if (radius > 0f)
                    {
                        b.Expand(radius * 2f);
                    }
                    hit = RayBox(origin, dir, b, out d, out n);
                }
                if (hit && d <= best)
                {
                    best = d;
                    found = true;
                    hitInfo = new RaycastHit
                    {
                        point = origin + dir * d - n * radius,
                        normal = n,
                        distance = d,
                        collider = col
                    };
                }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction)
        {
            return Raycast(origin, direction, out _, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance)
        {
            return Raycast(origin, direction, out _, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo)
        {
            return Raycast(origin, direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        private static bool Overlaps(Collider col, Vector3 position, float radius)
        {
            if (col is SphereCollider sphere)
            {
                float r = sphere.WorldRadius + radius;
                return (sphere.WorldCenter - position).sqrMagnitude <= r * r;
            }
            return col.bounds.SqrDistance(position) <= radius * radius;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider col in Candidates(layerMask, queryTriggerInteraction))
            {
                if (Overlaps(col, position, radius))
                {
                    return true;
                }
            }
            return false;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider col in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length)
                {
                    break;
                }
                if (Overlaps(col, position, radius))
                {
                    results[n++] = col;
                }
            }
            return n;
        }
    }
}

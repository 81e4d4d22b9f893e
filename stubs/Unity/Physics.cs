// Stand-in for UnityEngine's physics surface (Physics queries, Collider, SphereCollider, CapsuleCollider, BoxCollider,
// Rigidbody, Collision, RaycastHit, LayerMask): no simulation. Queries test rays and swept spheres against the enabled
// colliders on active objects (sphere and box exactly, capsule as its swept sphere), filtered by layer mask and
// trigger rule. Rigidbody only holds values (AddForce changes linearVelocity at once). Not Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    /// <summary>Layer names: the engine's built-in ones, then every new name gets the next free layer from 8.</summary>
    public struct LayerMask
    {
        static readonly Dictionary<string, int> layers = new Dictionary<string, int> { ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5 };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            // Unlike Unity, where NameToLayer returns -1 for a name not set up in the project,
            // this stub gives any new name the lowest free layer from 8 upward and keeps it for
            // later calls. It returns -1 only for a null or empty name, or once layers 8 to 31 are
            // all taken.
            if (!layers.TryGetValue(layerName, out int l)) { l = 8; while (layers.ContainsValue(l)) l++; if (l > 31) return -1; layers[layerName] = l; }
            return l;
        }
        public static string LayerToName(int layer) => layers.FirstOrDefault(p => p.Value == layer).Key ?? "";
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider == null ? null : collider.transform;
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
    }

    public class Collision
    {
        public Collider collider { get; set; }
        public Vector3 relativeVelocity { get; set; }
        public GameObject gameObject => collider == null ? null : collider.gameObject;
        public Transform transform => collider == null ? null : collider.transform;
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
        public Collision() { }
        /// <summary>Stand-in only: a collision with that collider at that relative velocity.</summary>
        public Collision(Collider collider, Vector3 relativeVelocity) { this.collider = collider; this.relativeVelocity = relativeVelocity; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        /// <summary>Swept sphere of radius r along a unit direction: distance to first contact and the surface normal there.</summary>
        internal virtual bool Sweep(Vector3 origin, Vector3 dir, float r, float max, out float dist, out Vector3 normal) { dist = 0; normal = Vector3.zero; return false; }
        internal static float Scale(Transform t) { Vector3 s = t.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float radius, float max, out float dist, out Vector3 normal)
        {
            dist = 0; normal = Vector3.zero;
            Vector3 m = o - c; float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - radius * radius;
            if (cc <= 0) { normal = -d; return true; }   // starts inside: distance 0
            if (b > 0) return false;
            float disc = b * b - cc; if (disc < 0) return false;
            dist = Mathf.Max(0f, -b - MathF.Sqrt(disc));
            if (dist > max) return false;
            normal = (o + d * dist - c).normalized;
            return true;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        Vector3 World => transform.TransformPoint(center);
        float WorldRadius => radius * Scale(transform);
        public override Bounds bounds => new Bounds(World, Vector3.one * WorldRadius * 2f);
        public override Vector3 ClosestPoint(Vector3 p) { Vector3 c = World, d = p - c; return d.magnitude <= WorldRadius ? p : c + d.normalized * WorldRadius; }
        internal override bool Sweep(Vector3 o, Vector3 d, float r, float max, out float dist, out Vector3 normal) => RaySphere(o, d, World, WorldRadius + r, max, out dist, out normal);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            r = radius * Scale(transform);
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float half = Mathf.Max(0f, height * 0.5f - radius);
            a = transform.TransformPoint(center + axis * half); b = transform.TransformPoint(center - axis * half);
        }
        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p) { Vector3 ab = b - a; float l = ab.sqrMagnitude; return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l); }
        public override Bounds bounds { get { Segment(out Vector3 a, out Vector3 b, out float r); Bounds x = new Bounds((a + b) * 0.5f, Vector3.zero); Vector3 e = new Vector3(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y), Mathf.Abs(a.z - b.z)) * 0.5f; x.extents = e + Vector3.one * r; return x; } }
        public override Vector3 ClosestPoint(Vector3 p) { Segment(out Vector3 a, out Vector3 b, out float r); Vector3 c = OnSegment(a, b, p), d = p - c; return d.magnitude <= r ? p : c + d.normalized * r; }
        /// <summary>
        /// Unity sweeps a capsule exactly. This stub places n spheres evenly along the segment and
        /// keeps the nearest hit, then recomputes the normal from the closest point on the segment.
        /// A hit that falls between two sample spheres can therefore come out slightly late or be
        /// missed.
        /// </summary>
        internal override bool Sweep(Vector3 o, Vector3 d, float rr, float max, out float dist, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            dist = 0; normal = Vector3.zero; bool hit = false;
            // nearest hit among spheres placed along the segment
            int n = Math.Max(2, (int)((b - a).magnitude / Mathf.Max(0.05f, r * 0.25f)) + 1);
            for (int i = 0; i < n; i++)
            {
                Vector3 c = Vector3.Lerp(a, b, i / (float)(n - 1));
                if (RaySphere(o, d, c, r + rr, max, out float t, out Vector3 nn) && (!hit || t < dist)) { hit = true; dist = t; normal = nn; }
            }
            if (hit) { Vector3 p = o + d * dist; normal = (p - OnSegment(a, b, p)).normalized; }
            return hit;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds { get { Bounds b = new Bounds(transform.TransformPoint(center), Vector3.zero); Vector3 s = Vector3.Scale(size, transform.lossyScale); b.extents = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) * 0.5f; return b; } }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - center, h = size * 0.5f;
            return transform.TransformPoint(center + new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }
        internal override bool Sweep(Vector3 o, Vector3 d, float r, float max, out float dist, out Vector3 normal)
        {
            // slab test in the box's own space, the box grown by the sphere radius
            dist = 0; normal = Vector3.zero;
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Vector3 lo = inv * (o - transform.TransformPoint(center)), ld = inv * d;
            Vector3 h = Vector3.Scale(size, transform.lossyScale) * 0.5f; h = new Vector3(Mathf.Abs(h.x) + r, Mathf.Abs(h.y) + r, Mathf.Abs(h.z) + r);
            float tmin = 0f, tmax = max; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, di = i == 0 ? ld.x : i == 1 ? ld.y : ld.z, hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                if (Mathf.Abs(di) < 1e-9f) { if (oi < -hi || oi > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di, s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            dist = tmin;
            Vector3 ln = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : axis == 2 ? new Vector3(0, 0, sign) : -ld;
            normal = (transform.rotation * ln).normalized;
            return true;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Unity's MovePosition moves a non-kinematic body on the next physics step. Here the
        /// transform position is set at once.
        /// </summary>
        public void MovePosition(Vector3 p) { position = p; }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        /// <summary>Impulse/VelocityChange change the velocity at once; Force/Acceleration as if applied for one fixed step.</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float m = mass <= 0 ? 1f : mass;
            switch (mode)
            {
                case ForceMode.Impulse: linearVelocity += force / m; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
                // Unity accumulates a Force or Acceleration and applies it on the next physics
                // step. Here linearVelocity changes immediately by one fixed step's worth of it.
                // For example, force 10 with mass 2 and fixedDeltaTime 0.02 adds 0.1.
                case ForceMode.Force: linearVelocity += force / m * Time.fixedDeltaTime; break;
                default: linearVelocity += force * Time.fixedDeltaTime; break;
            }
        }
    }

    public static class Physics
    {
        /// <summary>
        /// No code in this stub reads gravity, so bodies never fall. Unity applies it to useGravity
        /// bodies during simulation.
        /// </summary>
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (Object o in Object.live.ToArray())
                if (o is Collider c && !c.destroyed && c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy
                    && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }
        /// <summary>A query that starts inside a collider misses it, except the sphere-cast-all forms, which report it at distance 0.</summary>
        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, bool startOverlaps = false)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized; if (d.sqrMagnitude < 1e-12f) return hits;
            // Unity does not cap the ray length. Here any longer or infinite maxDistance is cut to
            // 1e7, so colliders beyond that are never reported.
            if (float.IsInfinity(maxDistance) || maxDistance > 1e7f) maxDistance = 1e7f;
            foreach (Collider c in Candidates(mask, q))
                if (c.Sweep(origin, d, radius, maxDistance, out float dist, out Vector3 n))
                    if (dist <= 0f) { if (startOverlaps) hits.Add(new RaycastHit { collider = c, distance = 0f, normal = -d, point = Vector3.zero }); }
                    else hits.Add(new RaycastHit { collider = c, distance = dist, normal = n, point = origin + d * dist - n * radius });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { var h = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction); hitInfo = h.FirstOrDefault(); return h.Count > 0; }
        /// <summary>
        /// Unity documents no order for RaycastAll, SphereCastAll or the NonAlloc results. Here
        /// every hit list is sorted nearest first, so callers that pass against this stub may still
        /// depend on an order Unity does not give.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { var h = Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction); hitInfo = h.FirstOrDefault(); return h.Count > 0; }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var h = Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true);
            int n = Math.Min(h.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = h[i];
            return n;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).magnitude <= radius).ToArray();
    }
}

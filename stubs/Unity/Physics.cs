// Stand-in for the Unity engine: colliders, rigidbody, physics queries over the placed colliders, Ray and Camera.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct Ray
    {
        Vector3 m_Origin, m_Direction;
        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }
        public Vector3 origin { get => m_Origin; set => m_Origin = value; }
        public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }
        public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;
        public override string ToString() => "Origin: " + m_Origin + ", Dir: " + m_Direction;
    }

    public partial struct RaycastHit
    {
        internal Collider m_Collider;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    // A shape placed at its transform (sphere or axis-aligned box); base of the shapes.
    public partial class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        internal override void OnAttached() => s_All.Add(this);
        internal override void OnDetached() => s_All.Remove(this);
        internal bool Live => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        internal virtual bool IsSphere(out Vector3 center, out float radius) { center = transform.position; radius = 0f; return false; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (IsSphere(out var c, out var r)) { var d = position - c; return d.magnitude <= r ? position : c + d.normalized * r; }
            return bounds.ClosestPoint(position);
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Physics.Cast(this, ray.origin, ray.direction, 0f, out var dist, out var n) || dist > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, distance = dist, normal = n, point = ray.GetPoint(dist) };
            return true;
        }
        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal Vector3 AbsScale => Abs(transform.lossyScale);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool IsSphere(out Vector3 c, out float r)
        {
            var s = AbsScale;
            c = transform.TransformPoint(center);
            r = radius * Math.Max(s.x, Math.Max(s.y, s.z));
            return true;
        }
        public override Bounds bounds { get { IsSphere(out var c, out var r); return new Bounds(c, Vector3.one * (2f * r)); } }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// The bounds are axis-aligned and take only the transform's scale, so a rotated box is
        /// tested as if it were not rotated, unlike Unity's BoxCollider, which follows the
        /// transform's rotation.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, AbsScale));
    }

    // Holds values; no simulation.
    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    // Queries over the active colliders the host placed.
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers { get; set; } = true;

        static bool Accept(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.Live || (layerMask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return true;
        }

        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float dist, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            normal = Vector3.zero; dist = 0f;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { var t = t1; t1 = t2; t2 = t; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmax < 0f) return false;
            // A ray that starts inside the box hits at distance 0, and the sphere test in Cast
            // does the same for an origin inside a sphere, unlike Unity, whose raycasts do not
            // report a collider that contains the ray's origin.
            if (tmin < 0f) { dist = 0f; normal = -d; return true; }
            dist = tmin;
            if (axis >= 0) { var n = Vector3.zero; n[axis] = sign; normal = n; }
            return true;
        }

        // Sweep of a sphere of the given radius (0 = a ray) against one collider.
        internal static bool Cast(Collider c, Vector3 origin, Vector3 direction, float radius, out float dist, out Vector3 normal)
        {
            var d = direction.normalized;
            if (c.IsSphere(out var center, out var r))
            {
                float combinedRadius = r + radius;
                var oc = origin - center;
                float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - combinedRadius * combinedRadius;
                dist = 0f; normal = Vector3.zero;
                if (cc > 0f && b > 0f) return false;
                float disc = b * b - cc;
                if (disc < 0f) return false;
                dist = Math.Max(0f, -b - (float)Math.Sqrt(disc));
                normal = (origin + d * dist - center).normalized;
                return true;
            }
            var bb = c.bounds;
            // A sphere sweep against a box is run as a ray against the bounds grown by the radius
            // on every side, so near edges and corners it hits earlier than Unity's exact sweep,
            // which rounds those corners.
            bb.Expand(radius * 2f);
            return RayBox(origin, d, bb.min, bb.max, out dist, out normal);
        }

        static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var d = direction.normalized;
            foreach (var c in Colliders())
            {
                if (!Accept(c, layerMask, q) || !Cast(c, origin, d, radius, out var dist, out var n) || dist > maxDistance) continue;
                hits.Add(new RaycastHit { m_Collider = c, distance = dist, normal = n, point = origin + d * dist - n * radius });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        static Collider[] Colliders() => Collider.s_All.ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
            => SphereCastNonAlloc(origin, radius, direction, results, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        /// <summary>
        /// CastAll sorts the hits nearest first, so results arrive in distance order here, while
        /// Unity gives no order for SphereCastNonAlloc results.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
    }

    // A camera; screen projection is a plain perspective (or orthographic) mapping onto the fixed screen.
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        public static Camera main
        {
            get
            {
                Camera any = null;
                foreach (var go in GameObject.s_All)
                {
                    if (!go.activeInHierarchy) continue;
                    var c = go.GetComponent<Camera>();
                    if (c == null || !c.enabled) continue;
                    if (go.CompareTag("MainCamera")) return c;
                    // With no enabled camera tagged MainCamera this stub falls back to the first
                    // other enabled camera it finds, unlike Unity, where Camera.main then returns
                    // null.
                    any ??= c;
                }
                return any;
            }
        }

        float Focal => pixelHeight * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (orthographic)
            {
                var pixelsPerUnit = pixelHeight * 0.5f / orthographicSize;
                return new Vector3(pixelWidth * 0.5f + local.x * pixelsPerUnit, pixelHeight * 0.5f + local.y * pixelsPerUnit, local.z);
            }
            var z = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(pixelWidth * 0.5f + local.x * Focal / z, pixelHeight * 0.5f + local.y * Focal / z, local.z);
        }
    }
}

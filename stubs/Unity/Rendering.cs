// Stand-in for the Unity engine (UnityEngine), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Physics: no simulation; raycasts, capsule overlaps and capsule casts test the live colliders.
    public static class Physics
    {
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        // The physics step's trigger messages: an enabled trigger and a collider on another rigidbody that begin to overlap
        // send OnTriggerEnter(Collider other) to the scripts of both objects, as Unity's physics does.
        internal static void Triggers()
        {
            List<Collider> colliders = Lifecycle.Live<Collider>(false).FindAll(c => c.enabled);
            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider trigger in colliders)
            {
                if (!trigger.isTrigger) continue;
                foreach (Collider other in colliders)
                {
                    Rigidbody body = other.attachedRigidbody;
                    // Unity sends trigger messages when either collider of the pair has a
                    // rigidbody, so a trigger on a rigidbody touching a static collider also gets
                    // them. Here the pair needs the non-trigger collider to carry a rigidbody
                    // other than the trigger's. Overlap is judged by world bounding boxes rather
                    // than by the shapes.
                    if (other.isTrigger || body == null || body == trigger.attachedRigidbody || !trigger.WorldBounds().Intersects(other.WorldBounds())) continue;
                    now.Add((trigger, other));
                    // A pair that already touched in the last step sends nothing. Unity sends
                    // OnTriggerStay every step for such a pair and OnTriggerExit when it
                    // separates. Here a pair that drops out of `now` sends no message at all.
                    if (touching.Contains((trigger, other))) continue;
                    Lifecycle.Send(trigger.gameObject, "OnTriggerEnter", other);
                    Lifecycle.Send(body.gameObject, "OnTriggerEnter", trigger);
                }
            }
            touching = now;
        }

        /// <summary>
        /// Pairs recorded here are only reported back by GetIgnoreCollision; the stub's trigger
        /// step never reads them. In Unity, an ignored pair stops generating contacts between the
        /// two colliders.
        /// </summary>
        static readonly HashSet<(Collider, Collider)> ignored = new();

        // Scene raycasts: every enabled collider on a layer in the mask (triggers unless Ignore), each through Collider.Raycast.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            foreach (RaycastHit hit in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (hitInfo.collider == null || hit.distance < hitInfo.distance) hitInfo = hit;
            return hitInfo.collider != null;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (RaycastHit hit in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (count < results.Length) results[count++] = hit;
            return count;
        }
        static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var ray = new Ray(origin, direction);
            var reach = new Bounds(origin, Vector3.zero);
            reach.Encapsulate(ray.GetPoint(Mathf.Min(maxDistance, 100000f)));
            foreach (Collider c in Lifecycle.Live<Collider>(false))
                if ((layerMask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore) &&
                    reach.Intersects(c.WorldBounds()) && c.Raycast(ray, out RaycastHit hit, maxDistance))
                    yield return hit;
        }
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (RaycastHit hit in Sweeps(point0, point1, radius, Vector3.zero, 0f, layerMask, queryTriggerInteraction))
                if (count < results.Length) results[count++] = hit.collider;
            return count;
        }
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (RaycastHit hit in Sweeps(point1, point2, radius, direction.normalized, Mathf.Min(maxDistance, 100000f), layerMask, queryTriggerInteraction))
                if (count < results.Length) results[count++] = hit;
            return count;
        }
        // Scene capsule queries: every enabled collider on a layer in the mask (triggers unless Ignore), each through Collider.Sweep.
        static IEnumerable<RaycastHit> Sweeps(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            foreach (Collider c in Lifecycle.Live<Collider>(false))
                if ((layerMask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore) &&
                    c.Sweep(a, b, radius, direction, maxDistance, out RaycastHit hit))
                    yield return hit;
        }
        /// <summary>
        /// Empty here. In Unity it pushes pending Transform changes into the physics scene. The
        /// stub's queries read the transforms directly on every call, so nothing waits to be
        /// pushed.
        /// </summary>
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 is null || collider2 is null) throw new ArgumentNullException(collider1 is null ? nameof(collider1) : nameof(collider2));
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        public Collider collider => m_Collider;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public LayerMask includeLayers { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // Tests the ray against this collider alone (not the physics scene), in the collider's local space.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            Matrix4x4 m = transform.localToWorldMatrix.inverse;
            if (!Intersect(m.MultiplyPoint3x4(ray.origin), m.MultiplyVector(ray.direction), out float distance, out Vector3 n) || distance > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, m_Distance = distance, m_Point = ray.GetPoint(distance),
                m_Normal = new Vector3(m.m00 * n.x + m.m10 * n.y + m.m20 * n.z, m.m01 * n.x + m.m11 * n.y + m.m21 * n.z, m.m02 * n.x + m.m12 * n.y + m.m22 * n.z).normalized };
            return true;
        }

        // The ray parameter where the ray enters the shape from outside, and the local normal there.
        internal virtual bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = default;
            return false;
        }

        // The shape's box in local space, for the physics step's trigger overlaps.
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.one);

        // The nearest point of the shape to a local point (the point itself inside); the box's here.
        internal virtual Vector3 Closest(Vector3 p) { Bounds b = LocalBounds(); return Vector3.Max(b.min, Vector3.Min(b.max, p)); }

        // The shape as convex pieces near a world box, each as its nearest world point to a world point.
        internal virtual IEnumerable<Func<Vector3, Vector3>> Pieces(Bounds near)
        {
            Matrix4x4 toWorld = transform.localToWorldMatrix, toLocal = toWorld.inverse;
            yield return p => toWorld.MultiplyPoint3x4(Closest(toLocal.MultiplyPoint3x4(p)));
        }

        // The capsule (segment a-b, radius) moved along the unit direction up to maxDistance: the first move at which it touches
        // this collider; a capsule that touches from the start hits at 0 with the normal against the move, as Unity reports it.
        internal bool Sweep(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            Vector3 move = direction * maxDistance;
            var reach = new Bounds(a, Vector3.zero);
            reach.Encapsulate(b); reach.Encapsulate(a + move); reach.Encapsulate(b + move);
            reach.extents += Vector3.one * radius;
            if (!reach.Intersects(WorldBounds())) return false;
            float first = float.PositiveInfinity;
            foreach (Func<Vector3, Vector3> closest in Pieces(reach))
            {
                // The gap from a convex piece to the moved segment is convex in the move and along the segment.
                float Gap(float s, out Vector3 at)
                {
                    Vector3 from = a + direction * s, to = b + direction * s;
                    Least(t => { Vector3 p = Vector3.Lerp(from, to, t); return (p - closest(p)).magnitude; }, 0f, 1f, out float along);
                    at = Vector3.Lerp(from, to, along);
                    return (at - closest(at)).magnitude;
                }
                float lo = 0f, hi = 0f;
                if (Gap(0f, out _) > radius && Least(s => Gap(s, out _), 0f, maxDistance, out hi) > radius) continue;
                while (hi - lo > 1e-4f) { float mid = (lo + hi) * 0.5f; if (Gap(mid, out _) <= radius) hi = mid; else lo = mid; }
                if (hi >= first) continue;
                Gap(hi, out Vector3 segment);
                Vector3 point = closest(segment);
                first = hi;
                hitInfo = hi == 0f ? new RaycastHit { m_Collider = this, m_Normal = -direction }
                    : new RaycastHit { m_Collider = this, m_Distance = hi, m_Point = point, m_Normal = (segment - point).normalized };
            }
            return hitInfo.collider != null;
        }

        // The least value of a convex function on [lo, hi], and where it is (ternary search).
        internal static float Least(Func<float, float> f, float lo, float hi, out float at)
        {
            while (hi - lo > 1e-4f)
            {
                float third = (hi - lo) * 0.382f;
                if (f(lo + third) <= f(hi - third)) hi -= third; else lo += third;
            }
            at = (lo + hi) * 0.5f;
            return f(at);
        }

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float length = Vector3.Dot(ab, ab);
            return length == 0f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / length);
        }

        internal Bounds WorldBounds()
        {
            Bounds local = LocalBounds(), world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
            return world;
        }

        internal static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
        internal static Vector3 Unit(int axis, float value) => new Vector3(axis == 0 ? value : 0f, axis == 1 ? value : 0f, axis == 2 ? value : 0f);

        internal static bool Sphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = default;
            Vector3 oc = origin - center;
            float a = Vector3.Dot(direction, direction), b = Vector3.Dot(oc, direction), c = Vector3.Dot(oc, oc) - radius * radius;
            if (c <= 0f || a == 0f || b * b - a * c < 0f) return false;
            distance = (-b - Mathf.Sqrt(b * b - a * c)) / a;
            if (distance < 0f) return false;
            normal = (origin + direction * distance - center).normalized;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);

        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = default;
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int entry = -1;
            for (int i = 0; i < 3; i++)
            {
                float o = Axis(origin, i), d = Axis(direction, i), lo = Axis(min, i), hi = Axis(max, i);
                if (d == 0f) { if (o < lo || o > hi) return false; continue; }
                float t0 = (lo - o) / d, t1 = (hi - o) / d;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > near) { near = t0; entry = i; }
                far = Mathf.Min(far, t1);
                if (near > far) return false;
            }
            if (entry < 0 || near < 0f) return false;
            distance = near; normal = Unit(entry, Axis(direction, entry) > 0f ? -1f : 1f);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f) + Unit(direction, Mathf.Max(0f, height - radius * 2f)));

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 axis = Unit(direction, 1f) * Mathf.Max(0f, height * 0.5f - radius), q = OnSegment(p, center - axis, center + axis);
            return (p - q).magnitude <= radius ? p : q + (p - q).normalized * radius;
        }

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 axis = Unit(direction, 1f);
            float half = Mathf.Max(0f, height * 0.5f - radius);
            Vector3 a = center - axis * half, b = center + axis * half, ao = origin - a;
            distance = float.PositiveInfinity; normal = default;
            // The side: the ray against the infinite cylinder, kept between the two cap centres.
            Vector3 dp = dir - axis * Vector3.Dot(dir, axis), op = ao - axis * Vector3.Dot(ao, axis);
            float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(op, dp), qc = Vector3.Dot(op, op) - radius * radius;
            if (qa > 0f && qc > 0f && qb * qb - qa * qc >= 0f)
            {
                float t = (-qb - Mathf.Sqrt(qb * qb - qa * qc)) / qa, along = Vector3.Dot(ao + dir * t, axis);
                if (t >= 0f && along >= 0f && along <= 2f * half) { distance = t; normal = (ao + dir * t - axis * along).normalized; }
            }
            if (Sphere(origin, dir, a, radius, out float ta, out Vector3 na) && ta < distance && Vector3.Dot(na, axis) <= 0f) { distance = ta; normal = na; }
            if (Sphere(origin, dir, b, radius, out float tb, out Vector3 nb) && tb < distance && Vector3.Dot(nb, axis) >= 0f) { distance = tb; normal = nb; }
            return !float.IsPositiveInfinity(distance);
        }
    }

    public class SphereCollider : Collider
    {
        /// <summary>
        /// Unlike Unity's SphereCollider, which has settable center and radius, this stub has
        /// neither. The shape is always a sphere of radius 0.5 at the local origin, and only the
        /// transform can move or scale it.
        /// </summary>
        internal override Vector3 Closest(Vector3 p) => p.magnitude <= 0.5f ? p : p.normalized * 0.5f;

        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
            => Sphere(origin, direction, Vector3.zero, 0.5f, out distance, out normal);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.m_Bounds : new Bounds();
        /// <summary>
        /// The flag is stored but ignored: raycasts and sweeps always use the individual triangles.
        /// Unity tests a convex MeshCollider against the mesh's convex hull, so a ray starting
        /// inside or between faces can hit there but not here.
        /// </summary>
        public bool convex { get; set; }

        // Each triangle near the box is a piece: its nearest point is in its plane when the projection falls inside, else on an edge.
        internal override IEnumerable<Func<Vector3, Vector3>> Pieces(Bounds near)
        {
            if (sharedMesh == null) yield break;
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] v = sharedMesh.m_Vertices;
            foreach (int[] indices in sharedMesh.m_Indices)
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    Vector3 a = m.MultiplyPoint3x4(v[indices[i]]), b = m.MultiplyPoint3x4(v[indices[i + 1]]), c = m.MultiplyPoint3x4(v[indices[i + 2]]);
                    var box = new Bounds(a, Vector3.zero);
                    box.Encapsulate(b); box.Encapsulate(c);
                    if (!box.Intersects(near)) continue;
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    yield return p =>
                    {
                        Vector3 q = p - n * (Vector3.Dot(p - a, n) / Vector3.Dot(n, n));
                        if (Vector3.Dot(Vector3.Cross(b - a, q - a), n) >= 0f && Vector3.Dot(Vector3.Cross(c - b, q - b), n) >= 0f && Vector3.Dot(Vector3.Cross(a - c, q - c), n) >= 0f) return q;
                        Vector3 ab = OnSegment(p, a, b), bc = OnSegment(p, b, c), ca = OnSegment(p, c, a);
                        Vector3 edge = (p - ab).sqrMagnitude < (p - bc).sqrMagnitude ? ab : bc;
                        return (p - edge).sqrMagnitude < (p - ca).sqrMagnitude ? edge : ca;
                    };
                }
        }

        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity; normal = default;
            if (sharedMesh == null) return false;
            Vector3[] v = sharedMesh.m_Vertices;
            foreach (int[] indices in sharedMesh.m_Indices)
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    Vector3 p0 = v[indices[i]], e1 = v[indices[i + 1]] - p0, e2 = v[indices[i + 2]] - p0, n = Vector3.Cross(e1, e2);
                    if (Vector3.Dot(n, direction) >= 0f) continue;
                    Vector3 p = Vector3.Cross(direction, e2), s = origin - p0, q = Vector3.Cross(s, e1);
                    float inv = 1f / Vector3.Dot(e1, p), u = Vector3.Dot(s, p) * inv, w = Vector3.Dot(direction, q) * inv, t = Vector3.Dot(e2, q) * inv;
                    if (u < 0f || w < 0f || u + w > 1f || t < 0f || t >= distance) continue;
                    distance = t; normal = n.normalized;
                }
            return !float.IsPositiveInfinity(distance);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
    }

    public enum RenderingPath { Forward = 1 }
    public enum CameraClearFlags { Skybox = 1 }
    public enum DepthTextureMode { None = 0 }
    public enum StereoTargetEyeMask { None = 0, Both = 3 }

    public sealed class Camera : Behaviour
    {
        // Without a display the stand-in player keeps Unity's default window size.
        const int DisplayWidth = 1024, DisplayHeight = 768;
        static readonly List<Camera> all = new();
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        Matrix4x4? customProjection;

        public Camera() { all.Add(this); }

        public static Camera main
        {
            get
            {
                all.RemoveAll(c => c == null);
                foreach (Camera c in all) if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.Forward;
        public RenderingPath actualRenderingPath => renderingPath;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public bool layerCullSpherical { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public RenderTexture targetTexture { get; set; }
        int TargetWidth => targetTexture != null ? targetTexture.m_Width : DisplayWidth;
        int TargetHeight => targetTexture != null ? targetTexture.m_Height : DisplayHeight;
        public int pixelWidth => (int)(rect.width * TargetWidth);
        public int pixelHeight => (int)(rect.height * TargetHeight);
        public Matrix4x4 projectionMatrix
        {
            get => customProjection ?? Matrix4x4.Perspective(fieldOfView, pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f, nearClipPlane, farClipPlane);
            set => customProjection = value;
        }
        // Camera space looks down -z; the camera's scale plays no part.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        public void ResetWorldToCameraMatrix() { }
        public void ResetCullingMatrix() { }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position), ndc = projectionMatrix.MultiplyPoint(view);
            return new Vector3((ndc.x + 1f) * 0.5f, (ndc.y + 1f) * 0.5f, -view.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3((rect.x + v.x * rect.width) * TargetWidth, (rect.y + v.y * rect.height) * TargetHeight, v.z);
        }
        internal Ray ScreenPointToRay(Vector2 screen)
        {
            float x = (screen.x / TargetWidth - rect.x) / rect.width * 2f - 1f, y = (screen.y / TargetHeight - rect.y) / rect.height * 2f - 1f;
            Matrix4x4 toView = projectionMatrix.inverse, toWorld = worldToCameraMatrix.inverse;
            Vector3 near = toWorld.MultiplyPoint3x4(toView.MultiplyPoint(new Vector3(x, y, -1f)));
            Vector3 far = toWorld.MultiplyPoint3x4(toView.MultiplyPoint(new Vector3(x, y, 1f)));
            return new Ray(near, far - near);
        }

        // The frame's rendering: every enabled camera of an active object draws once.
        internal static void RenderEnabled()
        {
            all.RemoveAll(c => c == null);
            foreach (Camera c in all.ToArray()) if (c != null && c.isActiveAndEnabled) c.Render();
        }

        // No scene is drawn; the render callbacks run as around a real render, and the profiler counts the time.
        public void Render()
        {
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            onPreCull?.Invoke(this);
            onPostRender?.Invoke(this);
            Unity.Profiling.FrameStats.Current[Unity.Profiling.FrameStats.CameraRender] += System.Diagnostics.Stopwatch.GetElapsedTime(start).Ticks * 100;
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        internal Vector3[] m_Vertices = Array.Empty<Vector3>();
        internal Vector3[] m_Normals = Array.Empty<Vector3>();
        internal Vector2[] m_Uv = Array.Empty<Vector2>();
        internal Color[] m_Colors = Array.Empty<Color>();
        internal readonly List<int[]> m_Indices = new();
        internal Bounds m_Bounds;

        public bool isReadable { get; private set; } = true;
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount => m_Indices.Count;
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])value.Clone(); }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] s in m_Indices) all.AddRange(s); return all.ToArray(); }
            set
            {
                m_Indices.Clear(); m_Indices.Add((int[])value.Clone());
                RecalculateBounds();
            }
        }
        public uint GetIndexCount(int submesh) => (uint)Submesh(submesh).Length;
        public MeshTopology GetTopology(int submesh) { Submesh(submesh); return MeshTopology.Triangles; }
        int[] Submesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_Indices.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            return m_Indices[submesh];
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }

        public void RecalculateNormals()
        {
            var normals = new Vector3[m_Vertices.Length];
            foreach (int[] s in m_Indices)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(m_Vertices[s[i + 1]] - m_Vertices[s[i]], m_Vertices[s[i + 2]] - m_Vertices[s[i]]);
                    normals[s[i]] += n; normals[s[i + 1]] += n; normals[s[i + 2]] += n;
                }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            m_Normals = normals;
        }

        /// <summary>
        /// Only the flag changes here; the arrays stay in place, and vertices, uv and colors still
        /// return them. Unity frees the CPU copy, so scripts can no longer read the data of a
        /// non-readable mesh.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var vertices = new List<Vector3>();
            var indices = new List<int[]>();
            var merged = new List<int>();
            foreach (CombineInstance c in combine)
            {
                Mesh mesh = c.mesh;
                if (mesh == null) throw new ArgumentException("Combine instance has a null mesh");
                int offset = vertices.Count;
                foreach (Vector3 v in mesh.m_Vertices) vertices.Add(useMatrices ? c.transform.MultiplyPoint3x4(v) : v);
                int[] source = mesh.Submesh(c.subMeshIndex), shifted = new int[source.Length];
                for (int i = 0; i < source.Length; i++) shifted[i] = source[i] + offset;
                if (mergeSubMeshes) merged.AddRange(shifted); else indices.Add(shifted);
            }
            m_Vertices = vertices.ToArray();
            // The sources' normals, UVs and colours are dropped here, and hasLightmapData is
            // ignored. Unity carries these attributes into the combined mesh. After this call a
            // caller gets empty normals until it calls RecalculateNormals.
            m_Normals = Array.Empty<Vector3>(); m_Uv = Array.Empty<Vector2>(); m_Colors = Array.Empty<Color>();
            m_Indices.Clear();
            if (mergeSubMeshes) m_Indices.Add(merged.ToArray()); else m_Indices.AddRange(indices);
            RecalculateBounds();
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum MotionVectorGenerationMode { Object = 1 }

    public class Renderer : Component
    {
        // Property blocks are not serialized, so a copy made by Instantiate starts without them.
        static readonly ConditionalWeakTable<Renderer, Dictionary<int, MaterialPropertyBlock>> propertyBlocks = new();
        internal Material[] m_Materials = Array.Empty<Material>();
        Dictionary<int, MaterialPropertyBlock> blocks => propertyBlocks.GetValue(this, _ => new Dictionary<int, MaterialPropertyBlock>());

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Fixed values here: no renderer is ever reported as statically batched or lightmapped. In
        /// Unity these follow the scene's baking and batching, so code that branches on them only
        /// ever takes the unbatched, unlightmapped path in this stub.
        /// </summary>
        public bool isPartOfStaticBatch => false;
        public int lightmapIndex => -1;
        public int realtimeLightmapIndex => -1;
        public Transform probeAnchor { get; set; }
        public GameObject lightProbeProxyVolumeOverride { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public int rendererPriority { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials => (Material[])m_Materials.Clone();
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }

        internal virtual Mesh DrawnMesh => null;
        public Bounds localBounds => DrawnMesh != null ? DrawnMesh.m_Bounds : default;
        public Bounds bounds
        {
            get
            {
                Matrix4x4 m = localToWorldMatrix;
                if (DrawnMesh == null) return new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
                Bounds local = DrawnMesh.m_Bounds;
                var world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
                return world;
            }
        }

        // Index -1 is the block for the whole renderer; 0.. the blocks per material.
        public bool HasPropertyBlock() => blocks.Count > 0;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out var stored)) properties.CopyFrom(stored);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock(); copy.CopyFrom(properties); blocks[materialIndex] = copy;
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        internal override Mesh DrawnMesh { get { var f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }
    }

    public class SkinnedMeshRenderer : Renderer { }
    public sealed class SpriteRenderer : Renderer { }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new();

        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public Texture mainTexture { get; set; }
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// This is true only after SetColor was called with that name on this material. Unity
        /// answers from the properties the shader declares, so there a fresh material already has
        /// every property of its shader.
        /// </summary>
        public bool HasProperty(int nameID) => colors.ContainsKey(nameID);
        public void SetColor(string name, Color value) => colors[Shader.PropertyToID(name)] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : default;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> colors = new();

        public bool isEmpty => colors.Count == 0;
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : default;
        public bool HasColor(int nameID) => colors.ContainsKey(nameID);
        internal void Clear() => colors.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var pair in other.colors) colors[pair.Key] = pair.Value; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<int, Vector4> vectors = new();
        static readonly Dictionary<int, float> floats = new();

        // The game's own shaders come with its assets (the start makes them).
        public Shader() { }
        /// <summary>
        /// Always false here, whereas Unity reports true for a shader the graphics device can run.
        /// </summary>
        public bool isSupported => false;
        // The stand-in player ships no shaders.
        public static Shader Find(string name) => null;
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }
        public static void SetGlobalVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => vectors.TryGetValue(nameID, out Vector4 v) ? v : default;
        public static void SetGlobalColor(int nameID, Color value) => vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a);
        public static void SetGlobalFloat(int nameID, float value) => floats[nameID] = value;
        public static float GetGlobalFloat(int nameID) => floats.TryGetValue(nameID, out float f) ? f : 0f;
    }

    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum RenderTextureFormat { RGB565 = 4, RGB111110Float = 22 }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class RenderTexture : Texture
    {
        internal readonly int m_Width, m_Height;
        bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { m_Width = width; m_Height = height; this.format = format; }
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        /// <summary>
        /// No GPU resource exists; Create only sets a flag and always reports success. Unity
        /// allocates the texture and returns false when that fails.
        /// </summary>
        public bool Create() => created = true;
        public bool IsCreated() => created;
        public void Release() => created = false;
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat; camera = null; matProps = null; layer = 0; renderingLayerMask = 1; rendererPriority = 0;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero); receiveShadows = true; shadowCastingMode = ShadowCastingMode.On;
            lightProbeUsage = LightProbeUsage.BlendProbes; reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        }
        public Material material { get; set; }
        public Camera camera { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public int layer { get; set; }
        public uint renderingLayerMask { get; set; }
        public int rendererPriority { get; set; }
        public Bounds worldBounds { get; set; }
        public bool receiveShadows { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
    }

    public sealed class LightProbeProxyVolume : Behaviour { }

    // Draw submissions: nothing is drawn without a display; the profiler counts each draw submitted in the frame.
    public static class Graphics
    {
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld) { Unity.Profiling.FrameStats.Current[Unity.Profiling.FrameStats.DrawCalls]++; }
        public static void RenderMeshInstanced(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4[] instanceData, int instanceCount) { Unity.Profiling.FrameStats.Current[Unity.Profiling.FrameStats.DrawCalls]++; }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties,
            ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera, LightProbeUsage lightProbeUsage, LightProbeProxyVolume lightProbeProxyVolume)
        {
            Unity.Profiling.FrameStats.Current[Unity.Profiling.FrameStats.DrawCalls]++;
        }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        internal LOD[] m_Lods = Array.Empty<LOD>();
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])m_Lods.Clone();
    }

    public sealed class ParticleSystem : Component
    {
        internal Transform m_CustomSimulationSpace;
        internal MeshRenderer m_ShapeMeshRenderer;
        internal SkinnedMeshRenderer m_ShapeSkinnedMeshRenderer;
        internal SpriteRenderer m_ShapeSpriteRenderer;
        internal bool m_Collision, m_Trigger, m_SubEmitters;
        internal readonly List<Transform> m_Planes = new();
        internal readonly List<Component> m_TriggerColliders = new();
        internal readonly List<ParticleSystem> m_SubEmitterSystems = new();
        internal Light m_Light;
        internal readonly List<ParticleSystemForceField> m_Influences = new();

        public MainModule main => new(this);
        public ShapeModule shape => new(this);
        public CollisionModule collision => new(this);
        public TriggerModule trigger => new(this);
        public SubEmittersModule subEmitters => new(this);
        public LightsModule lights => new(this);
        public ExternalForcesModule externalForces => new(this);

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem s) { system = s; }
            public Transform customSimulationSpace => system.m_CustomSimulationSpace;
        }
        public struct ShapeModule
        {
            readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem s) { system = s; }
            public MeshRenderer meshRenderer => system.m_ShapeMeshRenderer;
            public SkinnedMeshRenderer skinnedMeshRenderer => system.m_ShapeSkinnedMeshRenderer;
            public SpriteRenderer spriteRenderer => system.m_ShapeSpriteRenderer;
        }
        public struct CollisionModule
        {
            readonly ParticleSystem system;
            internal CollisionModule(ParticleSystem s) { system = s; }
            public bool enabled => system.m_Collision;
            public int planeCount => system.m_Planes.Count;
            public Transform GetPlane(int index) => system.m_Planes[index];
        }
        public struct TriggerModule
        {
            readonly ParticleSystem system;
            internal TriggerModule(ParticleSystem s) { system = s; }
            public bool enabled => system.m_Trigger;
            public int colliderCount => system.m_TriggerColliders.Count;
            public Component GetCollider(int index) => system.m_TriggerColliders[index];
        }
        public struct SubEmittersModule
        {
            readonly ParticleSystem system;
            internal SubEmittersModule(ParticleSystem s) { system = s; }
            public bool enabled => system.m_SubEmitters;
            public int subEmittersCount => system.m_SubEmitterSystems.Count;
            public ParticleSystem GetSubEmitterSystem(int index) => system.m_SubEmitterSystems[index];
        }
        public struct LightsModule
        {
            readonly ParticleSystem system;
            internal LightsModule(ParticleSystem s) { system = s; }
            public Light light => system.m_Light;
        }
        public struct ExternalForcesModule
        {
            readonly ParticleSystem system;
            internal ExternalForcesModule(ParticleSystem s) { system = s; }
            public int influenceCount => system.m_Influences.Count;
            public ParticleSystemForceField GetInfluence(int index) => system.m_Influences[index];
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class ParticleSystemForceField : Behaviour { }
    public class Animator : Behaviour { }
    public sealed class Animation : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        public bool mute { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The rectangle's size: sizeDelta plus the anchored share of the parent rectangle.
        internal Vector2 Size()
        {
            Vector2 size = sizeDelta;
            if (parent is RectTransform p)
            {
                Vector2 outer = p.Size();
                size += new Vector2(outer.x * (anchorMax.x - anchorMin.x), outer.y * (anchorMax.y - anchorMin.y));
            }
            return size;
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Vector2 size = Size();
            float x0 = -pivot.x * size.x, y0 = -pivot.y * size.y, x1 = x0 + size.x, y1 = y0 + size.y;
            fourCornersArray[0] = TransformPoint(new Vector3(x0, y0, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(x0, y1, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(x1, y1, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(x1, y0, 0f));
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Ray ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            if (!new Plane(rect.rotation * new Vector3(0f, 0f, -1f), rect.position).Raycast(ray, out float distance)) return false;
            worldPoint = ray.GetPoint(distance);
            return true;
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static AmbientMode ambientMode { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided = 5 }
    public enum AmbientMode { Skybox = 0, Trilight = 1 }
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine.UI
{
    // Patch targets for the plug-in's timing hooks ("Type|Method" selectors); the stand-in has no UI to update.
    public class CanvasUpdateRegistry
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        void PerformUpdate() { }
    }

    public class LayoutRebuilder
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Rebuild() { }
    }

    public class Graphic : MonoBehaviour
    {
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Rebuild() { }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }
    public enum TextOverflowModes { Overflow = 0 }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; }
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }

        // No font is loaded, so text has no extent.
        public UnityEngine.Vector2 GetPreferredValues(string text) => default;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void GenerateTextMesh() { }
    }
}

// Sostituto del motore Unity: forme, renderer, collider, corpi rigidi e una fisica semplice
// (caduta per gravità fino al primo collider sotto, interrogazioni con scatole e raggi).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class MeshFilter : Component { internal Bounds shape = new Bounds(Vector3.zero, Vector3.one); }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var tm = GetComponent<TextMesh>();
                var local = mf ? mf.shape : new Bounds(Vector3.zero, tm ? new Vector3(tm.characterSize * tm.fontSize * 0.1f * Mathf.Max(1, tm.text.Length), tm.characterSize * tm.fontSize * 0.1f, 0) : Vector3.zero);
                return transform.WorldBox(local);
            }
        }
    }
    public class MeshRenderer : Renderer { }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text = ""; public Font font; public int fontSize; public float characterSize = 1f;
        public TextAnchor anchor; public Color color = Color.white;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public float contactOffset = Physics.defaultContactOffset;
        internal virtual Bounds Local => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds => transform.WorldBox(Local);
        public Rigidbody attachedRigidbody
        {
            get { for (var t = transform; t; t = t.parent) { var rb = t.GetComponent<Rigidbody>(); if (rb) return rb; } return null; }
        }
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
    }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds Local => new Bounds(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        internal override Bounds Local => new Bounds(center, Vector3.one * radius * 2);
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f;
        internal override Bounds Local => new Bounds(center, new Vector3(radius * 2, Mathf.Max(height, radius * 2), radius * 2));
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public float mass = 1f, maxDepenetrationVelocity = 10f;
        public Vector3 linearVelocity, angularVelocity;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public struct RaycastHit { public Collider collider; public float distance; public Vector3 point; }
    public class Collision { public Vector3 relativeVelocity; }

    public static class Physics
    {
        public static float defaultContactOffset = 0.01f;
        public static int defaultSolverIterations = 6;
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        const float REST = 0.0015f;   // compenetrazione tollerata: il collider sotto regge ancora

        static List<Collider> Live()
        {
            var r = new List<Collider>();
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)) if (c.Live) r.Add(c);
            return r;
        }

        /// <summary>Collider attivi la cui scatola nel mondo tocca quella richiesta.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation)
        {
            var q = Bounds.Around(new Bounds(Vector3.zero, halfExtents * 2), p => center + orientation * p);
            int n = 0;
            foreach (var c in Live()) if (n < results.Length && c.bounds.Intersects(q)) results[n++] = c;
            return n;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, q);

        /// <summary>Colpi del raggio sulle scatole dei collider, calcolati nello spazio locale di ciascuno.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            direction = direction.normalized;
            int n = 0;
            foreach (var c in Live())
            {
                if (n >= results.Length) break;
                var t = c.transform; var box = c.Local;
                Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformPoint(origin + direction) - o;
                float t0 = 0, t1 = float.MaxValue;
                bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                    float lo = a == 0 ? box.min.x : a == 1 ? box.min.y : box.min.z, hi = a == 0 ? box.max.x : a == 1 ? box.max.y : box.max.z;
                    if (Mathf.Abs(da) < 1e-12f) { miss = oa < lo || oa > hi; continue; }
                    float u = (lo - oa) / da, v = (hi - oa) / da;
                    if (u > v) (u, v) = (v, u);
                    t0 = Mathf.Max(t0, u); t1 = Mathf.Min(t1, v);
                    miss = t0 > t1;
                }
                // il parametro locale vale in metri nel mondo, perché d è l'immagine di un metro
                if (miss || t0 > maxDistance) continue;
                results[n++] = new RaycastHit { collider = c, distance = t0, point = origin + direction * t0 };
            }
            return n;
        }

        /// <summary>Un passo: i corpi non cinematici cadono finché il fondo tocca il primo collider sotto.</summary>
        internal static void Step(float dt)
        {
            var all = Live();
            foreach (var rb in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (rb.isKinematic) continue;
                var own = all.FindAll(c => c.attachedRigidbody == rb);
                if (own.Count == 0) continue;
                var box = own[0].bounds;
                foreach (var c in own) box.Encapsulate(c.bounds);
                float support = float.NegativeInfinity;
                foreach (var c in all)
                {
                    if (own.Contains(c)) continue;
                    var b = c.bounds;
                    if (b.max.x <= box.min.x || b.min.x >= box.max.x || b.max.z <= box.min.z || b.min.z >= box.max.z) continue;
                    if (b.max.y <= box.min.y + REST) support = Mathf.Max(support, b.max.y);
                }
                if (box.min.y - support <= REST && rb.linearVelocity.y >= 0) { rb.linearVelocity = Vector3.zero; continue; }   // fermo sopra
                var v = rb.linearVelocity + gravity * dt;
                var move = v * dt;
                if (box.min.y + move.y > support) { rb.position += move; rb.linearVelocity = v; continue; }
                move.y = support - box.min.y;
                rb.position += move;
                rb.linearVelocity = Vector3.zero;
                var hit = new Collision { relativeVelocity = -v };
                foreach (var mb in rb.GetComponents<MonoBehaviour>()) if (mb.isActiveAndEnabled) World.Call(mb, "OnCollisionEnter", hit);
            }
        }
    }
}

// Stand-in for Unity's physics queries (not Unity's code): rays and line casts against the box and
// capsule colliders of active objects, with layer masks and trigger handling. A capsule is tested as the
// box that holds it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private static readonly string[] Names =
            { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room", "InteractableObject", "Foliage", "Colliders" };

        public static int NameToLayer(string name) => System.Array.IndexOf(Names, name);
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        internal virtual Vector3 Center => Vector3.zero;
        internal virtual Vector3 Size => Vector3.zero;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 Center => center;
        internal override Vector3 Size => size;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        internal override Vector3 Center => center;
        internal override Vector3 Size => new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f);
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// Here this is always the collider's transform, and it throws when collider is null. Unity
        /// gives the attached Rigidbody's transform when there is one, and null when no collider
        /// was hit.
        /// </summary>
        public Transform transform => collider.transform;
    }

    public static class Physics
    {
        /// <summary>
        /// Fixed and read-only here. Unity's Physics.gravity is a settable project value whose
        /// default is this same vector.
        /// </summary>
        public static Vector3 gravity => new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool any = false;
            foreach (Collider c in Colliders())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                if (Hit(c, origin, dir, out float d, out Vector3 n) && d <= maxDistance && (!any || d < hitInfo.distance))
                {
                    any = true;
                    hitInfo = new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c };
                }
            }
            return any;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction q) =>
            Raycast(start, end - start, out hitInfo, Vector3.Distance(start, end), layerMask, q);

        private static IEnumerable<Collider> Colliders() =>
            EngineLoop.Live().SelectMany(g => g.components).OfType<Collider>().Where(c => !c.destroyed);

        // The ray is taken into the collider's own space and tested against its box, slab by slab.
        private static bool Hit(Collider c, Vector3 origin, Vector3 dir, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            Transform t = c.transform;
            Vector3 o = t.InverseTransformPoint(origin) - c.Center;
            Vector3 d = t.InverseTransformPoint(origin + dir) - c.Center - o;
            Vector3 h = c.Size * 0.5f;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { h.x, h.y, h.z };
            float near = float.MinValue, far = float.MaxValue;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(ds[i]) < 1e-9f)
                {
                    if (os[i] < -hs[i] || os[i] > hs[i]) return false;
                    continue;
                }
                float a = (-hs[i] - os[i]) / ds[i], b = (hs[i] - os[i]) / ds[i];
                float s = -1f;
                if (a > b) { (a, b) = (b, a); s = 1f; }
                if (a > near) { near = a; axis = i; sign = s; }
                if (b < far) far = b;
            }
            // As in Unity, a ray that starts inside a collider does not hit it.
            if (near > far || near < 0f || axis < 0) return false;
            Vector3 p = o + d * near + c.Center;
            dist = Vector3.Distance(origin, t.TransformPoint(p));
            var ln = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            normal = (t.TransformPoint(p + ln) - t.TransformPoint(p)).normalized;
            return true;
        }
    }
}

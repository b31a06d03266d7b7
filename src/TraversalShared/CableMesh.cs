/*
 * Draws a cable as a tube mesh whose topology is fixed at creation. Create sets the radius and the
 * ring and side counts, then Init allocates the vertex, normal and centerline arrays once and
 * builds the triangle list. Set samples a sagging centerline and Rebuild writes a ring of vertices
 * around each sample, so later updates only rewrite vertices and normals. Show toggles the
 * renderer, and OnDestroy releases the mesh this component created.
 */
using UnityEngine;

namespace TraversalShared
{
    // A sagging tube between two points, rebuilt only when an endpoint or the sag changes; vertices are stored in
    // this object's local space.
    internal class CableMesh : MonoBehaviour
    {
        private Mesh _mesh;
        private Vector3[] _verts;
        private Vector3[] _normals;
        private int _sides, _segs;
        /// <summary>
        /// _sag starts at -1, so the first Set with a non-negative sag always rebuilds, even when
        /// both endpoints are zero.
        /// </summary>
        private float _radius, _sag = -1f;
        private Vector3 _a, _b;
        private Vector3[] _pts;

        internal static CableMesh Create(string name, Material mat, float radius, int segs = 20, int sides = 6,
            Transform parent = null)
        {
            GameObject o = new GameObject(name);
            if (parent != null) o.transform.SetParent(parent, false);
            CableMesh c = o.AddComponent<CableMesh>();
            c._radius = radius;
            // A tube needs at least 3 sides, and at least 1 segment.
            c._sides = Mathf.Max(3, sides);
            c._segs = Mathf.Max(1, segs);
            c.Init(mat);
            return c;
        }

        private void Init(Material mat)
        {
            _mesh = new Mesh { name = name + ".Mesh" };
            _mesh.MarkDynamic();
            // There is one ring per sample point. With 20 segments and 6 sides that gives 21
            // rings, 126 vertices and 720 triangle indices.
            int rings = _segs + 1;
            _verts = new Vector3[rings * _sides];
            _normals = new Vector3[rings * _sides];
            _pts = new Vector3[rings];
            int[] tris = new int[_segs * _sides * 6];
            int t = 0;
            for (int i = 0; i < _segs; i++)
                for (int j = 0; j < _sides; j++)
                {
                    // p and q are neighbours on ring i, and n and m are the same two sides on ring
                    // i+1. The modulo joins the last side back to the first to close the tube.
                    int p = i * _sides + j, q = i * _sides + (j + 1) % _sides, n = p + _sides, m = q + _sides;
                    tris[t++] = p; tris[t++] = n; tris[t++] = q;
                    tris[t++] = q; tris[t++] = n; tris[t++] = m;
                }

            _mesh.vertices = _verts;
            _mesh.normals = _normals;
            _mesh.triangles = tris;
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer r = gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            r.receiveShadows = true;
        }

        internal void Set(Vector3 a, Vector3 b, float sag)
        {
            if (_mesh == null) return;
            // Skips the rebuild when neither endpoint moved and the sag is unchanged within
            // tolerance.
            if ((a - _a).sqrMagnitude < 1e-8f && (b - _b).sqrMagnitude < 1e-8f && Mathf.Abs(sag - _sag) < 1e-4f) return;
            _a = a;
            _b = b;
            _sag = sag;
            for (int i = 0; i <= _segs; i++)
            {
                float v = i / (float)_segs;
                // The drop 4·sag·v·(1−v) is zero at both ends and equals sag at the midpoint. For
                // example, sag 0.5 at v = 0.25 drops 0.375.
                _pts[i] = Vector3.Lerp(a, b, v) + Vector3.down * (4f * sag * v * (1f - v));
            }

            Rebuild();
        }

        private void Rebuild()
        {
            Transform p = transform;
            for (int i = 0; i <= _segs; i++)
            {
                // Each ring uses the direction to the next sample, except the last ring, which
                // reuses the direction from the previous one.
                Vector3 tan = i < _segs ? _pts[i + 1] - _pts[i] : _pts[i] - _pts[i - 1];
                if (tan.sqrMagnitude < 1e-10f) tan = Vector3.forward;
                tan.Normalize();
                // The reference axis switches to right when the tangent is nearly vertical, so the
                // cross product does not collapse.
                Vector3 up = Mathf.Abs(Vector3.Dot(tan, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up;
                Vector3 nrm = Vector3.Cross(tan, up).normalized;
                Vector3 binrm = Vector3.Cross(nrm, tan);
                // Centerline points are treated as world positions and converted into this
                // object's local space.
                Vector3 c = p.InverseTransformPoint(_pts[i]);
                for (int j = 0; j < _sides; j++)
                {
                    float k = j * Mathf.PI * 2f / _sides;
                    Vector3 w = nrm * Mathf.Cos(k) + binrm * Mathf.Sin(k);
                    Vector3 d = p.InverseTransformDirection(w);
                    _verts[i * _sides + j] = c + d * _radius;
                    _normals[i * _sides + j] = d;
                }
            }

            _mesh.vertices = _verts;
            _mesh.normals = _normals;
            // The bounds must follow the moved vertices or the mesh may be culled.
            _mesh.RecalculateBounds();
        }

        internal void Show(bool on)
        {
            MeshRenderer r = GetComponent<MeshRenderer>();
            if (r != null && r.enabled != on) r.enabled = on;
        }

        private void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
        }
    }
}

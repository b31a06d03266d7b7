/*
 * Draws short-lived particle effects. Init creates one hidden, persistent host object and a shared
 * quad mesh. Puff and Sparks draw particles from Take, which reuses pooled objects and caps the
 * live count at 160, then set each particle's motion, life, size and tint. Every LateUpdate ages
 * and moves each live particle, turns it toward the camera, writes its colour through one shared
 * property block, and returns expired particles to the pool.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TraversalShared
{
    // Pooled camera-facing quads for dust puffs and sparks.
    internal class Fx : MonoBehaviour
    {
        private class Particle
        {
            public Transform T;
            public MeshRenderer R;
            public Vector3 Pos, Vel;
            /// <summary>
            /// Puffs grow from Size0 to Size1. Sparks use Size0 as their width and Len as their
            /// base length. Spin is in degrees per second.
            /// </summary>
            public float Age, Life, Size0, Size1, Len;
            public Color Tint;
            public bool Spark;
            public float Spin;
        }

        private static Fx _inst;
        private static Material _puff, _spark;
        private static Mesh _quad;
        private static MaterialPropertyBlock _mpb;
        private static readonly List<Particle> Live = new List<Particle>();
        private static readonly Stack<Particle> Pool = new Stack<Particle>();
        /// <summary>
        /// Caches the property ID so it is not looked up every frame.
        /// </summary>
        private static readonly int UnlitColor = Shader.PropertyToID("_UnlitColor");

        private const int MaxLive = 160;

        /// <summary>
        /// The materials are replaced on every call, but the host, property block and quad are
        /// created only once.
        /// </summary>
        internal static void Init(Material puff, Material spark)
        {
            _puff = puff;
            _spark = spark;
            if (_inst != null) return;
            GameObject o = new GameObject("TraversalFx");
            DontDestroyOnLoad(o);
            o.hideFlags = HideFlags.HideAndDontSave;
            _inst = o.AddComponent<Fx>();
            _mpb = new MaterialPropertyBlock();
            _quad = MakeQuad();
        }

        internal static void Puff(Vector3 pos, Vector3 dir, float scale = 1f, int count = 7)
        {
            if (_puff == null) return;
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            for (int i = 0; i < count; i++)
            {
                // Take returns null at the cap, and the rest of the burst is skipped.
                Particle p = Take(false);
                if (p == null) return;
                // f spreads the start points along dir. With count 7, f runs 0, 1/6 … 1, giving
                // offsets from 0.02 to 0.08 times scale.
                float f = i / (float)Mathf.Max(1, count - 1);
                p.Pos = pos + dir * (0.02f + 0.06f * f) * scale;
                p.Vel = (dir * Random.Range(1.2f, 2.6f) + Random.insideUnitSphere * 0.7f) * scale;
                p.Life = Random.Range(0.45f, 0.8f);
                p.Size0 = Random.Range(0.05f, 0.09f) * scale;
                p.Size1 = Random.Range(0.22f, 0.36f) * scale;
                p.Tint = new Color(0.85f, 0.87f, 0.9f, Random.Range(0.4f, 0.6f));
                p.Spin = Random.Range(-90f, 90f);
            }
        }

        internal static void Sparks(Vector3 pos, Vector3 normal, int count = 12, float speed = 4f)
        {
            if (_spark == null) return;
            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            for (int i = 0; i < count; i++)
            {
                Particle p = Take(true);
                if (p == null) return;
                p.Pos = pos + normal * 0.02f;
                Vector3 v = (normal + Random.insideUnitSphere * 0.9f).normalized;
                p.Vel = v * Random.Range(0.5f, 1.2f) * speed;
                p.Life = Random.Range(0.18f, 0.42f);
                p.Size0 = p.Size1 = Random.Range(0.006f, 0.012f);
                p.Len = Random.Range(0.03f, 0.06f);
                // Multiplying by 3 pushes the colour above 1, for example red becomes 3.
                p.Tint = new Color(1f, Random.Range(0.5f, 0.7f), 0.25f, 1f) * 3f;
            }
        }

        /// <summary>
        /// Reuses a pooled particle only while its GameObject still exists; otherwise it makes a
        /// fresh one under the host.
        /// </summary>
        private static Particle Take(bool spark)
        {
            if (_inst == null || Live.Count >= MaxLive) return null;
            Particle p = Pool.Count > 0 ? Pool.Pop() : null;
            if (p == null || p.T == null)
            {
                GameObject o = new GameObject("fx");
                o.transform.SetParent(_inst.transform, false);
                o.AddComponent<MeshFilter>().sharedMesh = _quad;
                MeshRenderer r = o.AddComponent<MeshRenderer>();
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                p = new Particle { T = o.transform, R = r };
            }

            // Material and kind are reset on every take because a pooled object may last have been
            // the other kind.
            p.R.sharedMaterial = spark ? _spark : _puff;
            p.Spark = spark;
            p.Age = 0f;
            p.T.gameObject.SetActive(true);
            Live.Add(p);
            return p;
        }

        private void LateUpdate()
        {
            if (Live.Count == 0) return;
            Transform cam = Cam();
            float dt = Time.deltaTime;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Particle p = Live[i];
                p.Age += dt;
                // With no camera found, every live particle is retired that frame.
                if (p.T == null || p.Age >= p.Life || cam == null)
                {
                    if (p.T != null) p.T.gameObject.SetActive(false);
                    Live.RemoveAt(i);
                    Pool.Push(p);
                    continue;
                }

                float t = p.Age / p.Life;
                // Sparks fall at 0.6 gravity. Puffs are damped by 1−3.5·dt, which is 0.93 per
                // frame at dt = 0.02.
                if (p.Spark) p.Vel += Physics.gravity * 0.6f * dt;
                else p.Vel *= Mathf.Max(0f, 1f - 3.5f * dt);
                p.Pos += p.Vel * dt;

                Vector3 toCam = cam.position - p.Pos;
                if (toCam.sqrMagnitude < 1e-6f) toCam = Vector3.forward;
                toCam.Normalize();
                p.T.position = p.Pos;

                if (p.Spark)
                {
                    // Stretched along the velocity, turned to face the camera around that axis.
                    Vector3 along = p.Vel.sqrMagnitude > 1e-6f ? p.Vel.normalized : Vector3.up;
                    // Removes the velocity component from the view direction, so the streak stays
                    // along its path while turning toward the camera.
                    Vector3 face = -Vector3.ProjectOnPlane(toCam, along);
                    if (face.sqrMagnitude < 1e-6f) face = -toCam;
                    p.T.rotation = Quaternion.LookRotation(face.normalized, along);
                    // Streaks lengthen with speed: at speed 5 the length is 1.2 × Len.
                    float len = p.Len * (0.6f + p.Vel.magnitude * 0.12f);
                    p.T.localScale = new Vector3(p.Size0, len, 1f);
                    Color c = p.Tint;
                    // Alpha follows 1−t², which is 0.75 at t = 0.5. Brightness also falls to 0.4
                    // by the end of life.
                    c.a = 1f - t * t;
                    _mpb.SetColor(UnlitColor, c * (1f - 0.6f * t));
                }
                else
                {
                    p.T.rotation = Quaternion.LookRotation(-toCam, Vector3.up) * Quaternion.Euler(0f, 0f, p.Spin * p.Age);
                    // Ease-out growth: at t = 0.5 the size is three quarters of the way from Size0
                    // to Size1.
                    float size = Mathf.Lerp(p.Size0, p.Size1, 1f - (1f - t) * (1f - t));
                    p.T.localScale = new Vector3(size, size, 1f);
                    Color c = p.Tint;
                    // Fades in over the first 0.05 s, since Age·20 reaches 1 then, and fades out
                    // linearly over life.
                    c.a *= (1f - t) * Mathf.Clamp01(p.Age * 20f);
                    _mpb.SetColor(UnlitColor, c);
                }

                // The one shared block is refilled for each particle before it is applied to that
                // renderer.
                p.R.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>
        /// Prefers the game's active camera and falls back to Camera.main.
        /// </summary>
        private static Transform Cam()
        {
            StartOfRound s = StartOfRound.Instance;
            if (s != null && s.activeCamera != null) return s.activeCamera.transform;
            return Camera.main != null ? Camera.main.transform : null;
        }

        /// <summary>
        /// The quad is a unit square centred on its origin, with normals along −Z.
        /// LookRotation(−toCam) points the normal side at the camera.
        /// </summary>
        private static Mesh MakeQuad()
        {
            Mesh m = new Mesh { name = "TraversalFxQuad" };
            m.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
            };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            return m;
        }
    }
}

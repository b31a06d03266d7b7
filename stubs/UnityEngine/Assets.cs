// Stand-in for Unity's rendering, audio and asset types (not Unity's code). Nothing is drawn: meshes and
// renderers keep what they are given, sounds print one line each, and an asset bundle is a text file
// that lists its assets as "Type Name" lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    public class Material : Object { }
    public class AnimationCurve { }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        public void SetColor(int id, Color c) => _colors[id] = c;
    }

    public static class Shader
    {
        private static readonly List<string> Ids = new List<string>();

        public static int PropertyToID(string name)
        {
            if (!Ids.Contains(name)) Ids.Add(name);
            return Ids.IndexOf(name);
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public int[] triangles { get; set; }
        public Vector2[] uv { get; set; }
        public Bounds bounds { get; set; }
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (vertices == null || vertices.Length == 0) return;
            var lo = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var hi = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// SetPropertyBlock does nothing in this stub; Unity applies the block's values when the
        /// renderer draws.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This stub returns the first live Camera of any tag, or null; Unity returns the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// format and mipChain are ignored in this stub, which keeps only the size.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// rect and pivot are ignored in this stub.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public static class ImageConversion
    {
        /// <summary>Takes the PNG's size from its header; anything that is not a PNG fails.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Unity's LoadImage also takes JPG data and fills the texture's pixels; this stub
            // reads only a PNG's size and keeps no pixels.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string> _types = new Dictionary<string, string>();
        private readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();
        private GameObject _root;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var b = new AssetBundle();
            foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n'))
            {
                string[] p = line.Trim().Split(' ');
                if (p.Length == 2) b._types[p[1]] = p[0];
            }
            return b._types.Count > 0 ? b : null;
        }

        /// <summary>A blank asset of that name; game objects are kept under an inactive root, as prefabs are.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_types.TryGetValue(name, out string type) || type != typeof(T).Name) return null;
            if (!_loaded.TryGetValue(name, out Object o))
            {
                if (typeof(T) == typeof(GameObject))
                {
                    if (_root == null)
                    {
                        _root = new GameObject("AssetBundle");
                        _root.SetActive(false);
                    }
                    var g = new GameObject(name);
                    g.transform.SetParent(_root.transform, false);
                    o = g;
                }
                else
                {
                    o = (Object)Activator.CreateInstance(typeof(T));
                    o.name = name;
                }
                _loaded[name] = o;
            }
            return (T)o;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency };

        /// <summary>
        /// SetData stores no samples in this stub; Unity copies them into the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => data != null;
    }

    public class AudioSource : Behaviour
    {
        private AnimationCurve _rolloff;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _rolloff;
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _rolloff = curve;

        public void Play() => Print(clip, volume);
        public void PlayOneShot(AudioClip c, float volumeScale) => Print(c, volume * volumeScale);

        private void Print(AudioClip c, float v)
        {
            if (c != null) Debug.Log($"[sound] {c.name} at {transform.position} volume {v:F2}{(loop ? " (loop)" : "")}");
        }
    }
}

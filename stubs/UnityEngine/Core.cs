// Stand-in for the Unity engine's object model (not Unity's code): objects with Unity's null semantics,
// game objects with a transform hierarchy and components, the MonoBehaviour messages, and the frame
// driver (EngineLoop) that the host example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        private static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = Gone(a), bn = Gone(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && Gone(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object o) => EngineLoop.Destroy(o, 0f);
        public static void Destroy(Object o, float t) => EngineLoop.Destroy(o, t);
        /// <summary>
        /// DontDestroyOnLoad does nothing in this stub, which has no scene loading; Unity moves the
        /// object into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.Live().SelectMany(g => g.components).OfType<T>().Where(c => !c.destroyed).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is GameObject g) return (T)(Object)g.Clone(parent, worldPositionStays);
            if (original is Component c) return (T)(Object)c.gameObject.Clone(parent, worldPositionStays).components[c.gameObject.components.IndexOf(c)];
            var copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, parent, false);
            Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.SetPositionAndRotation(position, rotation);
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub names the instance after its type; Unity leaves a new ScriptableObject's name
        /// empty.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)components[0];

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            components.Add(t);
            EngineLoop.All.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool on)
        {
            activeSelf = on;
            if (activeInHierarchy) EngineLoop.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) EngineLoop.Wake(this);
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                found.AddRange(g.components.Where(c => !c.destroyed).OfType<T>());
                foreach (Transform ch in g.transform.children) Walk(ch.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        // Copies this object with its children and each component's field values; references to
        // objects inside the copied tree are pointed at their copies, as Unity does.
        internal GameObject Clone(Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(map);
            copy.name = name + "(Clone)";
            // Only fields that hold an object directly are pointed at copies here, so references
            // inside arrays and lists keep the originals; Unity remaps those as well.
            foreach (Object o in map.Values)
                if (o is Component c && !(c is Transform))
                    for (Type ty = c.GetType(); ty != typeof(Component); ty = ty.BaseType)
                        foreach (FieldInfo f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (f.GetValue(c) is Object v && map.TryGetValue(v, out Object nv)) f.SetValue(c, nv);
            copy.transform.SetParent(parent, worldPositionStays);
            if (copy.activeInHierarchy) EngineLoop.Wake(copy);
            return copy;
        }

        private GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var g = new GameObject(name) { layer = layer, tag = tag, activeSelf = activeSelf, hideFlags = hideFlags };
            map[this] = g;
            Transform src = transform, dst = g.transform;
            dst.localPosition = src.localPosition;
            dst.localRotation = src.localRotation;
            dst.localScale = src.localScale;
            map[src] = dst;
            foreach (Component c in components.Skip(1).Where(c => !c.destroyed))
            {
                Component cc = c.CloneFor(g);
                g.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform ch in src.children.ToList())
                ch.gameObject.CloneTree(map).transform.SetParent(dst, false);
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }

        internal virtual Component CloneFor(GameObject g)
        {
            // MemberwiseClone copies every field, private and non-serialized ones included;
            // Unity's Instantiate copies only serialized fields.
            var c = (Component)MemberwiseClone();
            c.gameObject = g;
            if (c is MonoBehaviour b) b.awake = b.started = false;
            return c;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 x = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? x : parent.TransformPoint(x);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 w = parent == null ? p : parent.InverseTransformPoint(p);
            Vector3 l = Quaternion.Inverse(localRotation) * (w - localPosition);
            return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == p) return true;
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>The frame driver: Start, Update, LateUpdate, then the destroys due at the end of the frame.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Called at the start of each frame, before Update: the network pumps its messages here.</summary>
        public static event Action BeforeUpdate;

        internal static IEnumerable<GameObject> Live() => All.Where(g => !g.destroyed && g.activeInHierarchy).ToList();

        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            BeforeUpdate?.Invoke();
            List<MonoBehaviour> bs = Behaviours();
            foreach (MonoBehaviour b in bs)
                if (!b.started && Running(b)) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in bs) if (Running(b)) Send(b, "Update");
            foreach (MonoBehaviour b in Behaviours()) if (Running(b) && b.started) Send(b, "LateUpdate");
            foreach (var d in Doomed.Where(d => d.at <= Time.time).ToList())
            {
                Doomed.Remove(d);
                Kill(d.obj);
            }
        }

        private static List<MonoBehaviour> Behaviours() =>
            Live().SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();

        private static bool Running(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Wake(GameObject g)
        {
            // Only Awake is sent on activation in this stub; OnEnable and OnDisable are never
            // called, unlike Unity.
            foreach (MonoBehaviour b in g.GetComponentsInChildren<MonoBehaviour>(false))
                if (!b.awake) { b.awake = true; Send(b, "Awake"); }
        }

        internal static void Destroy(Object o, float t)
        {
            if (!ReferenceEquals(o, null)) Doomed.Add((o, Time.time + t));
        }

        private static void Kill(Object o)
        {
            if (o.destroyed) return;
            // Destroying a Transform here destroys its whole game object; Unity refuses to destroy
            // a Transform and logs an error instead.
            if (o is Transform) o = ((Transform)o).gameObject;
            if (o is GameObject g)
            {
                foreach (Transform ch in g.transform.children.ToList()) Kill(ch.gameObject);
                foreach (Component c in g.components.Skip(1).ToList()) Kill(c);
                g.transform.SetParent(null, false);
                g.transform.destroyed = true;
                All.Remove(g);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour b && b.awake) Send(b, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        /// <summary>Calls a Unity message (Awake, Start, Update, ...) where the behaviour's class declares one.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{type.Name}.{message}: {e.InnerException}"); }
        }
    }
}

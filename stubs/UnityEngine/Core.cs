// A stand-in for the Unity engine (Unity cannot be had here): objects, components and their life,
// the frame loop the player stand-in drives, time, the application and the small services the game calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public readonly RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) => this.loadType = loadType;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type type) => m_Type0 = type;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) => this.header = header;
    }

    public class Object
    {
        string _name;
        internal bool destroyed;
        /// <summary>
        /// A component's name here is its own, its type name unless set, whereas Unity gives a
        /// component its GameObject's name; an unnamed ScriptableObject reads as its type name, not
        /// Unity's empty string.
        /// </summary>
        public string name { get => _name ?? GetType().Name; set => _name = value; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Acts at once, whereas Unity's Destroy waits until the end of the current frame's update;
        /// a Transform is only marked destroyed and stays attached, where Unity refuses to destroy
        /// it.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (IsNull(o)) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c && c is not Transform) c.Remove();
            else o.destroyed = true;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        /// <summary>A copy of the object and its children, with each component's fields copied.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject can be copied here, while Unity's Instantiate takes any Object, a
            // component included; the copy keeps the original's name, where Unity appends
            // "(Clone)".
            if (original is not GameObject go) throw new NotSupportedException("Instantiate takes a GameObject here");
            var copy = go.Clone(new Dictionary<Object, Object>());
            copy.transform.SetParent(parent, false);
            return (T)(Object)copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only the constructor runs, while Unity's CreateInstance also calls Awake and OnEnable on
        /// the new object.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public string tag = "Untagged";
        /// <summary>Nothing in the game deactivates an object.</summary>
        public bool activeSelf => true;
        public GameObject gameObject => this;

        /// <summary>
        /// Unity names an object made without a name "New Game Object".
        /// </summary>
        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            all.Add(this);
        }

        void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(need.m_Type0) == null) AddComponent(need.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.Awaken();
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T GetComponentInChildren<T>() => transform.FindInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.FindAllInChildren<T>();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Of(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray()) if (c is not Transform) c.Remove();
            transform.SetParent(null, true);
            transform.destroyed = true;
            destroyed = true;
            all.Remove(this);
        }

        internal GameObject Clone(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { tag = tag };
            map[this] = copy; map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var d = (Component)Activator.CreateInstance(c.GetType(), true);
                // Every instance field is copied as it stands, private and non-serialized ones
                // included, and references into the original stay pointed there; Unity copies
                // serialized fields only and rewires references within the copied hierarchy.
                foreach (var f in AllFields(c.GetType())) f.SetValue(d, f.GetValue(c));
                copy.Attach(d);
                map[c] = d;
            }
            foreach (var child in transform.children) child.gameObject.Clone(map).transform.SetParent(copy.transform, false);
            foreach (var d in copy.components) d.Awaken();
            return copy;
        }

        static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual void Awaken() { }
        internal virtual void Remove() { destroyed = true; gameObject.components.Remove(this); }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool started;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null) Message(value ? "OnEnable" : "OnDisable");
            }
        }

        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool Message(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); method == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null) return false;
            var result = method.Invoke(this, null);
            if (result is IEnumerator routine && this is MonoBehaviour mb) mb.StartCoroutine(routine);
            return true;
        }

        internal override void Awaken()
        {
            Message("Awake");
            if (enabled) Message("OnEnable");
        }

        internal override void Remove()
        {
            if (enabled) Message("OnDisable");
            Message("OnDestroy");
            base.Remove();
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine();
            c.stack.Push(routine);
            routines.Add(c);
            PlayerLoop.Advance(this, c);
            return c;
        }
    }

    public class CustomYieldInstruction { }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal readonly float until;
        public WaitForSecondsRealtime(float seconds) => until = Time.realtimeSinceStartup + seconds;
    }

    /// <summary>The engine's frame loop, driven by the player stand-in: Start, Update, coroutines, LateUpdate.</summary>
    public static class PlayerLoop
    {
        public static int frameCount { get; private set; }

        /// <summary>Calls the <c>[RuntimeInitializeOnLoadMethod]</c> methods of an assembly for one load stage.</summary>
        public static void Initialize(Assembly assembly, params RuntimeInitializeLoadType[] stages)
        {
            foreach (var type in assembly.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && Array.IndexOf(stages, a.loadType) >= 0)
                        m.Invoke(null, null);
        }

        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Graphics.draws.Clear();
            frameCount++;
            var live = Live();
            foreach (var b in live) if (!b.started && Running(b)) { b.started = true; b.Message("Start"); }
            foreach (var b in live) if (b.started && Running(b)) b.Message("Update");
            // Coroutines advance only while their behaviour is enabled, whereas Unity keeps a
            // disabled MonoBehaviour's coroutines running until it is destroyed or deactivated.
            foreach (var mb in live.OfType<MonoBehaviour>())
                foreach (var c in mb.routines.ToArray()) if (Running(mb)) Advance(mb, c);
            foreach (var b in live) if (b.started && Running(b)) b.Message("LateUpdate");
        }

        static List<Behaviour> Live()
        {
            var list = new List<Behaviour>();
            foreach (var go in GameObject.all.ToArray())
                foreach (var c in go.components) if (c is Behaviour b) list.Add(b);
            return list;
        }

        static bool Running(Behaviour b) => !b.destroyed && b.enabled;

        internal static void Advance(MonoBehaviour owner, Coroutine c)
        {
            // Only WaitForSecondsRealtime holds a coroutine back; any other yielded object, a
            // Coroutine included, resumes it next frame, where Unity would wait for that coroutine
            // to finish.
            if (c.waiting is WaitForSecondsRealtime w && Time.realtimeSinceStartup < w.until) return;
            c.waiting = null;
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                if (!top.MoveNext()) { c.stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { c.stack.Push(inner); continue; }
                c.waiting = top.Current;
                return;
            }
            owner.routines.Remove(c);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale = 1f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            // Real time follows the frame steps, not the clock, unlike Unity's
            // realtimeSinceStartup.
            realtimeSinceStartup += dt;
        }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
    }

    public static class Application
    {
        public static string version = "1.0";
        /// <summary>Set by <see cref="Quit"/>: the player stand-in ends when it sees it.</summary>
        public static bool quitting { get; private set; }
        /// <summary>
        /// Unity's Application.quitting is an event raised on shutdown and Quit ends the player;
        /// here quitting is a flag and Quit only sets it.
        /// </summary>
        public static void Quit() => quitting = true;
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live in memory and are lost when the process ends, whereas Unity saves them
        /// between runs.
        /// </summary>
        static readonly Dictionary<string, int> Ints = new Dictionary<string, int>();
        public static int GetInt(string key, int defaultValue = 0) => Ints.TryGetValue(key, out int v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Ints[key] = value;
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1;
    }

    public enum GraphicsDeviceType { Null }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "none (stand-in)";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string operatingSystem => Environment.OSVersion.ToString();
    }

    public static class ScreenCapture
    {
        /// <summary>What writes a capture: the player stand-in sets it (there is no renderer).</summary>
        public static Action<string> writer = path => System.IO.File.WriteAllText(path, "");
        public static void CaptureScreenshot(string path) => writer(path);
    }
}

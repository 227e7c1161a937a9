// Stand-in for the game engine (not the engine): the object model (objects, game objects,
// components, behaviours), written from the game's calls. EngineLoop runs its life cycle.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }

    /// <summary>Base of everything the engine owns. A destroyed object compares equal to null.</summary>
    public class Object
    {
        internal bool destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => o != null;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o is null && this == null;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>A copy for Instantiate; objects that own other objects copy those too.</summary>
        internal virtual Object Clone() => (Object)MemberwiseClone();

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj) { if (obj is not null) EngineLoop.destroyQueue.Add(obj); }

        /// <summary>There is one scene, never unloaded: nothing to do.</summary>
        public static void DontDestroyOnLoad(Object target) { }


        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, (position, rotation));

        static T Instantiate<T>(T original, (Vector3, Quaternion)? at) where T : Object
        {
            if (original is GameObject go) return (T)(Object)EngineLoop.CloneGameObject(go, at, out _);
            if (original is not Component c) return (T)original.Clone();
            EngineLoop.CloneGameObject(c.gameObject, at, out var map);
            return (T)map[c];
        }

        /// <summary>The first live component of type T on an active game object, or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var go in EngineLoop.objects)
                if (go.activeInHierarchy && !go.destroyed)
                    foreach (var c in go.components)
                        if (c is T t && !c.destroyed) return t;
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool prefab, active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineLoop.objects.Add(this);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !prefab && !destroyed
            && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Turns the object on or off; behaviours under it get Awake/OnEnable or OnDisable.</summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            var all = new List<GameObject>();
            EngineLoop.Collect(this, all);
            var before = all.ConvertAll(g => g.activeInHierarchy);
            active = value;
            for (int i = 0; i < all.Count; i++)
                if (all[i].activeInHierarchy != before[i])
                    foreach (var c in all[i].components.ToArray())
                        if (c is MonoBehaviour b) { if (before[i]) EngineLoop.Deactivate(b); else EngineLoop.Activate(b); }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component (and first those its RequireComponent attributes name);
        /// on an active object it wakes at once (Awake, then OnEnable).</summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.Required) == null) AddComponent(req.Required);
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) EngineLoop.Activate(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T[] GetComponents<T>() => components.FindAll(c => c is T && !c.destroyed).ConvertAll(c => (T)(object)c).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    /// <summary>Position, rotation and scale in a parent/child tree. A child's position is its
    /// local position scaled by its parents' scales and moved by their positions; rotations are
    /// kept as set and do not turn the children.</summary>
    public sealed class Transform : Component
    {
        Transform _parent;
        readonly List<Transform> _children = new();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion rotation = Quaternion.identity;

        internal Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + Vector3.Scale(_parent.lossyScale, localPosition);
            set
            {
                if (_parent == null) { localPosition = value; return; }
                Vector3 s = _parent.lossyScale, d = value - _parent.position;
                localPosition = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
            }
        }

        public Transform parent { get => _parent; set => SetParent(value); }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 world = position;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays) position = world;
        }

        internal Transform[] children => _children.ToArray();
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;

        /// <summary>Turning a behaviour off or on calls OnDisable or OnEnable while its object is active.</summary>
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (this is MonoBehaviour b && gameObject.activeInHierarchy && b.awoken)
                {
                    if (value) EngineLoop.Activate(b); else EngineLoop.Deactivate(b);
                }
            }
        }

    }

    /// <summary>A game script. Its messages (Awake, OnEnable, Start, Update, LateUpdate, OnGUI,
    /// OnDisable, OnDestroy, OnApplicationQuit) are found by name and called by EngineLoop.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, live, started, ended;
        public bool useGUILayout { get; set; } = true;

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke(string methodName) => EngineLoop.invokes.RemoveAll(i => i.Owner == this && i.Method == methodName);
        public bool IsInvoking(string methodName) => EngineLoop.invokes.Exists(i => i.Owner == this && i.Method == methodName);

        /// <summary>Runs the routine to its first yield now, then on each frame as its yields allow.</summary>
        internal Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this, Routine = routine };
            EngineLoop.coroutines.Add(co);
            EngineLoop.Step(co);
            return co;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal double ResumeAt;
        internal int Frame;
        internal bool Done;
    }

    /// <summary>Yielded from a coroutine: resume once this many seconds of game time have passed.</summary>
    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type Required;
        public RequireComponent(Type requiredComponent) => Required = requiredComponent;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    /// <summary>Marks a static method that EngineLoop.RunInitializers calls for its load type.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;
    }

    /// <summary>Game time, advanced by EngineLoop.Frame. The clock runs at scale 1, so game and
    /// unscaled time are the same and real time is the sum of the frame steps.</summary>
    public static class Time
    {
        internal static double now;
        internal static float delta;
        public static float time => (float)now;
        public static float deltaTime => delta;
        public static float unscaledTime => (float)now;
        public static double unscaledTimeAsDouble => now;
        public static float unscaledDeltaTime => delta;
        public static float realtimeSinceStartup => (float)now;
        public static double realtimeSinceStartupAsDouble => now;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Log lines go to the console: messages to standard output, warnings and errors to
    /// standard error.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}

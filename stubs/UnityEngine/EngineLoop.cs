// Stand-in for the game engine (not the engine). EngineLoop is the stand-in's own entry point,
// with no counterpart in the engine: the player program (stubs/UnityPlayer) and the tests drive
// the engine's frame loop, input and life cycle through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// Drives the stand-in engine. A run is: <see cref="RunInitializers"/> for BeforeSceneLoad,
    /// build the scene's objects, <see cref="RunInitializers"/> for AfterSceneLoad, then
    /// <see cref="Frame"/> until <see cref="QuitRequested"/>, then <see cref="Shutdown"/>.
    /// Keys and mouse buttons are queued with <see cref="PressKey"/>, <see cref="TypeText"/> and
    /// <see cref="Click"/>; each frame takes the next one. <see cref="Reset"/> clears everything
    /// between tests.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Object> destroyQueue = new();
        internal static readonly List<Invocation> invokes = new();
        internal static readonly List<Coroutine> coroutines = new();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        internal sealed class Invocation
        {
            public MonoBehaviour Owner;
            public string Method;
            public double At;
            public float Rate;
        }

        /// <summary>True once the game has called Application.Quit.</summary>
        public static bool QuitRequested => Application.quitRequested;

        /// <summary>Calls every static method of the assemblies marked
        /// [RuntimeInitializeOnLoadMethod] with this load type.</summary>
        public static void RunInitializers(RuntimeInitializeLoadType loadType, params Assembly[] assemblies)
        {
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var asm in assemblies)
                foreach (var t in asm.GetTypes())
                    foreach (var m in t.GetMethods(all))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == loadType)
                            Run(() => m.Invoke(null, null));
        }

        /// <summary>A game object standing for a prefab asset: it is outside the scene, its
        /// components never wake, and Instantiate makes live copies of it.</summary>
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name) { prefab = true };
            objects.Remove(go);
            return go;
        }

        /// <summary>
        /// Runs one frame of <paramref name="deltaTime"/> seconds: the next queued input, Start
        /// of behaviours not yet started, Update, due Invokes, coroutines, LateUpdate, the OnGUI
        /// passes, and last the destruction of objects passed to Destroy.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.delta = deltaTime;
            Time.now += deltaTime;
            Time.frameCount++;
            var events = InputSystem.InputState.BeginFrame();
            foreach (var b in Behaviours())
                if (b.live && !b.started)
                {
                    b.started = true;
                    if (Call(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
                }
            Send("Update");
            foreach (var i in invokes.ToArray())
            {
                if (i.At > Time.now || !invokes.Contains(i)) continue;
                if (i.Rate > 0f) i.At += i.Rate; else invokes.Remove(i);
                Call(i.Owner, i.Method);
            }
            foreach (var co in coroutines.ToArray())
                if (co.Owner == null || !co.Owner.gameObject.activeInHierarchy) co.Done = true;
                else if (!co.Done && co.Frame < Time.frameCount && Time.now >= co.ResumeAt) Step(co);
            coroutines.RemoveAll(c => c.Done);
            Send("LateUpdate");
            GUIUtility.RunPasses(Behaviours().FindAll(b => b.live && b.started && Find(b.GetType(), "OnGUI") != null), events);
            DestroyPending();
        }

        /// <summary>Queues a key press. In its frame the key is down and wasPressedThisFrame, and
        /// OnGUI gets a KeyDown event with the key's code and the character; the next frame
        /// releases it. Key.None sends the event alone.</summary>
        public static void PressKey(Key key, char character = '\0') => InputState.Enqueue(events =>
        {
            if (key != Key.None) InputState.Press(Keyboard.current[key]);
            var code = key switch
            {
                Key.Enter => KeyCode.Return, Key.NumpadEnter => KeyCode.KeypadEnter, Key.Backquote => KeyCode.BackQuote,
                _ => Enum.TryParse(key.ToString(), out KeyCode c) ? c : KeyCode.None,
            };
            events.Add(new Event { type = EventType.KeyDown, keyCode = code, character = character });
        });

        /// <summary>Queues a press for each character, as typed on the console: letters, digits
        /// and the punctuation keys press their key; '\n' is Enter, '\t' Tab, '\b' Backspace,
        /// ESC (\x1b) Escape; other characters reach OnGUI only.</summary>
        public static void TypeText(string text)
        {
            const string keyed = " \n\t\b\x1b`',./;\\[]-=";
            Key[] keys = { Key.Space, Key.Enter, Key.Tab, Key.Backspace, Key.Escape, Key.Backquote, Key.Quote, Key.Comma,
                Key.Period, Key.Slash, Key.Semicolon, Key.Backslash, Key.LeftBracket, Key.RightBracket, Key.Minus, Key.Equals };
            foreach (char ch in text)
            {
                char c = char.ToLowerInvariant(ch);
                Key key = c is >= 'a' and <= 'z' ? Key.A + (c - 'a')
                    : c is >= '1' and <= '9' ? Key.Digit1 + (c - '1')
                    : c == '0' ? Key.Digit0
                    : keyed.IndexOf(c) is int i and >= 0 ? keys[i] : Key.None;
                PressKey(key, ch);
            }
        }

        /// <summary>Queues holding a key down, or letting it go, until changed again (walking,
        /// modifiers).</summary>
        public static void HoldKey(Key key, bool down) =>
            InputState.Enqueue(events => InputState.Set(Keyboard.current[key], down));

        /// <summary>Queues a mouse move to a screen point (pixels, origin bottom-left; a GUI point
        /// (x, y) at GUI scale s is (x * s, Screen.height - y * s)). OnGUI gets MouseDrag while a
        /// button is down, else MouseMove.</summary>
        public static void MoveMouse(Vector2 screenPosition) => InputState.Enqueue(events =>
        {
            var m = Mouse.current;
            m.position.value = screenPosition;
            events.Add(new Event { type = m.leftButton.isPressed || m.rightButton.isPressed ? EventType.MouseDrag : EventType.MouseMove });
        });

        /// <summary>Queues pressing (down) or releasing a mouse button, 0 left, 1 right, with its
        /// MouseDown or MouseUp event.</summary>
        public static void MouseButton(int button, bool down) => InputState.Enqueue(events =>
        {
            InputState.Set(button == 0 ? Mouse.current.leftButton : Mouse.current.rightButton, down);
            events.Add(new Event { type = down ? EventType.MouseDown : EventType.MouseUp, button = button });
        });

        /// <summary>Queues a click at a screen point: a move, a press and a release, over three frames.</summary>
        public static void Click(Vector2 screenPosition, int button = 0)
        {
            MoveMouse(screenPosition);
            MouseButton(button, true);
            MouseButton(button, false);
        }

        /// <summary>The quit sequence: OnApplicationQuit on every behaviour of an active
        /// object, then every object is destroyed (OnDisable, OnDestroy).</summary>
        public static void Shutdown()
        {
            foreach (var b in Behaviours())
                if (b.awoken && b.gameObject.activeInHierarchy) Call(b, "OnApplicationQuit");
            DestroyAll();
        }

        /// <summary>Destroys every object (OnDisable, OnDestroy) and clears time, input, GUI
        /// state and the quit flag, for a fresh scene in the same process.</summary>
        public static void Reset()
        {
            DestroyAll();
            invokes.Clear();
            coroutines.Clear();
            Time.now = 0;
            Time.delta = 0f;
            Time.frameCount = 0;
            Application.quitRequested = false;
            InputSystem.InputState.Reset();
            GUIUtility.Reset();
        }

        static void DestroyAll()
        {
            destroyQueue.AddRange(objects.FindAll(g => g.transform.parent == null));
            DestroyPending();
        }

        internal static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in objects.ToArray())
                foreach (var c in go.components)
                    if (c is MonoBehaviour b) list.Add(b);
            return list;
        }

        static void Send(string message)
        {
            foreach (var b in Behaviours())
                if (b.live && b.started) Call(b, message);
        }

        /// <summary>The most derived parameterless instance method of that name, private ones included.</summary>
        internal static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out var m)) return m;
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, all, null, Type.EmptyTypes, null);
            return Methods[(type, name)] = m;
        }

        /// <summary>Calls the behaviour's message if it has one; an exception is logged, as the
        /// engine does, and the frame goes on.</summary>
        internal static object Call(MonoBehaviour b, string name)
        {
            var m = Find(b.GetType(), name);
            object result = null;
            if (m != null) Run(() => result = m.Invoke(b, null));
            return result;
        }

        static void Run(Action action)
        {
            try { action(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Activate(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (b.enabled && !b.live && !b.destroyed && b.gameObject.activeInHierarchy) { b.live = true; Call(b, "OnEnable"); }
        }

        internal static void Deactivate(MonoBehaviour b)
        {
            if (b.live) { b.live = false; Call(b, "OnDisable"); }
        }

        static void End(MonoBehaviour b)
        {
            if (b.ended) return;
            b.ended = true;
            Deactivate(b);
            if (b.awoken) Call(b, "OnDestroy");
            invokes.RemoveAll(i => i.Owner == b);
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate) =>
            invokes.Add(new Invocation { Owner = owner, Method = method, At = Time.now + time, Rate = rate });

        /// <summary>Runs a coroutine to its next yield: null waits a frame, WaitForSeconds its time.</summary>
        internal static void Step(Coroutine co)
        {
            co.Frame = Time.frameCount;
            bool more = false;
            Run(() => more = co.Routine.MoveNext());
            if (!more) { co.Done = true; return; }
            co.ResumeAt = co.Routine.Current is WaitForSeconds w ? Time.now + w.Seconds : 0;
        }

        internal static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var child in go.transform.children) Collect(child.gameObject, into);
        }

        static void DestroyPending()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o, false);
            }
        }

        static void DestroyNow(Object o, bool withObject)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children) DestroyNow(child.gameObject, false);
                // Every behaviour ends (OnDisable, OnDestroy) while its siblings still stand.
                foreach (var c in go.components.ToArray()) if (c is MonoBehaviour b) End(b);
                foreach (var c in go.components.ToArray()) DestroyNow(c, true);
                go.transform.SetParent(null, false);
                objects.Remove(go);
            }
            else if (o is Component c)
            {
                if (c is Transform && !withObject) return;
                if (c is MonoBehaviour b) End(b);
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        /// <summary>Instantiate of a game object: a copy of it and its children, each component
        /// a new one of the same type with the original's public fields (references to parts of
        /// the original point at the copy's parts), woken once all are in place.</summary>
        internal static GameObject CloneGameObject(GameObject original, (Vector3, Quaternion)? at, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var clone = Copy(original, map, null);
            if (at is var (position, rotation)) { clone.transform.position = position; clone.transform.rotation = rotation; }
            foreach (var pair in map)
                if (pair.Key is Component from && from is not Transform)
                {
                    for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                            if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)))
                            {
                                var v = f.GetValue(from);
                                f.SetValue(pair.Value, v is Object ov && map.TryGetValue(ov, out var mapped) ? mapped : v);
                            }
                    if (from is Behaviour fb) ((Behaviour)pair.Value).enabledField = fb.enabled;
                }
            var all = new List<GameObject>();
            Collect(clone, all);
            foreach (var go in all)
                if (go.activeInHierarchy)
                    foreach (var c in go.components.ToArray())
                        if (c is MonoBehaviour b) Activate(b);
            return clone;
        }

        static GameObject Copy(GameObject o, Dictionary<Object, Object> map, Transform parent)
        {
            var g = new GameObject(parent == null ? o.name + "(Clone)" : o.name) { tag = o.tag, layer = o.layer, active = o.active };
            map[o] = g;
            map[o.transform] = g.transform;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = o.transform.localPosition;
            g.transform.localScale = o.transform.localScale;
            g.transform.rotation = o.transform.rotation;
            foreach (var c in o.components)
                if (c is not Transform)
                {
                    var n = (Component)Activator.CreateInstance(c.GetType());
                    n.gameObject = g;
                    g.components.Add(n);
                    map[c] = n;
                }
            foreach (var child in o.transform.children) Copy(child.gameObject, map, g.transform);
            return g;
        }
    }
}

// Stand-in for the game engine's input system (not the engine): one keyboard and one mouse whose
// state EngineLoop sets from queued presses, one queued press or release per frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Keys and mouse buttons here hold plain down, pressed and released flags that InputState
    /// sets, rather than reading a device. Each BeginFrame clears the pressed and released flags,
    /// lets buttons held by Press go up with a release, then runs one queued input action, which
    /// sets controls and adds GUI events to the list it returns. Set changes a button only when its
    /// state differs, flagging a press or release.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, NumpadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>A button; with parts it is down while any part is (Shift stands for both shifts).</summary>
    public class ButtonControl
    {
        internal bool down, pressed, released;
        internal ButtonControl[] parts;
        public bool isPressed => parts != null ? Array.Exists(parts, p => p.down) : down;
        public bool wasPressedThisFrame => parts != null ? Array.Exists(parts, p => p.pressed) : pressed;
        public bool wasReleasedThisFrame => parts != null ? Array.Exists(parts, p => p.released) : released;
    }

    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public sealed class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public sealed class Keyboard
    {
        readonly KeyControl[] _keys;

        Keyboard()
        {
            _keys = new KeyControl[Enum.GetValues<Key>().Length];
            for (int i = 0; i < _keys.Length; i++) _keys[i] = new KeyControl { keyCode = (Key)i };
            shiftKey = new ButtonControl { parts = new[] { this[Key.LeftShift], this[Key.RightShift] } };
            ctrlKey = new ButtonControl { parts = new[] { this[Key.LeftCtrl], this[Key.RightCtrl] } };
            altKey = new ButtonControl { parts = new[] { this[Key.LeftAlt], this[Key.RightAlt] } };
        }

        /// <summary>The one keyboard; never null.</summary>
        public static Keyboard current { get; } = new();

        public KeyControl this[Key key] => _keys[(int)key];
        public IEnumerable<KeyControl> allKeys => _keys[1..];
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl cKey => this[Key.C];
        public KeyControl hKey => this[Key.H];
    }

    public sealed class Mouse
    {
        /// <summary>The one mouse; never null. Its position is in screen pixels, origin bottom-left.</summary>
        public static Mouse current { get; } = new();
        public Vector2Control position { get; } = new();
        public Vector2Control scroll { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public ButtonControl rightButton { get; } = new();
    }

    /// <summary>The input queue behind EngineLoop's PressKey, Type, MoveMouse and Click.</summary>
    internal static class InputState
    {
        static readonly Queue<Action<List<Event>>> Queue = new();
        static readonly List<ButtonControl> OneFrame = new();

        internal static void Enqueue(Action<List<Event>> input) => Queue.Enqueue(input);

        static IEnumerable<ButtonControl> All()
        {
            foreach (var k in Keyboard.current.allKeys) yield return k;
            yield return Mouse.current.leftButton;
            yield return Mouse.current.rightButton;
        }

        /// <summary>Ends last frame's presses, applies the next queued input and returns the GUI
        /// events it makes.</summary>
        internal static List<Event> BeginFrame()
        {
            foreach (var b in All()) b.pressed = b.released = false;
            foreach (var b in OneFrame) { b.down = false; b.released = true; }
            OneFrame.Clear();
            var events = new List<Event>();
            if (Queue.Count > 0) Queue.Dequeue()(events);
            return events;
        }

        /// <summary>Holds the key down for this frame only.</summary>
        internal static void Press(ButtonControl b)
        {
            b.down = b.pressed = true;
            OneFrame.Add(b);
        }

        internal static void Set(ButtonControl b, bool down)
        {
            if (b.down == down) return;
            b.down = down;
            if (down) b.pressed = true; else b.released = true;
        }

        internal static void Reset()
        {
            Queue.Clear();
            OneFrame.Clear();
            foreach (var b in All()) b.down = b.pressed = b.released = false;
            Mouse.current.position.value = Vector2.zero;
        }
    }
}

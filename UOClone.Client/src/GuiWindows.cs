using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UOClone.Client
{
    /// Shared chrome for the immediate-mode game windows, plus depth ordering.
    ///
    /// Everything on screen is an IMGUI window on the same OnGUI pass, and IMGUI has no notion
    /// of one window sitting on top of another: every window drew and read input regardless,
    /// so a pack overlapping the paperdoll took clicks and drags meant for the window beneath.
    ///
    /// Depth is therefore tracked here: each window registers a layer with a hit test and a
    /// draw callback, calls LayerGate at the start of its body, and GuiWindows decides whose
    /// input this frame belongs to. A window that reaches past its own rect -- a popup, a menu --
    /// can say so with ClaimPopup.
    public static class GuiWindows
    {
        /// Default corner of the UI positions button.
        public static readonly Rect UiPositionsRect = new Rect(6f, 6f, 116f, 22f);
        /// Reset UI must be usable from inside a game, where the title screen's bar is hidden.
        public static readonly Rect UiPositionsRectInGame = new Rect(6f, 26f, 116f, 22f);
        /// Placement of the Reset UI button.
        public static readonly Rect UiResetRect = new Rect(6f, 32f, 116f, 22f);

        /// <summary>
        /// Created lazily on first use and hidden from saving, so it outlives scene loads without
        /// being written out.
        /// </summary>
        private static Texture2D _solid;
        private static GUIStyle _resetStyle;
        /// <summary>
        /// Key of the layer whose draw callback is running; null outside DrawLayers, which makes
        /// ClaimPopup a no-op.
        /// </summary>
        private static string _drawing;
        /// Fake control id parked in hotControl to stop covered widgets from drawing hover.
        private const int HoverKiller = 987654321;

        /// 1x1 white texture, tinted per draw with GUI.color instead of making one per panel.
        public static Texture2D Solid
        {
            get
            {
                if (_solid == null)
                {
                    _solid = new Texture2D(1, 1, TextureFormat.RGBA32, false)
                    {
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    _solid.SetPixel(0, 0, Color.white);
                    _solid.Apply(false, false);
                }
                return _solid;
            }
        }

        public static void Fill(Rect rect, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Solid);
            GUI.color = old;
        }

        /// Filled rect with a border of the given thickness.
        public static void Panel(Rect rect, Color body, Color border, float thickness = 1f)
        {
            Fill(rect, border);
            Fill(new Rect(rect.x + thickness, rect.y + thickness, rect.width - thickness * 2f, rect.height - thickness * 2f), body);
        }

        /// Grows rect vertically, around its centre, so a button's own text draws in full
        /// instead of flattening into its border.
        public static Rect TextFits(Rect rect, GUIStyle style, string text = "0")
        {
            if (style == null)
            {
                return rect;
            }
            float needed = style.CalcSize(new GUIContent(text ?? "0")).y;
            if (needed <= rect.height)
            {
                return rect;
            }
            return new Rect(rect.x, rect.y - (needed - rect.height) * 0.5f, rect.width, needed);
        }

        public static void Outline(Rect rect, Color color, float thickness = 2f)
        {
            Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
            Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            Fill(new Rect(rect.x, rect.y, thickness, rect.height), color);
            Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }

        public static bool Button(Rect rect, string text, GUIStyle style)
        {
            // Only the left button presses a button; presses and releases of any other
            // button are declined.
            Event current = Event.current;
            // A non-left press or release makes GUI.Button's result false even if it reported a
            // hit, so right and middle clicks never press.
            bool nonLeftButton = current != null
                && current.button != 0
                && (current.type == EventType.MouseDown || current.type == EventType.MouseUp);
            return GUI.Button(rect, text, style) && !nonLeftButton;
        }

        /// Button that puts every window back at its default position.
        public static void DrawUiPositionsButton()
        {
            _resetStyle ??= new GUIStyle(GUI.skin.button) { fontSize = 11 };
            if (Button(UiPositionsRectInGame, "Reset UI positions", _resetStyle))
            {
                GameMenuWindow.ResetAllWindowPositions();
            }
        }

        /// Restores the default scale, then puts every window back as well.
        public static void DrawUiResetButton()
        {
            _resetStyle ??= new GUIStyle(GUI.skin.button) { fontSize = 11 };
            if (!Button(UiResetRect, "Reset UI (1.00x)", _resetStyle))
            {
                return;
            }
            UISettings.Scale = 1f;
            GameMenuWindow.ResetAllWindowPositions();
        }

        /// A press or release over the Reset UI or UI positions button, which the screen drawn
        /// under them must not take as well.
        public static bool WantsUiResetClick(Event e)
            => (e.type == EventType.MouseDown || e.type == EventType.MouseUp)
               && (UiResetRect.Contains(e.mousePosition) || UiPositionsRectInGame.Contains(e.mousePosition));

        /// Frame in which a window last consumed a right click.
        public static int RightClickConsumedFrame { get; private set; } = -1;
        /// Starts far enough back that EscapeConsumedRecently reads false before any window
        /// has consumed Esc, even on the first frames.
        public static int EscapeConsumedFrame { get; private set; } = -10;

        public static bool ConsumeRightClick(Rect rect)
        {
            Event e = Event.current;
            // Any non-left button counts, not only the right one; the event is used so widgets
            // further down the pass do not also react.
            if (e == null || e.type != EventType.MouseDown || e.button == 0 || !rect.Contains(e.mousePosition))
            {
                return false;
            }
            e.Use();
            RightClickConsumedFrame = Time.frameCount;
            return true;
        }

        public static void MarkRightClickConsumed() => RightClickConsumedFrame = Time.frameCount;

        public static void MarkEscapeConsumed() => EscapeConsumedFrame = Time.frameCount;

        /// True when a window consumed Esc in this frame or the previous one.
        public static bool EscapeConsumedRecently => Time.frameCount - EscapeConsumedFrame <= 1;

        /// Registers an extra hit rect for the layer currently drawing, such as a popup that
        /// reaches past its window. A claim lasts until the frame after it was last made.
        public static void ClaimPopup(Rect rect)
        {
            // Outside a layer's draw, or with an empty or negative rect, there is nothing to
            // attach the claim to.
            if (_drawing == null || rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }
            for (int i = 0; i < _claims.Count; i++)
            {
                // Re-claiming the same rect refreshes its frame instead of adding a duplicate, so
                // a popup claimed every frame keeps one entry.
                if (_claims[i].key == _drawing && _claims[i].rect == rect)
                {
                    _claims[i] = (_drawing, rect, Time.frameCount);
                    return;
                }
            }
            _claims.Add((_drawing, rect, Time.frameCount));
        }

        /// Whether the layer at index owns the point, through its own hit test or a recent claim.
        private static bool Claims(int index, Vector2 point)
        {
            // A hit test callback is window code; an exception here must not abort the whole
            // ordering pass.
            try
            {
                if (_layers[index].contains != null && _layers[index].contains(point))
                {
                    return true;
                }
            }
            catch
            {
                // A failing hit test counts as no hit.
            }
            for (int i = 0; i < _claims.Count; i++)
            {
                // A claim counts for the frame it was made and the next, bridging the gap when the
                // popup's draw runs after another window's gate.
                if (_claims[i].key == _layers[index].key && Time.frameCount - _claims[i].frame <= 1 && _claims[i].rect.Contains(point))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Order is bottom to top: backgrounds first, then ordinary windows, then overlays; the
        /// last entry is the topmost.
        /// </summary>
        private static readonly List<(string key, Func<Vector2, bool> contains, Action draw, bool background, bool overlay)> _layers
            = new List<(string key, Func<Vector2, bool> contains, Action draw, bool background, bool overlay)>();
        private static readonly Dictionary<string, Func<bool>> _escClosers = new Dictionary<string, Func<bool>>();
        private static readonly List<(string key, Rect rect, int frame)> _claims = new List<(string key, Rect rect, int frame)>();

        /// True while the layer last gated is covered at the pointer by a layer above it.
        /// Widgets read this to skip hover-only drawing such as tooltips.
        public static bool PointerObscured { get; private set; }

        /// Lets windows outside the game menu (SkillsWindow) close on Esc too, which must not
        /// depend on GameMenuWindow knowing about them one by one.
        public static void SetEscCloser(string key, Func<bool> closer) => _escClosers[key] = closer;

        /// Closes the topmost Esc-closable window. Background panels are skipped, as are
        /// closers that return false.
        public static bool CloseTopmost()
        {
            // Walks from the top down, so the highest window with a closer that accepts is the one
            // that closes.
            for (int i = _layers.Count - 1; i >= 0; i--)
            {
                if (_layers[i].background || !_escClosers.TryGetValue(_layers[i].key, out Func<bool> closer) || closer == null)
                {
                    continue;
                }
                if (closer())
                {
                    return true;
                }
            }
            return false;
        }

        /// background: a panel drawn behind every other layer and never brought to front.
        /// overlay: a floating popup kept above every ordinary window.
        /// Ordinary windows are added above the other ordinary windows but below overlays.
        public static void RegisterLayer(
            string key,
            Func<Vector2, bool> contains,
            Action draw,
            bool background = false,
            bool overlay = false)
        {
            // Re-registering a key first removes the old entry and its Esc closer, so a key
            // appears at most once.
            UnregisterLayer(key);
            if (background)
            {
                // A new background goes above existing backgrounds but below the first
                // non-background layer.
                int at = _layers.FindIndex(l => !l.background);
                _layers.Insert(at < 0 ? _layers.Count : at, (key, contains, draw, true, false));
                return;
            }
            if (overlay)
            {
                _layers.Add((key, contains, draw, false, true));
                return;
            }
            // An ordinary window is inserted just below the first overlay, or at the end when
            // there are none.
            int atIndex = _layers.FindIndex(l => l.overlay);
            _layers.Insert(atIndex < 0 ? _layers.Count : atIndex, (key, contains, draw, false, false));
        }

        /// Key of the topmost layer that claims the given screen point, or null.
        public static string TopLayerAt(Vector2 point)
        {
            for (int i = _layers.Count - 1; i >= 0; i--)
            {
                if (Claims(i, point))
                {
                    return _layers[i].key;
                }
            }
            return null;
        }

        /// The live pointer position in IMGUI's coordinate space.
        ///
        /// Uses the input system rather than Event.current's frozen per-pass copy, falling back
        /// to the event when no mouse is present.
        public static Vector2 CursorNow()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                return Event.current == null ? Vector2.zero : Event.current.mousePosition;
            }
            Vector2 p = mouse.position.ReadValue();
            // The input system measures y upward from the bottom; IMGUI measures it downward from
            // the top, so y is flipped against the screen height.
            return new Vector2(p.x, Screen.height - p.y);
        }

        /// Redraws in registration order with the live cursor, restoring the pass's own
        /// event afterward so nothing downstream of this pass sees the mutated one.
        public static void DrawLayers()
        {
            StampLiveCursor();
            // A copy is iterated because a draw callback may register, unregister or bring layers
            // to front mid-pass.
            foreach (var l in _layers.ToArray())
            {
                _drawing = l.key;
                try { l.draw?.Invoke(); }
                catch (Exception ex) { Debug.LogException(ex); }
                finally { RestoreEvent(); }
            }
            _drawing = null;
            EndLayerPass();
        }

        /// Overwrites a repaint event's frozen position with the live cursor, so hover
        /// styles follow the pointer.
        public static void StampLiveCursor()
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.Repaint || Mouse.current == null)
            {
                return;
            }
            // Event.mousePosition is in the current matrix's coordinate space, while CursorNow
            // is already in screen space, so the position is written under the identity matrix.
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            e.mousePosition = CursorNow();
            GUI.matrix = saved;
        }

        public static void EndLayerPass()
        {
            RestoreEvent();
            PointerObscured = false;
            _drawing = null;
            // Claims older than one frame can no longer match in Claims, so they are dropped here
            // to keep the list short.
            _claims.RemoveAll(c => Time.frameCount - c.frame > 1);

            // Release the fake hot control used to suppress hover, so it does not leak past the pass.
            if (_hotFaked && GUIUtility.hotControl == HoverKiller)
            {
                GUIUtility.hotControl = 0;
                _hotFaked = false;
            }
        }

        public static void UnregisterLayer(string key)
        {
            _layers.RemoveAll(l => l.key == key);
            _escClosers.Remove(key);
        }

        public static void BringToFront(string key)
        {
            // Background layers stay at the bottom; an overlay is moved only within the top of the
            // list.
            int i = _layers.FindIndex(l => l.key == key);
            // Overlays (speech-bubble cards, chat popups) are pinned above every ordinary
            // window and never swapped with one -- click-to-front on the window a popup
            // happens to sit over must not push the popup behind the window underneath it.
            if (i < 0 || _layers[i].background)
            {
                return;
            }
            var layer = _layers[i];
            _layers.RemoveAt(i);
            // An overlay goes to the very top; an ordinary window goes just below the lowest
            // overlay.
            int next = layer.overlay ? -1 : _layers.FindIndex(l => l.overlay);
            _layers.Insert(next < 0 ? _layers.Count : next, layer);
        }

        private static bool CoveredAt(string key, Vector2 p)
        {
            // Only layers above key are checked: the search stops with false on reaching key
            // itself, and an unregistered key is checked against every layer.
            for (int i = _layers.Count - 1; i >= 0; i--)
            {
                if (_layers[i].key == key)
                {
                    return false;
                }
                if (Claims(i, p))
                {
                    return true;
                }
            }
            return false;
        }

        public static void LayerGate(string key, Event e, bool holdsMouse = false)
        {
            // Undoes a hide left by the previous gate in the same pass, so this window judges the
            // real event type.
            RestoreEvent();
            // A hover kill from an earlier gate is released first, so it cannot stay stuck
            // on a window that is no longer covered.
            if (_hotFaked && GUIUtility.hotControl == HoverKiller)
            {
                GUIUtility.hotControl = 0;
                _hotFaked = false;
            }
            int idx = _layers.FindIndex(l => l.key == key);
            if (idx < 0)
            {
                return; // never registered -- nothing to gate
            }
            bool covered = CoveredAt(key, e.mousePosition);
            PointerObscured = covered;
            bool mouseAction = e.type == EventType.MouseDown
                            || e.type == EventType.MouseUp
                            || e.type == EventType.ScrollWheel
                            || e.type == EventType.MouseMove
                            || e.type == EventType.MouseDrag;
            bool owns = Claims(idx, e.mousePosition);

            // Hidden only when the point is both inside this window and under a window above it;
            // holdsMouse lets a window mid-drag keep receiving the mouse even when covered.
            if (mouseAction && !holdsMouse && owns && covered)
            {
                HideEvent(e);
                return;
            }

            // A press this window owns and that was not hidden raises it, so clicking a window
            // brings it forward.
            if (e.type == EventType.MouseDown && owns)
            {
                BringToFront(key);
            }

            // While covered, park a fake hot control during repaint so none of this window's
            // widgets draw their hover style under the window above.
            if (e.type == EventType.Repaint && covered && GUIUtility.hotControl == 0)
            {
                GUIUtility.hotControl = HoverKiller;
                _hotFaked = true;
            }
        }

        private static bool _hotFaked;

        private static void HideEvent(Event e)
        {
            // Only the first hide is recorded, so a second call cannot overwrite the saved type
            // with Ignore.
            if (_hidden || e == null)
            {
                return;
            }
            _hiddenType = e.type;
            // Controls skip Ignore events; the real type is put back by RestoreEvent.
            e.type = EventType.Ignore;
            _hidden = true;
        }

        private static bool _hidden;
        private static EventType _hiddenType;

        public static void RestoreEvent()
        {
            if (!_hidden)
            {
                return;
            }
            _hidden = false;
            Event e = Event.current;
            // Put back only if the type is still Ignore; a control that used the event changed it,
            // and that must stand.
            if (e != null && e.type == EventType.Ignore)
            {
                e.type = _hiddenType;
            }
        }

        /// Returns true for a second drag or move event within the same frame, so a caller's
        /// drag handling runs at most once per frame.
        public static bool SkipRepeatedDrag(ref int lastDragFrame)
        {
            // Reads Event.current directly, so it must be called during an OnGUI pass.
            if (Event.current.type != EventType.MouseDrag && Event.current.type != EventType.MouseMove)
            {
                return false;
            }
            if (lastDragFrame == Time.frameCount)
            {
                return true;
            }
            lastDragFrame = Time.frameCount;
            return false;
        }

        /// True once the window's horizontal midpoint has been dragged past the left edge.
        public static bool DraggedHome(Rect rect) => rect.x + rect.width * 0.5f < 0f;

        /// Clamps a window onto the scaled screen rather than the physical one, keeping at
        /// least 60px of it on screen horizontally and its top within reach.
        public static void ClampToScreen(ref Rect rect)
        {
            Vector2 scaled = UISettings.ScaledScreen;
            // Worked example: width 200, scaled width 1280 gives x in [-140, 1220], leaving 60px
            // visible at either edge.
            rect.x = Mathf.Clamp(rect.x, -(rect.width - 60f), scaled.x - 60f);
            // Max guards against a scaled screen shorter than 20px giving an inverted range.
            rect.y = Mathf.Clamp(rect.y, 0f, Mathf.Max(0f, scaled.y - 20f));
        }
    }
}

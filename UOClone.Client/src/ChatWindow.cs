/*
 * Keeps a capped log of chat lines from the network and draws it as a movable, resizable panel
 * with channel filter tabs and an input box. Update runs every frame: while the client is
 * connected it binds the Mirror message handlers, opens or closes the input from keyboard and
 * mouse state, and carries on drags and resizes. DrawLayer runs through the registered GUI layer:
 * it renders the tabs, the filtered log and the input, and starts drags and resizes on mouse-down.
 * Both share the window rect, the input flags and frame stamps, which keep the Enter that opens
 * the input from also sending it. Sent or abandoned text goes into a short history that Up and
 * Down recall, and the rect is saved to UISettings when a move or resize ends.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.Shared;

namespace UOClone.Client
{
    /// <summary>
    /// In-game chat window: kept lines shown as a scrolling log with channel
    /// tabs and an input box. Enter opens the input.
    /// </summary>
    public sealed class ChatWindow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object; Capturing
        /// reads the input state through it.
        /// </summary>
        public static ChatWindow Instance { get; private set; }

        /// <summary>
        /// Holds at most MaxLines entries, oldest first, so trimming removes from the front.
        /// </summary>
        readonly List<Line> _lines = new List<Line>();
        /// <summary>
        /// Capped at MaxHistory. _historyIndex runs from 0 to _history.Count, where Count is the
        /// blank slot just past the newest entry.
        /// </summary>
        readonly List<string> _history = new List<string>();
        int _historyIndex = -1;
        /// <summary>
        /// A negative y makes DrawLayer call ResetPosition before drawing.
        /// </summary>
        Rect _rect = new Rect(12f, -1f, 460f, 190f);
        readonly WindowDrag _drag = new WindowDrag();
        string _input = "";
        Vector2 _scroll;
        bool _inputOpen;
        bool _focusPending;
        bool _caretToEnd;
        bool _scrollToBottom = true;
        /// <summary>
        /// Frame stamps compared with Time.frameCount. _closedFrame starts at -10 so the Enter
        /// check in Update passes from the first frame.
        /// </summary>
        int _openedFrame = -1;
        int _closedFrame = -10;
        /// <summary>
        /// Frame stamp passed to GuiWindows.SkipRepeatedDrag by DrawLayer.
        /// </summary>
        int _guiDragFrame = -1;
        /// <summary>
        /// Heights measured by the previous DrawLayer. AtBottom and the resize scroll correction
        /// use them, so between passes they describe the last drawn frame.
        /// </summary>
        float _lastContentHeight;
        float _lastViewHeight;
        bool _handlersBound;
        bool _resizing;
        /// <summary>
        /// Offset from the cursor to the window's bottom-right corner at grab time, so the corner
        /// does not jump to the cursor when a resize starts.
        /// </summary>
        Vector2 _resizeGrab;
        /// <summary>
        /// The selected filter. All shows every line and adds the channel name to each one.
        /// </summary>
        ChatChannel _tab;

        const int MaxLines = 400;
        const int MaxHistory = 30;
        const float TabHeight = 20f;
        const float InputHeight = 22f;
        const float GripSize = 14f;
        const float MinWidth = 320f;
        const float MinHeight = 110f;
        const string InputControl = "chatInput";

        /// <summary>
        /// Array order sets the left-to-right tab order, and DrawTabs splits the width by the array
        /// length.
        /// </summary>
        static readonly (ChatChannel channel, string label)[] Tabs =
        {
            (ChatChannel.All, "All"), (ChatChannel.Local, "Local"), (ChatChannel.Party, "Party"),
            (ChatChannel.Guild, "Guild"), (ChatChannel.Combat, "Combat"), (ChatChannel.System, "System"),
        };

        GUIStyle _lineStyle, _tabStyle, _inputStyle;

        void Awake()
        {
            Instance = this;
            useGUILayout = false;
            // Registers the hit test and draw callback under the key "chat"; OnDestroy unregisters
            // the same key.
            GuiWindows.RegisterLayer("chat", PointerOverWindow, DrawLayer);
            // A saved rect smaller than the minimums is grown here, matching the limits the resize
            // clamp enforces.
            _rect = UISettings.ChatRect;
            _rect.width = Mathf.Max(_rect.width, MinWidth);
            _rect.height = Mathf.Max(_rect.height, MinHeight);
        }

        void OnDestroy()
        {
            GuiWindows.UnregisterLayer("chat");
            if (Instance == this) Instance = null;
        }

        /// <summary>Layer hit test: true while connected and the point is over the window.</summary>
        public bool PointerOverWindow(Vector2 guiPoint) =>
            NetworkClient.active && _rect.Contains(guiPoint);

        public void ResetPosition()
        {
            // Places the window at the bottom-left at default size, keeping y at least 4. For
            // example, a scaled screen height of 720 gives y = 530.
            _rect = new Rect(0f, Mathf.Max(4f, UISettings.ScaledScreen.y - 190f), 460f, 190f);
            UISettings.ChatRect = _rect;
        }

        public void Write(ChatChannel channel, string text) => Write(channel, "", text);

        public void Write(ChatChannel channel, string speaker, string text)
        {
            // Null or empty text is dropped, but whitespace-only text is kept.
            if (string.IsNullOrEmpty(text)) return;
            // Read before adding, because AtBottom uses the last drawn heights. The log only
            // follows new lines if the reader was already at the bottom, so reading older lines is
            // not disturbed.
            bool wasAtBottom = AtBottom;
            _lines.Add(new Line(channel, speaker, text));
            // For example, 401 lines removes the single oldest entry.
            if (_lines.Count > MaxLines) _lines.RemoveRange(0, _lines.Count - MaxLines);
            if (wasAtBottom) _scrollToBottom = true;
        }

        /// <summary>
        /// True when the content fits in the view or is scrolled within 6 units of its end. With
        /// content 500 and view 150, that means scroll.y of 344 or more.
        /// </summary>
        bool AtBottom => _lastContentHeight <= _lastViewHeight
                         || _scroll.y >= _lastContentHeight - _lastViewHeight - 6f;

        void Update()
        {
            // Handlers are bound once per connection. Clearing the flag on disconnect lets a
            // reconnect bind them again; the log and open input are dropped at that point.
            if (NetworkClient.active && !_handlersBound)
            {
                NetworkClient.ReplaceHandler<ChatLineMsg>(OnChatLine);
                NetworkClient.ReplaceHandler<GameMessageMsg>(OnGameMessage);
                _handlersBound = true;
            }
            else if (!NetworkClient.active && _handlersBound)
            {
                _handlersBound = false;
                _inputOpen = false;
                _lines.Clear();
            }

            Mouse mouse = Mouse.current;
            // Measured in GUI coordinates, the same space as _rect, using UISettings.ToGui.
            bool clickedOutside = mouse != null && mouse.leftButton.wasPressedThisFrame
                                  && !_rect.Contains(UISettings.ToGui(mouse.position.ReadValue()));

            Keyboard keyboard = Keyboard.current;
            // With no keyboard device, Update ends here, so the drag and resize handling below
            // also waits.
            if (keyboard == null) return;
            // Enter is ignored within one frame of closing, so the key that sent a line cannot
            // reopen the input. For example, after a close at frame 100, Enter at 101 is ignored
            // (difference 1) and Enter at 102 opens it.
            if (!_inputOpen && !KeyboardGate.KeysBlocked() && Time.frameCount - _closedFrame > 1
                && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
            {
                _inputOpen = true;
                _focusPending = true;
                _openedFrame = Time.frameCount;
                // Starts history navigation at the blank slot, so the first Up recalls the newest
                // entry.
                _historyIndex = _history.Count;
            }
            else if (_inputOpen && keyboard.escapeKey.wasPressedThisFrame)
            {
                // Close the input and mark the press as consumed so it isn't
                // handled again elsewhere.
                CloseInput();
                GuiWindows.MarkEscapeConsumed();
            }
            // Only clicks outside the rect close the input; clicks inside are handled by
            // DrawLayer, which refocuses the input.
            if (_inputOpen && clickedOutside)
                CloseInput(); // typed text goes to history; the click stays with the world / WindowDrag

            if (_drag.Active && mouse != null)
            {
                // Releasing the button ends the drag and saves the rect. Otherwise the rect
                // follows the cursor through drag slot 0, the same slot DrawMoveHandle begins.
                if (!mouse.leftButton.isPressed) { _drag.End(); UISettings.ChatRect = _rect; }
                else _drag.Apply(0, ref _rect, UISettings.ToGui(mouse.position.ReadValue()));
            }
            if (_resizing && mouse != null)
            {
                if (!mouse.leftButton.isPressed)
                {
                    // After a resize, the log jumps to its newest line and the new size is saved.
                    _resizing = false; _scrollToBottom = true; UISettings.ChatRect = _rect;
                }
                else
                {
                    // Adding the grab offset turns the cursor into the intended corner. Width and
                    // height are clamped between the minimums and the distance to the screen edge.
                    // For example, with x=12 and a corner at 300, the width would be 288, which is
                    // raised to 320.
                    Vector2 cursor = UISettings.ToGui(mouse.position.ReadValue()) + _resizeGrab;
                    Vector2 screen = UISettings.ScaledScreen;
                    _rect.width = Mathf.Clamp(cursor.x - _rect.x, MinWidth, screen.x - _rect.x);
                    _rect.height = Mathf.Clamp(cursor.y - _rect.y, MinHeight, screen.y - _rect.y);
                }
            }
        }

        void OnChatLine(ChatLineMsg msg)
        {
            // The channel arrives as a number and is cast to the enum. A speakerNetId of 0 shows
            // no overhead bubble.
            ChatChannel channel = (ChatChannel)msg.channel;
            Write(channel, msg.speaker, msg.text);
            if (msg.speakerNetId != 0) OverheadChat.Show(msg.speakerNetId, msg.text);
        }

        void OnGameMessage(GameMessageMsg msg)
        {
            // Plain Server.SendMessage broadcasts arrive as channel 0; show them
            // under System so they stay visible while a channel tab is selected.
            ChatChannel channel = (ChatChannel)msg.channel;
            if (channel == ChatChannel.All) channel = ChatChannel.System;
            Write(channel, msg.speaker, msg.text);
        }

        void CloseInput()
        {
            string sent = _input.Trim(); // matches Send(), so ↑ history works for draft recovery
            _inputOpen = false;
            _closedFrame = Time.frameCount;
            _input = "";
            // Consecutive duplicates are skipped, so closing the same draft twice stores it once.
            if (sent.Length > 0 && (_history.Count == 0 || _history[_history.Count - 1] != sent))
            {
                _history.Add(sent);
                if (_history.Count > MaxHistory) _history.RemoveAt(0);
            }
            _historyIndex = _history.Count;
            GUIUtility.keyboardControl = 0; // release the GUI text field focus
        }

        void Send()
        {
            // The input closes and loses focus even when nothing is sent. Text that is empty after
            // trimming adds no history and sends no message.
            string text = _input.Trim();
            _input = "";
            _inputOpen = false;
            _closedFrame = Time.frameCount;
            GUIUtility.keyboardControl = 0;
            if (text.Length == 0) return;
            // Unlike CloseInput, this adds the line even when it repeats the previous entry.
            _history.Add(text);
            if (_history.Count > MaxHistory) _history.RemoveAt(0);
            _historyIndex = _history.Count;
            _scrollToBottom = true;
            if (NetworkClient.active) NetworkClient.Send(new ChatSayMsg { text = text });
        }

        public void DrawLayer()
        {
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame)) return; // one drag = one GUI pass
            UISettings.BeginScaledGui();
            // Called before the connection check, so it runs for every event even while the window
            // is hidden.
            GuiWindows.LayerGate("chat", Event.current);
            if (!NetworkClient.active) return;

            // Styles are built lazily here because GUI.skin can only be read during a GUI pass.
            if (_lineStyle == null)
                _lineStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, richText = false,
                    padding = new RectOffset(2, 2, 0, 0) };
            if (_tabStyle == null) _tabStyle = new GUIStyle(GUI.skin.button) { fontSize = 11 };
            if (_inputStyle == null)
            {
                _inputStyle = new GUIStyle(GUI.skin.textField) { fontSize = 13 };
                _inputStyle.normal.textColor = UISettings.TextColor(new Color(0.98f, 0.96f, 0.85f));
            }
            // Caret and selection colors are skin-level, not per-style.
            GUI.skin.settings.cursorColor = UISettings.TextColor(new Color(1f, 0.95f, 0.55f));
            GUI.skin.settings.cursorFlashSpeed = 1.4f; // GUI implementations may ignore this
            GUI.skin.settings.selectionColor = UISettings.TextColor(new Color(0.3f, 0.45f, 0.75f, 0.8f));

            // Reset runs before the clamp, so a window dragged home or never placed lands in its
            // default spot and is then kept on screen.
            if (_rect.y < 0f || GuiWindows.DraggedHome(_rect)) ResetPosition();
            GuiWindows.ClampToScreen(ref _rect);
            Event e = Event.current;

            float tabBottom = _rect.y + TabHeight;
            // The 26 units make room for the 22-unit input box plus its margins.
            float logHeight = _rect.height - TabHeight - (_inputOpen ? 26f : 0f);

            // Mouse events over the resize grip are hidden from the panel,
            // tabs, log and input until the grip itself handles them.
            bool overGrip = (e.type == EventType.MouseDown || e.type == EventType.MouseDrag
                             || e.type == EventType.MouseUp) && GripRect.Contains(e.mousePosition);
            // The real event type is restored after the input is drawn, so DrawMoveHandle and
            // DrawResizeGrip still see grip clicks.
            EventType saved = e.type;
            if (overGrip) e.type = EventType.Ignore;

            GuiWindows.Panel(_rect, new Color(0.07f, 0.07f, 0.08f, 0.92f), new Color(0.4f, 0.36f, 0.26f), 1f);
            DrawTabs(e);

            Rect logRect = new Rect(_rect.x + 4f, tabBottom + 2f, _rect.width - 8f, logHeight - 4f);
            // 18 units are kept free for the vertical scrollbar, so the line heights match the
            // wrapped width.
            float contentWidth = logRect.width - 18f;
            float contentHeight = 0f;
            // Channel labels appear only on the All tab, where lines from different channels mix.
            bool show = _tab == ChatChannel.All;
            // Same filter and text the content pass renders, computed once.
            List<Line> visible = new List<Line>();
            foreach (Line ln in _lines)
            {
                if (_tab != ChatChannel.All && ln.Channel != _tab) continue;
                visible.Add(ln);
                contentHeight += _lineStyle.CalcHeight(new GUIContent(ln.Render(show)), contentWidth);
            }
            // Keep the reading position when the log box changes size.
            if (_lastViewHeight > 0 && !Mathf.Approximately(logRect.height, _lastViewHeight))
                _scroll.y = Mathf.Clamp(_scroll.y + (_lastViewHeight - logRect.height),
                                        0f, Mathf.Max(0f, contentHeight - logRect.height));
            // Stored only after the correction above, which needs the old height. For example,
            // opening the input shrinks the view from 150 to 124, so scroll.y rises by 26 and the
            // bottom line stays in place.
            _lastContentHeight = contentHeight;
            _lastViewHeight = logRect.height;
            // With content 500 and view 146, scroll.y becomes 354, showing the last line.
            if (_scrollToBottom) { _scroll.y = Mathf.Max(0f, contentHeight - logRect.height); _scrollToBottom = false; }

            // The returned position includes any scrolling the user did this event, and is kept
            // for the next pass.
            _scroll = GUI.BeginScrollView(logRect, _scroll, new Rect(0f, 0f, contentWidth, contentHeight));
            float y = 0f;
            foreach (Line ln in visible)
            {
                string text = ln.Render(show);
                // Uses the same text and width as the total computed above, so the lines stack
                // exactly to contentHeight.
                float h = _lineStyle.CalcHeight(new GUIContent(text), contentWidth);
                // The style is shared by every line, so each line's color is set for its own label
                // and then restored.
                Color previous = _lineStyle.normal.textColor;
                _lineStyle.normal.textColor = UISettings.TextColor(ColorOf(ln.Channel)); // monitor UI filter
                GUI.Label(new Rect(0f, y, contentWidth, h), text, _lineStyle);
                _lineStyle.normal.textColor = previous;
                y += h;
            }
            GUI.EndScrollView();

            if (_inputOpen)
            {
                // A click elsewhere in the window gives focus back to the input.
                if (e.type == EventType.MouseDown && _rect.Contains(e.mousePosition)
                    && !InputRect.Contains(e.mousePosition)) _focusPending = true;
                DrawInput(e);
            }
            if (overGrip) e.type = saved;

            // Drawn last and after the grip masking is lifted, so their mouse-down checks see the
            // real event.
            DrawMoveHandle(e);
            DrawResizeGrip(e);
        }

        /// <summary>
        /// A top-right square, TabHeight wide, which DrawTabs leaves free.
        /// </summary>
        Rect MoveHandleRect => new Rect(_rect.xMax - TabHeight, _rect.y, TabHeight, TabHeight);

        Rect GripRect => new Rect(_rect.xMax - GripSize, _rect.yMax - GripSize, GripSize, GripSize);

        void DrawMoveHandle(Event e)
        {
            Rect handle = MoveHandleRect;
            GuiWindows.Fill(handle, new Color(0.2f, 0.18f, 0.14f));
            Color dash = new Color(0.72f, 0.66f, 0.48f);
            // Three horizontal 2-unit bars, 4 units apart.
            for (int i = 0; i < 3; i++)
                GuiWindows.Fill(new Rect(handle.x + 5f, handle.y + 6f + i * 4f, handle.width - 10f, 2f), dash);
            // Starts drag slot 0; Update moves the window until the button is released.
            if (e.type == EventType.MouseDown && e.button == 0 && handle.Contains(e.mousePosition))
            { _drag.Begin(0, e.mousePosition, _rect.position); e.Use(); }
        }

        void DrawResizeGrip(Event e)
        {
            Rect grip = GripRect;
            Color dot = new Color(0.72f, 0.66f, 0.48f);
            // The condition i + j < 3 draws a triangle of six dots in the corner.
            for (int i = 0; i < 3; i++)
                for (int j = 0; j + i < 3; j++)
                    GuiWindows.Fill(new Rect(grip.xMax - 4f - i * 4f, grip.yMax - 4f - j * 4f, 2f, 2f), dot);
            if (e.type == EventType.MouseDown && e.button == 0 && grip.Contains(e.mousePosition))
            {
                _resizing = true;
                // The offset is added back to the cursor in Update, so the corner keeps its
                // distance from the pointer.
                _resizeGrab = new Vector2(_rect.xMax, _rect.yMax) - e.mousePosition;
                e.Use();
            }
        }

        void DrawTabs(Event e)
        {
            // For example, a 460-wide window gives (460 - 20) / 6, about 73.3 units per tab.
            float width = (_rect.width - TabHeight) / Tabs.Length; // leave the move handle's corner
            for (int i = 0; i < Tabs.Length; i++)
            {
                Rect tab = new Rect(_rect.x + i * width, _rect.y, width, TabHeight);
                bool active = Tabs[i].channel == _tab;
                GuiWindows.Fill(tab, active ? new Color(0.26f, 0.24f, 0.18f) : new Color(0.13f, 0.12f, 0.11f));
                Color previous = _tabStyle.normal.textColor;
                GUI.Label(tab, Tabs[i].label, new GUIStyle(_tabStyle)
                {
                    normal = { textColor = UISettings.TextColor(active ? new Color(1f, 0.95f, 0.75f) : ColorOf(Tabs[i].channel)) },
                    alignment = TextAnchor.MiddleCenter,
                });
                _tabStyle.normal.textColor = previous;
                // Switching tabs jumps to the newest line and consumes the click.
                if (e.type == EventType.MouseDown && e.button == 0 && tab.Contains(e.mousePosition))
                { _tab = Tabs[i].channel; _scrollToBottom = true; e.Use(); }
            }
        }

        /// <summary>
        /// Stops GripSize short of the right edge so the resize grip stays clickable.
        /// </summary>
        Rect InputRect => new Rect(_rect.x + 4f, _rect.yMax - InputHeight - 3f, _rect.width - 8f - GripSize, InputHeight);

        void DrawInput(Event e)
        {
            Rect box = InputRect;

            // Up/Down recall sent lines while typing (shell-style).
            if (e.type == EventType.KeyDown && _history.Count > 0)
            {
                if (e.keyCode == KeyCode.UpArrow)
                {
                    // With three entries, starting at index 3, Up gives 2, 1, 0, 0. Down then
                    // climbs back to 3, which clears the box.
                    _historyIndex = Mathf.Max(0, _historyIndex - 1);
                    _input = _history[_historyIndex];
                    _caretToEnd = true; // next Repaint: caret after the recalled line
                    e.Use();
                }
                else if (e.keyCode == KeyCode.DownArrow)
                {
                    _historyIndex = Mathf.Min(_history.Count, _historyIndex + 1);
                    _input = _historyIndex >= _history.Count ? "" : _history[_historyIndex];
                    _caretToEnd = true; // next Repaint: caret after the recalled line
                    e.Use();
                }
            }

            // Only an event from a later frame than the one that opened the
            // input may submit, so the opening Enter doesn't send at once.
            if (e.type == EventType.KeyDown && Time.frameCount != _openedFrame
                && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            { Send(); e.Use(); return; }
            // The name ties this field to the GUI.FocusControl call below.
            GUI.SetNextControlName(InputControl);
            // Typing is capped at ChatServer.MaxLength characters.
            _input = GUI.TextField(box, _input, ChatServer.MaxLength, _inputStyle);
            // Focus and caret changes only act on Repaint.
            if (e.type != EventType.Repaint) return;
            // Caret moves wait for a later Repaint, after focus has taken effect.
            if (_focusPending) { GUI.FocusControl(InputControl); _focusPending = false; _caretToEnd = true; return; }
            // Recalled lines put the caret at the end (and reset the selection);
            // after a focus change this happens on the following Repaint.
            if (!_caretToEnd) return;
            MoveCaretToEnd();
            _caretToEnd = false;
        }

        static void MoveCaretToEnd()
        {
            // GetStateObject, not ActiveEditor: with context.TextInput false
            // (Synchronous-triggered, IME closed — our case) ActiveEditor is
            // an empty TextEditor whose caret ops are no-ops.
            (GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl) as TextEditor)
                ?.MoveTextEnd();
        }

        /// <summary>
        /// All, and any channel not listed, falls back to light grey.
        /// </summary>
        static Color ColorOf(ChatChannel channel)
        {
            switch (channel)
            {
                case ChatChannel.Local: return new Color(0.92f, 0.92f, 0.88f);
                case ChatChannel.Party: return new Color(0.55f, 0.85f, 1f);
                case ChatChannel.Guild: return new Color(0.55f, 0.95f, 0.6f);
                case ChatChannel.Combat: return new Color(1f, 0.7f, 0.45f);
                case ChatChannel.System: return new Color(0.98f, 0.85f, 0.5f);
                default: return new Color(0.85f, 0.85f, 0.85f);
            }
        }

        // ---------------- Debug mirrors ----------------

        public string DebugState()
        {
            // Counts lines per channel across the whole log, regardless of the selected tab.
            int total = _lines.Count;
            var perChannel = new Dictionary<ChatChannel, int>();
            foreach (Line ln in _lines)
                perChannel[ln.Channel] = perChannel.TryGetValue(ln.Channel, out int c) ? c + 1 : 1;
            var sb = new System.Text.StringBuilder($"tab={_tab} lines={total} input={_inputOpen} ");
            foreach (var kv in perChannel) sb.Append($"{kv.Key}:{kv.Value} ");
            return sb.ToString();
        }

        public string DebugLast(ChatChannel channel)
        {
            // Searches from the newest line. All matches any line and includes its channel label,
            // as the All tab does.
            for (int i = _lines.Count - 1; i >= 0; i--)
                if (channel == ChatChannel.All || _lines[i].Channel == channel)
                    return _lines[i].Render(channel == ChatChannel.All);
            return "(none)";
        }

        /// <summary>
        /// Each line is stamped once with the local clock as HH:mm:ss when created, so the shown
        /// time is when the line arrived.
        /// </summary>
        readonly struct Line
        {
            public readonly ChatChannel Channel;
            public readonly string Time;
            public readonly string Speaker;
            public readonly string Text;
            /// <summary>
            /// A null speaker becomes empty, so Render can check its length without a null test.
            /// </summary>
            public Line(ChatChannel channel, string speaker, string text)
            { Channel = channel; Time = System.DateTime.Now.ToString("HH:mm:ss"); Speaker = speaker ?? ""; Text = text; }

            public string Render(bool showChannel)
            {
                // The speaker prefix is left out when empty, as for the two-argument Write.
                string who = Speaker.Length > 0 ? Speaker + ": " : "";
                // With labels, a line reads "[HH:mm:ss] [Party] speaker: text"; without them, the
                // channel bracket is dropped.
                return showChannel ? $"[{Time}] [{Channel}] {who}{Text}" : $"[{Time}] {who}{Text}";
            }
        }

        /// <summary>True while chat input is being typed.</summary>
        public static bool Capturing => Instance != null && Instance._inputOpen;
    }
}

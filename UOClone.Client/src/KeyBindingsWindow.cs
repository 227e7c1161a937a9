/*
 * Draws a two-tab rebinding window (keys for game actions, chords for macros) as a GUI layer
 * registered with GuiWindows, while Update does the key capture. A click on a bind button in
 * DrawLayer sets the shared capture state: _isListening and _listening for an action,
 * _listeningMacro for a macro, plus the static Capturing flag that KeyboardGate reads to block
 * other keyboard use. The next Update that sees a key or chord passes it to Bind or BindMacro.
 * Those check HotkeyRegistry for conflicts and either bind at once or raise a HotkeyConflictPrompt
 * owned by "keybinds". StopListening then clears all three fields together, and hiding the window
 * also cancels capture and any prompt it owns.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UOClone.Client
{
    /// <summary>In-game rebinding UI for actions and macros. While a button is being bound,
    /// keystrokes belong to the capture until a key is pressed.</summary>
    public sealed class KeyBindingsWindow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this instance, so a
        /// newer instance is not wiped out by an older one being destroyed.
        /// </summary>
        public static KeyBindingsWindow Instance { get; private set; }
        /// <summary>
        /// True from a bind-button click until StopListening; it is static so KeyboardGate can read
        /// it without holding an instance.
        /// </summary>
        public static bool Capturing { get; private set; }
        public bool Visible { get; private set; }

        /// <summary>
        /// Starts at (120, 80), the same spot ResetPosition uses; DrawLayer recomputes the height
        /// on every draw.
        /// </summary>
        Rect _rect = new Rect(120, 80, Width, 0); // height sizes to fit the rows
        readonly WindowDrag _drag = new WindowDrag();
        /// <summary>
        /// Frame marker that GuiWindows.SkipRepeatedDrag reads and updates by ref; -1 before any
        /// draw.
        /// </summary>
        int _guiDragFrame = -1;

        const float Width = 470;
        const float RowHeight = 24;
        const float MacroRowHeight = 38; // two lines: name, then steps
        const float HeaderHeight = 20;   // category heading row on the Keys tab
        const float TitleHeight = 22;    // the drag handle, top of the window
        const float TabHeight = 24;

        /// <summary>
        /// Array order sets both the row order and the heading order; VisibleRows attaches each
        /// title to the first action of its group that is shown.
        /// </summary>
        static readonly (string Title, GameAction[] Actions)[] Categories =
        {
            ("Movement", new[] { GameAction.MoveUp, GameAction.MoveRight, GameAction.MoveDown, GameAction.MoveLeft,
                                 GameAction.WalkModifier }),
            ("Combat & targeting", new[] { GameAction.ToggleWarMode, GameAction.ClearTarget,
                                 GameAction.NearbyHostileBars, GameAction.Resurrect }),
            ("UI", new[] { GameAction.ToggleBackpack, GameAction.TogglePaperdoll, GameAction.ToggleSpellbook,
                                 GameAction.ToggleMinimap, GameAction.ToggleHelp, GameAction.ToggleOptions,
                                 GameAction.ToggleKeyBindings, GameAction.ToggleBarAnchors,
                                 GameAction.ToggleAdminPanel }),
            ("Misc", new[] { GameAction.SplitStackModifier, GameAction.ZoomModifier, GameAction.ShowItemNames }),
        };

        // Keys binds one key to one action. Macros hands that key over to a whole list of
        // actions: pressing it runs everything listed, in order.
        int _tab;                     // 0 = Keys, 1 = Macros
        /// <summary>
        /// -1 means no macro capture; Update tests &gt;= 0, so valid macro ids are non-negative.
        /// </summary>
        int _listeningMacro = -1;     // macro whose chord is being captured
        /// <summary>
        /// Meaningful only while _isListening is true.
        /// </summary>
        GameAction _listening;
        bool _isListening;
        GUIStyle _label, _title, _button, _note, _header, _stepsStyle, _tabStyle, _deleteStyle;

        void Awake()
        {
            Instance = this;
            // The window places everything with explicit Rects, so Unity's GUILayout pass is
            // switched off for this behaviour.
            useGUILayout = false;
            GuiWindows.RegisterLayer("keybinds", PointerOverWindow, DrawLayer);
            // Returns true only when it actually closed the window; while hidden it returns false,
            // so it does not claim the Escape press.
            GuiWindows.SetEscCloser("keybinds", () =>
            {
                if (!Visible) return false;
                Toggle();
                return true;
            });
        }

        void OnDestroy()
        {
            GuiWindows.UnregisterLayer("keybinds");
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Brings the window to the front only when opening it.
        /// </summary>
        public void Toggle()
        {
            Visible = !Visible;
            if (Visible) GuiWindows.BringToFront("keybinds");
        }

        /// <summary>
        /// Always opens the window rather than toggling it, and lands on the Macros tab.
        /// </summary>
        public void ShowMacrosTab()
        {
            Visible = true;
            _tab = 1;
            GuiWindows.BringToFront("keybinds");
        }
        /// <summary>
        /// guiPoint must be in GUI space, the same space as _rect (Update converts the mouse
        /// position with UISettings.ToGui).
        /// </summary>
        public bool PointerOverWindow(Vector2 guiPoint) => Visible && _rect.Contains(guiPoint);

        void Update()
        {
            if (!Visible)
            {
                // Runs every frame while hidden, so Capturing cannot stay true after the window
                // closes by Close, right-click or Escape.
                StopListening();
                // Closing the window mid-prompt leaves no way to answer it (Escape belongs to
                // the closed window). The prompt was raised from here, so it is torn down here.
                HotkeyConflictPrompt.CancelIfOwner("keybinds");
                return;
            }
            var mouse = Mouse.current;
            // A drag lasts while the left button is held; the first frame it is released ends the
            // drag.
            if (_drag.Active && mouse != null)
            {
                if (!mouse.leftButton.isPressed) _drag.End();
                else _drag.Apply(0, ref _rect, UISettings.ToGui(mouse.position.ReadValue()));
            }
            // With no keyboard there is nothing to capture, though the drag above still ran.
            if (Keyboard.current == null) return;

            // Macro capture is checked first and always returns, so in the same frame it never
            // falls through into action capture.
            if (_listeningMacro >= 0)
            {
                // Escape cancels the chord capture instead of becoming part of it, and the press
                // is marked consumed.
                if (Keyboard.current.escapeKey.wasPressedThisFrame)
                {
                    GuiWindows.MarkEscapeConsumed();
                    StopListening();
                    return;
                }
                // When no chord is read this frame, capture stays open and the check repeats on
                // the next Update.
                if (SpellHotkeys.TryReadChord(out var mChord))
                {
                    BindMacro(_listeningMacro, mChord);
                    StopListening();
                }
                return;
            }

            if (!_isListening) return;
            // Capture the first key pressed this frame. Escape cancels instead of binding.
            foreach (var k in Keyboard.current.allKeys)
            {
                // "First" means first in allKeys enumeration order among the keys pressed this
                // frame, not first in time.
                if (k.wasPressedThisFrame)
                {
                    // Escape is never bound to an action; it only ends the capture.
                    if (k.keyCode != Key.Escape) Bind(_listening, k.keyCode);
                    else GuiWindows.MarkEscapeConsumed();
                    StopListening();
                    break;
                }
            }
        }

        /// <summary>Binds a free key at once; a key that is already held is only taken after
        /// the player agrees to overwrite.</summary>
        static void Bind(GameAction action, Key key)
        {
            // Conflicts lists the other bindings already holding this key; an empty list means the
            // key is free.
            var conflicts = HotkeyRegistry.Conflicts(action, key);
            if (conflicts.Count == 0)
            {
                KeyBindings.Set(action, key);
                return;
            }
            // The prompt is tagged "keybinds" so Update can cancel it through CancelIfOwner when
            // the window hides; the closures keep the conflict list as it was when asked.
            HotkeyConflictPrompt.Ask(
                $"{KeyBindings.KeyName(key)} is already mapped to {HotkeyRegistry.Names(conflicts)}."
                + " Overwrite?",
                "keybinds",
                () =>
                {
                    // Every holder is unbound before Set, so after an overwrite the key has a
                    // single owner.
                    foreach (var c in conflicts) c.Unbind();
                    KeyBindings.Set(action, key);
                },
                () => NetHotkeys.Flash("Key unchanged."));
        }

        /// <summary>Puts a macro's chord back to its default; if another binding holds that
        /// chord, the reset fails and says who holds it.</summary>
        static void ResetMacroChord(int macroId)
        {
            // Unlike a manual bind there is no overwrite prompt here: when the default chord is
            // held elsewhere, the reset is refused and reported.
            var chord = Macros.DefaultChordOf(macroId);
            var conflicts = HotkeyRegistry.Conflicts(macroId, chord);
            if (conflicts.Count == 0)
            {
                Macros.SetChord(macroId, chord);
                return;
            }
            var message = $"Reset for \"{Macros.LabelOf(macroId)}\" failed: "
                + $"{HotkeyRegistry.Names(conflicts)} holds its default key {chord}.";
            // The chat line is written only when a chat window exists; the flash message is shown
            // either way.
            if (ChatWindow.Instance != null)
                ChatWindow.Instance.Write(Server.ChatChannel.System, message);
            NetHotkeys.Flash(message);
        }

        /// <summary>
        /// Same flow as Bind, but for a macro chord and Macros.SetChord.
        /// </summary>
        static void BindMacro(int macroId, SpellChord chord)
        {
            var conflicts = HotkeyRegistry.Conflicts(macroId, chord);
            if (conflicts.Count == 0)
            {
                Macros.SetChord(macroId, chord);
                return;
            }
            HotkeyConflictPrompt.Ask(
                $"{chord} is already mapped to {HotkeyRegistry.Names(conflicts)}. Overwrite?",
                "keybinds",
                () =>
                {
                    foreach (var c in conflicts) c.Unbind();
                    Macros.SetChord(macroId, chord);
                },
                () => NetHotkeys.Flash("Key unchanged."));
        }

        /// <summary>
        /// Clears both capture kinds at once; bind buttons call this before starting a new capture,
        /// so only one capture is ever active.
        /// </summary>
        void StopListening()
        {
            _isListening = false;
            _listeningMacro = -1;
            Capturing = false;
        }

        /// <summary>Back to the default spot (title-bar double-click).</summary>
        public void ResetPosition() => _rect = new Rect(120, 80, Width, _rect.height);

        /// <summary>Puts one action's key back to its default; if another binding holds that
        /// key, the reset fails and says who holds it.</summary>
        static void ResetOne(GameAction action)
        {
            // Null means the default key was free and has been restored; otherwise it holds the
            // name of the binding that keeps the key.
            string offender = HotkeyRegistry.TryResetToDefault(action);
            if (offender == null) return;
            var msg = $"Reset for \"{KeyBindings.LabelOf(action)}\" failed: "
                      + $"{offender} holds its default key {KeyBindings.KeyName(KeyBindings.DefaultOf(action))}.";
            if (ChatWindow.Instance != null)
                ChatWindow.Instance.Write(Server.ChatChannel.System, msg);
            NetHotkeys.Flash(msg);
        }

        void EnsureStyles()
        {
            // Built lazily on the first draw because GUI.skin is only usable inside GUI calls; a
            // non-null _label means every style has been built.
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label) { fontSize = 12 };
                _title = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
                _button = new GUIStyle(GUI.skin.button) { fontSize = 12 };
                _tabStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
                _header = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11, fontStyle = FontStyle.Bold,
                    normal = { textColor = UISettings.TextColor(new Color(0.8f, 0.68f, 0.4f)) },
                });
                _stepsStyle = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 10,
                    normal = { textColor = UISettings.TextColor(new Color(0.62f, 0.6f, 0.55f)) },
                });
                _note = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11,
                    normal = { textColor = UISettings.TextColor(new Color(0.85f, 0.72f, 0.42f)) },
                });
                _deleteStyle = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 11,
                    normal = { textColor = UISettings.TextColor(new Color(0.95f, 0.5f, 0.45f)) },
                    hover = { textColor = UISettings.TextColor(new Color(1f, 0.6f, 0.55f)) },
                };
            }
        }

        /// <summary>The action rows as the window draws them, category headings included.
        /// Admin-only actions are present only for staff characters.</summary>
        List<(string Category, GameAction Action)> VisibleRows()
        {
            // Read on every draw, so rows appear or vanish as soon as staff status changes.
            bool staff = PaperdollWindow.LocalIsStaff;
            var rows = new List<(string, GameAction)>();
            foreach (var (title, actions) in Categories)
            {
                bool first = true;
                foreach (var action in actions)
                {
                    // A hidden action leaves first true, so the heading moves to the next visible
                    // action, and a group with no visible action gets no heading at all.
                    if (KeyBindings.IsStaffOnly(action) && !staff) continue;
                    rows.Add((first ? title : null, action));
                    first = false;
                }
            }
            return rows;
        }

        public void DrawLayer()
        {
            // Skips the whole draw when GuiWindows reports a repeated drag for this frame.
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame)) return;
            UISettings.BeginScaledGui();
            // Called before the Visible check, so the layer gate sees the event even while the
            // window is hidden.
            GuiWindows.LayerGate("keybinds", Event.current);
            if (!Visible) return;
            EnsureStyles();
            Event e = Event.current;

            var rows = VisibleRows();
            var macros = Macros.All;

            // The first action whose default key another binding holds, noted below the rows.
            GameAction? lost = null;
            string lostTo = null;
            // Checked only on the Keys tab, and only the first lost action found is noted.
            if (_tab == 0)
                foreach (var (_, action) in rows)
                {
                    var heldBy = HotkeyRegistry.DefaultHeldBy(action);
                    if (heldBy == null) continue;
                    lost = action;
                    lostTo = heldBy;
                    break;
                }
            float noteHeight = lost.HasValue ? HeaderHeight : 0;

            // The window's height fits the rows of the open tab.
            float keysHeight = _tab == 0 ? (CountHeaders(rows) * HeaderHeight + rows.Count * RowHeight) : 26f + macros.Count * MacroRowHeight;
            _rect.height = 52f + keysHeight + 44f + noteHeight;
            if (GuiWindows.DraggedHome(_rect)) ResetPosition();
            GuiWindows.ClampToScreen(ref _rect);
            // A right-click inside the window closes it before anything is drawn.
            if (GuiWindows.ConsumeRightClick(_rect))
            {
                Visible = false;
                return;
            }

            GuiWindows.Panel(_rect, new Color(0.14f, 0.13f, 0.11f), new Color(0.48f, 0.42f, 0.28f), 1);
            GuiWindows.Fill(new Rect(_rect.x + 1, _rect.y + 1, _rect.width - 2, TitleHeight), new Color(0.26f, 0.22f, 0.16f));
            GUI.Label(new Rect(_rect.x, _rect.y + 2, _rect.width, TitleHeight), "Key Bindings", _title);

            // y is a cursor moving down the window; each tab drawer returns y below its last row.
            float y = _rect.y + TitleHeight + 4;
            // Tab boxes are HeaderHeight (20) tall but are spaced by TabHeight, which leaves a
            // small gap.
            DrawTab(0, "Keys", new Rect(_rect.x + 8, y, 90, HeaderHeight), e);
            DrawTab(1, "Macros", new Rect(_rect.x + 102, y, 90, HeaderHeight), e);
            y += TabHeight + 2;

            y = _tab == 0 ? DrawKeysTab(e, y, rows) : DrawMacrosTab(e, y, macros);

            if (lost.HasValue)
            {
                GUI.Label(new Rect(_rect.x + 10, y, 450, 18),
                          $"\"{KeyBindings.LabelOf(lost.Value)}\" is unbound: {KeyBindings.KeyName(KeyBindings.DefaultOf(lost.Value))} belongs to {lostTo}.", _note);
                y += noteHeight;
            }
            // The Button call comes first, so the button is still drawn while a conflict prompt
            // captures; the click is just ignored. After the keys reset, macro chords that now
            // clash with an action key are unbound, and the count picks the singular or plural
            // message.
            if (_tab == 0 && GuiWindows.Button(new Rect(_rect.x + 10, y + 4, 120, 24), "Restore defaults", _button) && !HotkeyConflictPrompt.Capturing)
            {
                KeyBindings.ResetToDefaults();
                int unboundCount = HotkeyRegistry.UnbindChordsClashingWithActions();
                if (unboundCount > 0)
                    NetHotkeys.Flash(unboundCount == 1
                        ? "1 hotkey was unbound: its key belongs to an action again."
                        : $"{unboundCount} hotkeys were unbound: their keys belong to actions again.");
            }
            // Close only hides the window; the next Update tears down any capture or prompt.
            if (GuiWindows.Button(new Rect(_rect.x + Width - 90, y + 4, 78, 24), "Close", _button)) Visible = false;

            // Clicks on tabs and buttons have already been used by this point, so only clicks on
            // bare window area reach here: a right-click closes the window, and a left-click
            // within the top 22 pixels starts a drag.
            if (e.type == EventType.MouseDown && _rect.Contains(e.mousePosition))
            {
                if (e.button == 1) { Visible = false; e.Use(); return; }
                if (e.button == 0 && e.mousePosition.y - _rect.y <= TitleHeight)
                {
                    _drag.Begin(0, e.mousePosition, _rect.position);
                    e.Use();
                }
            }
        }

        /// <summary>
        /// Counts non-null headings, which equals the number of categories with at least one
        /// visible action.
        /// </summary>
        static int CountHeaders(List<(string Category, GameAction Action)> rows)
        {
            int n = 0;
            foreach (var (category, _) in rows) if (category != null) n++;
            return n;
        }

        void DrawTab(int index, string label, Rect rect, Event e)
        {
            bool active = _tab == index;
            GuiWindows.Fill(rect, active ? new Color(0.32f, 0.27f, 0.18f) : new Color(0.18f, 0.16f, 0.13f));
            GuiWindows.Outline(rect, new Color(0.48f, 0.42f, 0.28f), 1);
            GUI.Label(rect, label, _tabStyle);
            // Switching tabs stops any capture, so a row on the hidden tab cannot keep listening.
            if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition))
            {
                _tab = index;
                StopListening();
                e.Use();
            }
        }

        /// <summary>Keys tab: one row per action under its category heading, with buttons to
        /// bind, clear and reset its key.</summary>
        float DrawKeysTab(Event e, float y, List<(string Category, GameAction Action)> rows)
        {
            // Read once per draw: while a conflict prompt is open, every button on this tab is
            // drawn but does nothing.
            bool capturing = HotkeyConflictPrompt.Capturing;
            foreach (var (category, action) in rows)
            {
                if (category != null)
                {
                    GUI.Label(new Rect(_rect.x + 8, y + 2, 200, HeaderHeight),
                              category.ToUpper(), _header);
                    y += HeaderHeight;
                }
                GUI.Label(new Rect(_rect.x + 16, y, 200, RowHeight), KeyBindings.LabelOf(action), _label);
                // Only the row being captured shows the prompt text; the others show their current
                // key.
                string label = (_isListening && _listening == action)
                    ? "press a key..."
                    : KeyBindings.Display(action);
                if (GuiWindows.Button(new Rect(_rect.x + Width - 250, y + 1, 118, HeaderHeight), label, _button)
                    && !capturing)
                {
                    // Clears any macro capture before starting this one, so Update never sees both
                    // kinds active.
                    StopListening();
                    _isListening = true;
                    _listening = action;
                    Capturing = true;
                }
                if (GuiWindows.Button(new Rect(_rect.x + Width - 126, y + 1, 56, HeaderHeight), "Clear", _button) && !capturing)
                    KeyBindings.Clear(action);
                if (GuiWindows.Button(new Rect(_rect.x + Width - 66, y + 1, 56, HeaderHeight), "Reset", _button) && !capturing)
                    ResetOne(action);
                y += RowHeight;
            }
            return y;
        }

        /// <summary>Macros tab: a short name over the steps it runs, with the chord button
        /// beside it. Clear frees the key; "..." opens the step builder.</summary>
        float DrawMacrosTab(Event e, float y, IReadOnlyList<MacroDef> macros)
        {
            bool capturing = HotkeyConflictPrompt.Capturing;

            // A one-line hint, and the button that opens the builder for a new macro.
            GUI.Label(new Rect(_rect.x + 10, y + 2, 250, HeaderHeight),
                      "One key press runs the whole list.", _stepsStyle);
            if (GuiWindows.Button(new Rect(_rect.x + Width - 90, y, 78, TitleHeight),
                                  "Create", _button) && !capturing)
                MacroBuilderWindow.OpenFor(-1);
            y += TabHeight + 2;

            // Holds at most one id per draw; -1 means nothing was clicked.
            int pendingDelete = -1;
            for (int i = 0; i < macros.Count; i++)
            {
                var macro = macros[i];
                if (macro.BuiltIn)
                    GUI.Label(new Rect(_rect.x + 8, y + 10, 14, 16), "*", _note);
                GUI.Label(GuiWindows.TextFits(new Rect(_rect.x + TitleHeight, y + 2, 200, 17), _label, macro.Name),
                          macro.Name, _label);
                string summary = macro.StepsSummary();
                GUI.Label(GuiWindows.TextFits(new Rect(_rect.x + TitleHeight, y + HeaderHeight, 236, 15), _stepsStyle, summary),
                          summary, _stepsStyle);

                // Compared by macro id, not by position in the list.
                string label = (_listeningMacro == macro.Id)
                    ? "press keys..." : Macros.DisplayChord(macro.Id);
                if (GuiWindows.Button(new Rect(_rect.x + Width - 210, y + 5, 96, HeaderHeight), label, _button)
                    && !capturing)
                {
                    StopListening();
                    _listeningMacro = macro.Id;
                    Capturing = true;
                }
                if (GuiWindows.Button(new Rect(_rect.x + Width - 110, y + 5, 46, HeaderHeight), "Clear", _button) && !capturing)
                    Macros.ClearChord(macro.Id);
                // Built-in macros get no builder or delete button; Reset appears only when the
                // macro has a bound default chord.
                if (macro.BuiltIn)
                {
                    // Built-in macros get their chord back one at a time, as actions do.
                    if (Macros.DefaultChordOf(macro.Id).IsBound
                        && GuiWindows.Button(new Rect(_rect.x + Width - 60, y + 5, 50, HeaderHeight), "Reset", _button)
                        && !capturing)
                        ResetMacroChord(macro.Id);
                }
                else
                {
                    // The builder opens with the macro's id, while Create above passes -1.
                    if (GuiWindows.Button(new Rect(_rect.x + Width - 60, y + 5, 24, HeaderHeight), "...", _button) && !capturing)
                        MacroBuilderWindow.OpenFor(macro.Id);
                    if (GuiWindows.Button(new Rect(_rect.x + Width - 33, y + 5, TitleHeight, HeaderHeight), "x", _deleteStyle) && !capturing)
                        pendingDelete = macro.Id;
                }
                y += MacroRowHeight;
            }
            // Deleted after the loop: the list must not change under the loop reading it.
            if (pendingDelete >= 0)
            {
                // The name is read before Delete so the message can still name the macro, and the
                // message is flashed only when Delete reports success.
                string name = Macros.LabelOf(pendingDelete);
                if (Macros.Delete(pendingDelete))
                    NetHotkeys.Flash($"Macro deleted: {name}.");
            }
            return y;
        }
    }
}

/*
 * Provides an in-game window for building and editing macros, a player that runs a macro's steps
 * over time, the step value type with its text encoding, and the macro definition itself. OpenFor
 * copies an existing macro's steps (from Macros.Get) into a working list. Draw, registered as a
 * GuiWindows layer, edits that list on every GUI event. TrySave passes the result to
 * Macros.SaveMacro. MacroRunner.Run takes a macro's step list, and each later Tick sends at most
 * one step's network message, spaced by a fixed gap; LastTarget steps wait for the spell target
 * cursor. MacroStep.Serialize and TryParse turn steps into strings and back, and SanitizeText
 * keeps '|' and ';' out of Say text.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UOClone.Server;
using UOClone.Shared;

namespace UOClone.Client
{
    /// <summary>
    /// All window state is static, so there is only one builder at a time: OpenFor resets it, and
    /// Draw reads and writes it on every GUI event.
    /// </summary>
    public static class MacroBuilderWindow
    {
        private const float Width = 380f, TitleHeight = 22f, RowHeight = 24f, RowGap = 4f,
            ErrorHeight = 16f, DividerHeight = 6f, StepRowHeight = 20f;

        private const int StepRowsShown = 7;
        /// <summary>
        /// 7 rows × 20 px + 4 = 144 px, which holds seven step rows plus the 2 px inset on each
        /// side of the scroll view.
        /// </summary>
        private const float ListHeight = StepRowsShown * StepRowHeight + 4f;
        private const float ButtonRow = 26f;

        /// <summary>
        /// The width is fixed here; the height stays 0 until Draw sets it from DerivedHeight.
        /// </summary>
        private static Rect _rect = new Rect(0f, 0f, Width, 0f);
        /// <summary>
        /// True while either of the window's two text fields has keyboard focus; Draw recomputes it
        /// on Layout and Repaint events.
        /// </summary>
        public static bool Capturing { get; private set; }
        public static bool Open { get; private set; }

        /// <summary>
        /// Builds two parallel arrays once, sorted by display name, so a dropdown index _skill
        /// picks both _skillNames[_skill] and _skillIds[_skill]. Draw calls it before the skill
        /// dropdown can be drawn.
        /// </summary>
        private static void EnsureSkillList()
        {
            if (_skillNames != null)
                return;
            var entries = new List<(string Name, SkillName Id)>();
            foreach (SkillName skill in SkillNames.Usable)
                entries.Add((SkillNames.Display(skill), skill));
            // Ordinal comparison sorts by character code, so uppercase names sort before lowercase
            // ones.
            entries.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
            _skillNames = new string[entries.Count];
            _skillIds = new SkillName[entries.Count];
            for (var i = 0; i < entries.Count; i++)
            {
                _skillNames[i] = entries[i].Name;
                _skillIds[i] = entries[i].Id;
            }
        }

        private static bool _registered;

        /// <summary>
        /// Runs only on the first OpenFor. The Esc closer returns false while the window is closed
        /// and true after it has closed it.
        /// </summary>
        private static void EnsureRegistered()
        {
            if (_registered)
                return;
            _registered = true;
            GuiWindows.RegisterLayer("macrobuilder", Covers, Draw, false);
            GuiWindows.SetEscCloser("macrobuilder", () =>
            {
                if (!Open)
                    return false;
                Close();
                return true;
            });
        }

        /// <summary>
        /// Hit test for the layer: it matches only while the window is open and the point lies
        /// inside its current rect.
        /// </summary>
        private static bool Covers(Vector2 point) => Open && _rect.Contains(point);

        /// <summary>
        /// -1 means a new macro; the value is passed as-is to Macros.SaveMacro.
        /// </summary>
        private static int _editingId = -1;
        private static string _name = "";
        /// <summary>
        /// Working copy of the steps. MacroStep is a struct, so AddRange copies the values and
        /// edits here leave the edited MacroDef's list alone until Save.
        /// </summary>
        private static readonly List<MacroStep> _steps = new List<MacroStep>();
        /// <summary>
        /// -1 means no row is selected; Replace refuses to act in that case.
        /// </summary>
        private static int _sel = -1;
        private static Vector2 _scroll;
        private static bool _dragging;
        private static Vector2 _dragOffset;
        private static string _error = "";
        private static readonly AdminUI.Dropdown _actionDrop = new AdminUI.Dropdown();
        private static readonly AdminUI.Dropdown _skillDrop = new AdminUI.Dropdown();
        /// <summary>
        /// DerivedHeight, Draw and CurrentStep test the values 2 (Use skill) and 3 (Say) directly,
        /// so the order of ActionNames must stay as it is.
        /// </summary>
        private static int _action; // index into ActionNames
        private static int _skill; // index into _skillNames
        private static string[] _skillNames;
        private static SkillName[] _skillIds;
        private static readonly string[] ActionNames = { "Use last item", "Last target", "Use skill", "Say" };

        private static string _sayText = "";

        /// <summary>
        /// Resets the name, steps, selection, scroll and both dropdowns. _action, _skill and
        /// _sayText are kept, so the last chosen action carries over to the next opening.
        /// </summary>
        public static void OpenFor(int editId)
        {
            EnsureRegistered();
            Open = true;
            _editingId = editId;
            _error = "";
            _sel = -1;
            _scroll = Vector2.zero;
            _actionDrop.Open = false;
            _skillDrop.Open = false;
            _steps.Clear();
            // A negative id starts an empty macro, and a null result also leaves the name blank.
            MacroDef editing = editId >= 0 ? Macros.Get(editId) : null;
            _name = editing?.Name ?? "";
            if (editing != null)
                _steps.AddRange(editing.Steps);
            // derived height is computed each frame; centre it on open
            Vector2 screen = UISettings.ScaledScreen;
            // Centres horizontally and uses 360 px as the vertical estimate, since the real height
            // is only set in Draw. For example, a 1280×720 scaled screen places the window at
            // (450, 180).
            _rect.position = new Vector2((screen.x - Width) / 2f, (screen.y - 360f) / 2f);
            GuiWindows.BringToFront("macrobuilder");
        }

        /// <summary>
        /// Keeps the name and steps in memory; the next OpenFor clears them.
        /// </summary>
        public static void Close()
        {
            Open = false;
            Capturing = false;
            _dragging = false;
        }

        // Height is derived each frame: title bar + name row + action row
        // + the skill / "Say" text row (only when that action is active)
        // + add/replace buttons + error line + divider + step strip + button row.
        private static float DerivedHeight()
        {
            // Adds up to 326 px with no extra row: 30 + 28 + 28 + 30 + 16 + 6 + 152 + 36. With the
            // skill or Say row it is 354 px. The y steps in Draw follow the same sequence, so both
            // must change together.
            return TitleHeight + RowGap + 4f                            // title bar
                   + RowHeight + RowGap                                 // name
                   + RowHeight + RowGap                                 // action row
                   + (_action == 2 || _action == 3 ? RowHeight + RowGap : 0f) // skill dropdown / Say text
                   + TitleHeight + RowGap + 4f                          // add / replace buttons
                   + ErrorHeight
                   + DividerHeight
                   + ListHeight + 8f
                   + ButtonRow + 10f;
        }

        private static GUIStyle _title, _label, _field, _button, _row, _errorStyle, _deleteStyle;

        /// <summary>
        /// GUI.skin can only be read during OnGUI, which is why the styles are built lazily from
        /// Draw rather than when the class loads.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_title == null)
                _title = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            if (_label == null)
                _label = new GUIStyle(GUI.skin.label) { fontSize = 12 };
            if (_field == null)
                _field = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft };
            if (_button == null)
                _button = new GUIStyle(GUI.skin.button) { fontSize = 12 };
            if (_row == null)
                _row = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
#pragma warning disable 0618
            if (_errorStyle == null)
                _errorStyle = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11,
                    normal = { textColor = UISettings.TextColor(new Color(0.9f, 0.55f, 0.50f)) },
                });
#pragma warning restore 0618
            if (_deleteStyle == null)
                _deleteStyle = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 11,
                    normal = { textColor = UISettings.TextColor(new Color(0.95f, 0.50f, 0.45f)) },
                    hover = { textColor = UISettings.TextColor(new Color(1f, 0.6f, 0.55f)) },
                };
        }

        /// <summary>
        /// Order matters on each GUI event. The layer gate comes first. Dragging and right-click
        /// are handled before any widget, so they can take the event. The dropdown list is drawn
        /// last, so it sits above the other widgets and gets the restored mouse event.
        /// </summary>
        private static void Draw()
        {
            UISettings.BeginScaledGui();
            // Runs before the Open check, so it runs even while the window is closed.
            GuiWindows.LayerGate("macrobuilder", Event.current, false);
            if (!Open)
                return;
            EnsureStyles();
            EnsureSkillList();
            Event e = Event.current;

            // The height is set before clamping, so ClampToScreen works with this frame's size,
            // which changes when the skill or Say row appears.
            _rect.height = DerivedHeight();
            GuiWindows.ClampToScreen(ref _rect);

            // Title-bar drag (capturing mousedown calls Use so the world won't
            // treat it as a click).
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                Rect titleBar = new Rect(_rect.x, _rect.y, _rect.width, TitleHeight);
                if (titleBar.Contains(e.mousePosition))
                {
                    _dragging = true;
                    // Keeps the grab point under the cursor; grabbing the title 30 px from the
                    // left edge keeps the edge 30 px left of the mouse while dragging.
                    _dragOffset = e.mousePosition - _rect.position;
                    e.Use();
                }
            }

            if (_dragging)
            {
                if (e.type == EventType.MouseDrag)
                {
                    _rect.position = e.mousePosition - _dragOffset;
                    e.Use();
                }
                else if (e.type == EventType.MouseUp || e.type == EventType.Ignore)
                {
                    // The drag also ends on an Ignore event, so it cannot stay active when the
                    // release is not delivered as MouseUp.
                    _dragging = false;
                }
            }

            // A right-click inside the window closes it and skips drawing for the rest of this
            // event.
            if (GuiWindows.ConsumeRightClick(_rect))
            {
                Close();
                return;
            }

            // Mouse-event hide for the open dropdown list so a click that lands
            // on a sibling widget doesn't fight with the OnGUI dispatch order.
            bool hideMouse = false;
            // The original type is saved so it can be put back before the dropdown list draws.
            // While the event is Ignore, widgets under the open list do not react to the click.
            EventType savedType = e.type;
            if (AdminUI.IsMouseEvent(e.type)
                && ((_actionDrop.Open && _actionDrop.ListRect.Contains(e.mousePosition))
                    || (_skillDrop.Open && _skillDrop.ListRect.Contains(e.mousePosition))))
            {
                hideMouse = true;
                e.type = EventType.Ignore;
            }

            GuiWindows.Panel(_rect, new Color(0.14f, 0.13f, 0.11f), new Color(0.48f, 0.42f, 0.28f));
            GuiWindows.Fill(new Rect(_rect.x + 1f, _rect.y + 1f, _rect.width - 2f, TitleHeight),
                new Color(0.26f, 0.22f, 0.16f));
            GUI.Label(new Rect(_rect.x, _rect.y + 2f, _rect.width, TitleHeight),
                _editingId >= 0 ? "Edit Macro" : "New Macro", _title);

            float y = _rect.y + TitleHeight + RowGap + 4f;
            float inputX = _rect.x + 12f + 62f;
            float inputW = _rect.width - 12f - 12f - 62f;

            // ---- Name ----
            GUI.Label(new Rect(_rect.x + 12f, y, 62f, RowHeight), "Name", _label);
            GUI.SetNextControlName("macro.name");
            _name = GUI.TextField(new Rect(inputX, y + 1f, inputW, RowHeight - 3f), _name, 40);
            y += RowHeight + RowGap;

            // ---- Action dropdown ----
            GUI.Label(new Rect(_rect.x + 12f, y, 62f, RowHeight), "Action", _label);
            Rect actionRect = new Rect(inputX, y + 1f, inputW, RowHeight - 3f);
            _actionDrop.DrawButton(actionRect, ActionNames[_action], _field, _button);
            if (_actionDrop.Open)
                _skillDrop.Open = false;
            y += RowHeight + RowGap;

            // ---- Skill dropdown (only when Action == Use skill) ----
            Rect skillRect = default;
            if (_action == 2)
            {
                GUI.Label(new Rect(_rect.x + 12f, y, 62f, RowHeight), "Skill", _label);
                skillRect = new Rect(inputX, y + 1f, inputW, RowHeight - 3f);
                // _skill only changes through the skill list's DrawList result, which keeps it a
                // valid index into _skillNames.
                _skillDrop.DrawButton(skillRect, _skillNames[_skill], _field, _button);
                if (_skillDrop.Open)
                    _actionDrop.Open = false;
                y += RowHeight + RowGap;
            }
            else if (_action == 3) // Say
            {
                GUI.Label(new Rect(_rect.x + 12f, y, 62f, RowHeight), "Text", _label);
                GUI.SetNextControlName("macro.say");
                _sayText = GUI.TextField(new Rect(inputX, y + 1f, inputW, RowHeight - 3f), _sayText, 60);
                y += RowHeight + RowGap;
            }

            // ---- Add / Replace buttons + error ----
            // Two buttons, anchored right above the Steps strip.
            float buttonY = y;
            float btnGap = 6f;
            float btnW = 70f;
            float replaceW = 74f;
            float groupW = btnW + replaceW + btnGap;
            float addX = _rect.xMax - 12f - groupW;
            // Add appends the current step and selects it, so a following Replace targets the new
            // row.
            if (GuiWindows.Button(new Rect(addX, buttonY, btnW, TitleHeight), "Add", _button))
            {
                // "Say" steps with no text are a typo, not a deliberate empty
                // message, so refuse them here with a plain message.
                if (_action == 3 && MacroStep.SanitizeText(_sayText).Length == 0)
                {
                    _error = "Type what to say first.";
                }
                else
                {
                    _steps.Add(CurrentStep());
                    _sel = _steps.Count - 1;
                    _error = "";
                }
            }
            // Replace overwrites the selected step in place and keeps its position in the list.
            if (GuiWindows.Button(new Rect(addX + btnW + btnGap, buttonY, replaceW, TitleHeight), "Replace", _button))
            {
                // Same guard as Add - an empty Say step is refused.
                if (_action == 3 && MacroStep.SanitizeText(_sayText).Length == 0)
                    _error = "Type what to say first.";
                else if (_sel >= 0 && _sel < _steps.Count)
                {
                    _steps[_sel] = CurrentStep();
                    _error = "";
                }
                else
                    _error = "Select a step to replace first.";
            }
            y += TitleHeight + RowGap + 4f;
            // The error label is drawn every frame, even when empty; y - 4 pulls it up under the
            // buttons.
            GUI.Label(new Rect(_rect.x + 12f, y - 4f, _rect.width - 24f, ErrorHeight), _error, _errorStyle);
            y += ErrorHeight;

            // ---- Divider ----
            GuiWindows.Fill(new Rect(_rect.x + 8f, y, _rect.width - 16f, 1f), new Color(0.48f, 0.42f, 0.28f));
            y += DividerHeight;

            // ---- Step strip ----
            DrawSteps(e, y);
            y += ListHeight + 8f;

            // ---- Save / Cancel ----
            if (GuiWindows.Button(new Rect(_rect.x + 12f, y, 78f, TitleHeight), "Cancel", _button))
                Close();
            if (GuiWindows.Button(new Rect(_rect.xMax - 12f - 78f, y, 78f, TitleHeight), "Save", _button))
                TrySave();

            // ESC while focus is in a text box here cancels just the text edit.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && Capturing)
            {
                GUI.FocusControl(null);
                Capturing = false;
                GuiWindows.MarkEscapeConsumed();
                e.Use();
            }

            // Track focus so callers can stand down while a box here is being
            // typed into.
            if (e.type == EventType.Repaint || e.type == EventType.Layout)
            {
                string focused = GUI.GetNameOfFocusedControl();
                Capturing = Open && (focused == "macro.name" || focused == "macro.say");
            }

            // Restored before the lists draw, so the open list itself receives the mouse event
            // that was hidden from the widgets below it.
            if (hideMouse)
                e.type = savedType;

            // Draw list last so it sits on top of step rows + buttons.
            if (_actionDrop.Open)
            {
                // Four entries × 17 px + 6 = 74 px, placed 1 px below the action button.
                Rect listRect = new Rect(actionRect.x, actionRect.yMax + 1f, actionRect.width,
                    ActionNames.Length * 17f + 6f);
                int idx = _actionDrop.DrawList(listRect, ActionNames, _button);
                if (idx >= 0)
                    _action = idx;
            }
            else if (_skillDrop.Open && _action == 2)
            {
                // The list box is 10 × 17 + 6 = 176 px tall, no matter how many skills exist.
                const int skillsShown = 10;
                Rect listRect = new Rect(skillRect.x, skillRect.yMax + 1f, skillRect.width,
                    skillsShown * 17f + 6f);
                int idx = _skillDrop.DrawList(listRect, _skillNames, _button);
                if (idx >= 0)
                    _skill = idx;
            }
        }

        /// <summary>
        /// Maps the action index to a step; the default branch covers index 2 (Use skill). Say text
        /// is sanitized here, so the stored text matches what TryParse would rebuild from the
        /// serialized form.
        /// </summary>
        private static MacroStep CurrentStep()
        {
            switch (_action)
            {
                case 0: return new MacroStep(MacroStepKind.UseLastItem);
                case 1: return new MacroStep(MacroStepKind.LastTarget);
                case 3: return new MacroStep(MacroStepKind.Say, text: MacroStep.SanitizeText(_sayText));
                default: return new MacroStep(MacroStepKind.UseSkill, skill: _skillIds[_skill]);
            }
        }

        /// <summary>
        /// Clicks on the row buttons are only recorded inside the loop and applied after
        /// EndScrollView, so the list is never changed while its rows are being drawn.
        /// </summary>
        private static void DrawSteps(Event e, float top)
        {
            // Bordered frame around the strip.
            Rect outer = new Rect(_rect.x + 8f, top, _rect.width - 16f, ListHeight);
            GuiWindows.Fill(outer, new Color(0.10f, 0.095f, 0.08f));
            GuiWindows.Outline(outer, new Color(0.35f, 0.31f, 0.22f));

            if (_steps.Count == 0)
            {
                GUI.Label(new Rect(outer.x, outer.y + (ListHeight - 18f) / 2f, outer.width, 18f),
                    "no steps yet — pick an action and Add",
                    new GUIStyle(_row) { alignment = TextAnchor.MiddleCenter });
                return;
            }

            Rect viewRect = new Rect(outer.x + 2f, outer.y + 2f, outer.width - 4f, outer.height - 4f);
            // Inner scroll viewport leaves room for the scrollbar when needed.
            bool needsScroll = _steps.Count * StepRowHeight > viewRect.height;
            float innerW = viewRect.width - (needsScroll ? 16f : 0f);
            Rect viewport = new Rect(0f, 0f, innerW, _steps.Count * StepRowHeight);
            _scroll = GUI.BeginScrollView(viewRect, _scroll, viewport);

            int reorderDelta = 0;
            int reorderIdx = -1;
            int deleteIdx = -1;
            for (int i = 0; i < _steps.Count; i++)
            {
                Rect row = new Rect(0f, i * StepRowHeight, innerW, StepRowHeight);
                if (i == _sel)
                    GuiWindows.Fill(row, new Color(0.32f, 0.27f, 0.18f));

                // Index badge (1-based).
                Rect indexRect = new Rect(row.x + 4f, row.y, StepRowHeight, StepRowHeight);
                GUI.Label(indexRect, (i + 1).ToString(), _row);

                // Text starts 26 px in (the ButtonRow value), past the index badge, and leaves 62
                // px on the right for the three buttons.
                Rect textRect = new Rect(row.x + ButtonRow, row.y, innerW - ButtonRow - 62f, StepRowHeight);
                GUI.Label(textRect, _steps[i].Label, _row);

                // [^ v x] right-side buttons.
                if (GuiWindows.Button(new Rect(innerW - 60f, row.y + 1f, 18f, StepRowHeight - 2f), "^", _button)
                    && i > 0)
                {
                    reorderDelta = -1;
                    reorderIdx = i;
                }
                if (GuiWindows.Button(new Rect(innerW - 40f, row.y + 1f, 18f, StepRowHeight - 2f), "v", _button)
                    && i < _steps.Count - 1)
                {
                    reorderDelta = 1;
                    reorderIdx = i;
                }
                if (GuiWindows.Button(new Rect(innerW - StepRowHeight, row.y + 1f, 18f, StepRowHeight - 2f), "x", _deleteStyle))
                    deleteIdx = i;

                // Row select (the buttons above already consumed their own
                // click which is fine).
                if (e.type == EventType.MouseDown && e.button == 0 && row.Contains(e.mousePosition))
                {
                    _sel = i;
                    e.Use();
                }
            }
            GUI.EndScrollView();

            // When both a delete and a move are clicked in one pass, the delete wins. The
            // selection is clamped afterwards: with 3 steps and row 2 selected, deleting row 2
            // leaves 2 steps and selects row 1, and an empty list gives -1. Deleting a row above
            // the selection leaves the index unchanged, so the highlight moves to the next step.
            if (deleteIdx >= 0)
            {
                _steps.RemoveAt(deleteIdx);
                if (_sel >= _steps.Count)
                    _sel = _steps.Count - 1;
            }
            else if (reorderDelta != 0)
            {
                // The bounds checks on ^ and v keep target inside the list; the selection follows
                // the moved step.
                int target = reorderIdx + reorderDelta;
                (_steps[reorderIdx], _steps[target]) = (_steps[target], _steps[reorderIdx]);
                _sel = target;
            }
        }

        /// <summary>
        /// Requires a trimmed, non-empty name and at least one step, otherwise it shows the error
        /// and the window stays open. On success the working list itself is passed to
        /// Macros.SaveMacro.
        /// </summary>
        private static void TrySave()
        {
            string cleanName = (_name ?? "").Trim();
            if (cleanName.Length == 0)
            {
                _error = "A name is required.";
                return;
            }
            if (_steps.Count == 0)
            {
                _error = "Add at least one step.";
                return;
            }
            MacroDef saved = Macros.SaveMacro(_editingId, cleanName, _steps);
            Close();
            // Take the user from the builder straight to the place where the
            // new macro can actually be bound to a key.
            KeyBindingsWindow.Instance?.ShowMacrosTab();
            // Uses the name of the returned MacroDef, not the local trimmed copy.
            NetHotkeys.Flash($"Macro saved: {saved.Name}. Bind it a key on the Macros tab.");
        }
    }

    // Plays back a macro's steps one at a time. UseLastItem, UseSkill and Say
    // are fire-and-forget messages. LastTarget repeats the open target cursor;
    // when the cursor isn't open yet, the runner waits up to 2 s for it to
    // appear before giving up. Steps are spaced 200 ms apart.
    public static class MacroRunner
    {
        private const double StepGapSeconds = 0.2;
        private const double CursorWaitSeconds = 2.0;

        /// <summary>
        /// A null list means idle; Running and every early return in Tick depend on this.
        /// </summary>
        private static List<MacroStep> _steps;
        private static int _index;
        /// <summary>
        /// Time when the next step may run, in unscaled seconds.
        /// </summary>
        private static double _nextAt;
        /// <summary>
        /// Deadline for the cursor to appear; it only applies while _waitingCursor is set.
        /// </summary>
        private static double _waitUntil;
        private static bool _waitingCursor;
        private static string _name = "";

        public static bool Running => _steps != null;

        /// <summary>
        /// Ignores null or empty macros and any call while another macro is running, so runs are
        /// never queued. It keeps a reference to macro.Steps, not a copy. Because _nextAt is 0, the
        /// first step fires on the next Tick.
        /// </summary>
        public static void Run(MacroDef macro)
        {
            if (macro == null || macro.Steps.Count == 0)
                return;
            if (Running)
                return;
            _steps = macro.Steps;
            _name = macro.Name;
            _index = 0;
            _nextAt = 0;
            _waitingCursor = false;
        }

        public static void Stop()
        {
            _steps = null;
            _waitingCursor = false;
        }

        /// <summary>
        /// Has to be called repeatedly to make progress. It stops the run when the network client
        /// is inactive, and it uses unscaled time, so the time scale does not stretch the step
        /// gaps.
        /// </summary>
        public static void Tick()
        {
            if (_steps == null)
                return;
            if (!NetworkClient.active)
            {
                Stop();
                return;
            }
            double now = Time.unscaledTimeAsDouble;

            SpellTargetCursor cursor = SpellTargetCursor.Instance;
            // While waiting, the step gap is skipped: the target repeats as soon as the cursor
            // becomes active.
            if (_waitingCursor)
            {
                // Paused mid-step on a cursor; either it shows up and we repeat
                // the target, or we time out and the user sees why.
                if (cursor != null && cursor.Active)
                {
                    cursor.RepeatLast();
                    _waitingCursor = false;
                    Advance(now);
                }
                else if (now >= _waitUntil)
                {
                    NetHotkeys.Flash($"{_name}: nothing asked for a target.");
                    Stop();
                }
                return;
            }

            if (now < _nextAt)
                return;

            // _index is always in range here, because Advance stops the run once it passes the
            // last step.
            MacroStep step = _steps[_index];
            switch (step.Kind)
            {
                case MacroStepKind.UseLastItem:
                    NetworkClient.Send(new UseLastMsg());
                    Advance(now);
                    break;
                case MacroStepKind.UseSkill:
                    // The skill enum value is sent as a single byte.
                    NetworkClient.Send(new UseSkillMsg { skill = (byte)step.Skill });
                    Advance(now);
                    break;
                case MacroStepKind.Say:
                    // Same message as typing into the chat bar; never send an
                    // empty one.
                    if (!string.IsNullOrEmpty(step.Text))
                        NetworkClient.Send(new ChatSayMsg { text = step.Text });
                    Advance(now);
                    break;
                case MacroStepKind.LastTarget:
                    // If the cursor is already active the target repeats at once; otherwise the
                    // wait starts. For example, a step due at t = 10.2 with no cursor gives up at
                    // t = 12.2.
                    if (cursor != null && cursor.Active)
                    {
                        cursor.RepeatLast();
                        Advance(now);
                    }
                    else
                    {
                        _waitingCursor = true;
                        _waitUntil = now + CursorWaitSeconds;
                    }
                    break;
            }
        }

        /// <summary>
        /// A three-step macro reaches _index 3 after its last step, and 3 &gt;= 3 stops the run.
        /// The null check covers a Stop that happened before this call.
        /// </summary>
        private static void Advance(double now)
        {
            _index++;
            if (_steps == null || _index >= _steps.Count)
            {
                Stop();
                return;
            }
            _nextAt = now + StepGapSeconds;
        }
    }

    /// <summary>
    /// Immutable value type, so lists of steps copy values rather than sharing them.
    /// </summary>
    public readonly struct MacroStep
    {
        public readonly MacroStepKind Kind;
        public readonly SkillName Skill;     // for UseSkill
        public readonly string Text;         // for Say

        /// <summary>
        /// Skill is only used by UseSkill steps and Text only by Say steps; null text is stored as
        /// an empty string.
        /// </summary>
        public MacroStep(MacroStepKind kind, SkillName skill = (SkillName)0, string text = "")
        {
            Kind = kind;
            Skill = skill;
            Text = text ?? "";
        }

        // What's actually delivered to the server, after normalisation.
        public static string SanitizeText(string text)
        {
            // '|' and ';' are not allowed inside the text, so anything parsed
            // back out is exactly what would have been typed.
            return (text ?? "").Replace('|', '/').Replace(';', ',').Trim();
        }

        // Compact summary for the step-list display.
        public string Label => Kind switch
        {
            MacroStepKind.UseLastItem => "Use last item",
            MacroStepKind.LastTarget => "Last target",
            MacroStepKind.Say => $"Say \"{Text}\"",
            _ => $"Use skill — {SkillNames.Display(Skill)}",
        };

        // Compact registry encoding: "UseLastItem" / "LastTarget" / "UseSkill:Name" / "Say:text".
        public string Serialize() => Kind switch
        {
            MacroStepKind.UseSkill => $"UseSkill:{Skill}",
            MacroStepKind.Say => $"Say:{Text}",
            _ => Kind.ToString(),
        };

        /// <summary>
        /// Inverse of Serialize. Splitting on the first colon keeps later colons in Say text, so
        /// "Say:a:b" gives the text "a:b". A payload kind with an empty or invalid payload fails,
        /// and so does a bare "UseSkill" or "Say".
        /// </summary>
        public static bool TryParse(string text, out MacroStep step)
        {
            // An out parameter must be assigned before any return false.
            step = default;
            int colon = text.IndexOf(':');
            if (colon > 0)
            {
                string left = text.Substring(0, colon);
                string right = text.Substring(colon + 1);
                if (left == nameof(MacroStepKind.UseSkill)
                    && Enum.TryParse(right, out SkillName skill))
                {
                    step = new MacroStep(MacroStepKind.UseSkill, skill: skill);
                    return true;
                }
                if (left == nameof(MacroStepKind.Say) && right.Length > 0)
                {
                    step = new MacroStep(MacroStepKind.Say, text: SanitizeText(right));
                    return true;
                }
                return false;
            }
            if (!Enum.TryParse(text, out MacroStepKind parsed)
                || parsed == MacroStepKind.UseSkill || parsed == MacroStepKind.Say)
                return false;
            step = new MacroStep(parsed);
            return true;
        }
    }

    public sealed class MacroDef
    {
        /// <summary>
        /// The id that the builder's OpenFor hands to Macros.Get.
        /// </summary>
        public int Id;
        public string Name = "";
        public List<MacroStep> Steps = new List<MacroStep>();
        public bool BuiltIn;
        public SpellChord Chord;

        // Human-readable joined summary for list rows (e.g. "Use last item → Last target").
        public string StepsSummary()
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < Steps.Count; i++)
            {
                // The separator goes before every step except the first, so two steps read "A  →
                // B" and an empty list gives "".
                if (i > 0) sb.Append("  →  ");
                sb.Append(Steps[i].Label);
            }
            return sb.ToString();
        }
    }
}

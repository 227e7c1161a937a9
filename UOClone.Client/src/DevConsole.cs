using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.Shared;

namespace UOClone.Client
{
    /// Backquote developer console for staff. Typed commands go raw to the
    /// server and its replies are printed here; command, stat, skill and NPC
    /// names get completion suggestions.
    public sealed class DevConsole : MonoBehaviour
    {
        public static DevConsole Instance { get; private set; }

        // Completion suggestions: greyed rows the user is free to ignore.
        // Command names and NPC names come from complete catalogs; commands
        // whose arguments have no catalog of possible values get none.
        //
        // Accepted with Tab, with Enter once a row has been browsed to, or by
        // clicking a row; a plain Enter still submits what was typed.
        static readonly string[] Commands = { "admin", "give", "godmode", "heal", "help", "kill", "mana", "setskill", "spawn", "stam", "stat", "stuck", "summon", "tele", "where" };
        static readonly string[] StatNames = { "str", "dex", "int" };
        static readonly string[] SkillNames = System.Enum.GetNames(typeof(SkillName));

        const int MaxLines = 200;
        const float Height = 220;
        const string ControlName = "devConsoleInput";
        const int MaxSuggestionRows = 8;

        readonly List<string> _lines = new();
        readonly List<string> _history = new();
        int _historyIndex = -1;
        string _input = "";
        readonly List<string> _suggestions = new();
        int _suggestIndex = -1;
        Vector2 _scroll;
        bool _handlersBound;
        bool _focusPending;
        int _guiDragFrame = -1;
        GUIStyle _line, _prompt, _suggestion;

        // Which fixed list the current input's LAST token should draw from, if
        // any: command names for the first token, a known set for the
        // subcommands that take one (stat <str|dex|int>, setskill/skill
        // <skill>), and NPC names from the shared NPC catalog for summon and
        // spawn.
        //
        // Freeform arguments have no sensible fixed list and get none (null
        // here): a guessed set sharing a prefix with what is being typed
        // would complete the wrong string.
        static string[] SuggestionSource(string[] tokens)
        {
            // An empty first token, as with blank input, gets no command list, so the dropdown
            // doesn't open on an empty prompt.
            if (tokens.Length == 1)
                return tokens[0].Length > 0 ? Commands : null;
            // Only the first argument of a subcommand is completed; a third token or later gets
            // nothing.
            if (tokens.Length != 2)
                return null;
            switch (tokens[0].ToLowerInvariant())
            {
                case "stat": return StatNames;
                case "setskill":
                case "skill": return SkillNames;
                case "summon":
                case "spawn": return NpcCatalog.Names;
                default: return null;
            }
        }

        void RebuildSuggestions()
        {
            // Runs every GUI event, so the list is only rebuilt when the text actually changed;
            // clearing _suggestedFor forces a rebuild.
            if (_input == _suggestedFor)
                return;
            _suggestedFor = _input;
            _suggestions.Clear();
            _suggestIndex = -1;
            // Split on single spaces, so a trailing space yields an empty last token and every
            // entry of the source list matches it.
            var tokens = _input.TrimStart().Split(' ');
            var source = SuggestionSource(tokens);
            if (source == null)
                return;
            string prefix = tokens[tokens.Length - 1];
            foreach (var name in source)
                if (name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                    _suggestions.Add(name);
            // Nothing to suggest when the only match is exactly what was typed.
            if (_suggestions.Count == 1 && string.Equals(_suggestions[0], prefix, System.StringComparison.OrdinalIgnoreCase))
                _suggestions.Clear();
        }

        void AcceptSuggestion(int index)
        {
            if (index < 0 || index >= _suggestions.Count)
                return;
            // Replaces only the last token; the trailing space starts the next argument, which
            // closes the list until more is typed.
            int cut = _input.LastIndexOf(' ');
            _input = (cut < 0 ? "" : _input.Substring(0, cut + 1)) + _suggestions[index] + " ";
            _suggestedFor = null;
            // GUI.TextField caches its own TextEditor per control id — writing
            // _input alone leaves the field displaying (and committing) its own
            // stale internal copy on the next frame — so push the new text
            // through the editor directly too, caret to end.
            PushInputToEditor();
        }

        void PushInputToEditor()
        {
            var editor = GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl) as TextEditor;
            if (editor != null)
            {
                editor.text = _input;
                editor.MoveTextEnd();
            }
        }

        public bool Visible { get; private set; }

        public static bool Capturing => Instance != null && Instance.Visible;

        void Awake()
        {
            Instance = this;
            useGUILayout = false;
            GuiWindows.RegisterLayer("console", PointerOverWindow, DrawLayer);
        }

        void OnDestroy()
        {
            GuiWindows.UnregisterLayer("console");
            if (Instance == this)
                Instance = null;
        }

        void Update()
        {
            // Handler is bound once per connection and rebound after a reconnect; losing the
            // connection also hides the console.
            if (NetworkClient.active && !_handlersBound)
            {
                NetworkClient.ReplaceHandler<DevReplyMsg>(OnReply);
                _handlersBound = true;
            }
            else if (!NetworkClient.active && _handlersBound)
            {
                _handlersBound = false;
                Visible = false;
            }

            var kb = Keyboard.current;
            if (kb == null)
                return;

            // Staff only, and not while another window has claimed the keyboard.
            if (kb.backquoteKey.wasPressedThisFrame && PaperdollWindow.LocalIsStaff
                && !KeyboardGate.KeysBlocked("console"))
            {
                Visible = !Visible;
                if (Visible)
                {
                    _input = "";
                    _suggestedFor = null;
                    _suggestions.Clear();
                    // One past the newest entry, so the first Up recalls the latest command.
                    _historyIndex = _history.Count;
                    _focusPending = true;
                    if (_lines.Count == 0)
                        Write("Developer console. Type 'help'. Backquote closes.");
                }
            }
            if (Visible && kb.escapeKey.wasPressedThisFrame)
                Visible = false;
        }

        void OnReply(DevReplyMsg msg)
        {
            Write(msg.text);
        }

        public void Write(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            _lines.Add(text);
            // Keeps the newest 200 lines; older ones are dropped from the front.
            if (_lines.Count > MaxLines)
                _lines.RemoveRange(0, _lines.Count - MaxLines);
            // Scroll view clamps this to the bottom, so new output is always shown.
            _scroll.y = float.MaxValue;
        }

        // Only `admin` is handled here; everything else goes raw for the
        // server to parse itself.
        void Submit()
        {
            string text = _input.Trim();
            _input = "";
            if (text.Length == 0)
                return;
            Write("> " + text);
            _history.Add(text);
            _historyIndex = _history.Count;

            // Typing `admin` opens the GM panel rather than being sent on.
            // Staff-gated: anyone else gets the usual unknown-command reply.
            if (text.Equals("admin", System.StringComparison.OrdinalIgnoreCase))
            {
                // Checked again here because Visible can outlive a change of staff status.
                if (!PaperdollWindow.LocalIsStaff)
                {
                    Write("unknown command 'admin' — try help");
                    return;
                }
                AdminPanel.Open();
                Write("Admin panel opened. Commands lists the tools.");
                return;
            }

            if (NetworkClient.active)
                NetworkClient.Send(new DevCommandMsg { text = text });
            else
                Write("not connected.");
        }

        /// The console strip across the top of the screen, plus the
        /// suggestion dropdown while it shows.
        public bool PointerOverWindow(Vector2 guiPoint)
        {
            if (!Visible)
                return false;
            var rect = new Rect(0, 0, UISettings.ScaledScreen.x, Height);
            // The dropdown is a sibling of the console rather than inside it,
            // so it must report its own footprint too or clicking one of its
            // rows would fall through to whatever lies beneath.
            return rect.Contains(guiPoint) || (_suggestions.Count > 0 && _dropdownRect.Contains(guiPoint));
        }

        public void DrawLayer()
        {
            // Drawn each GUI event; the layer gate runs even while hidden so the layer stays
            // registered with GuiWindows input routing.
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame))
                return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("console", Event.current, false);
            if (!Visible)
                return;
            if (_line == null)
                _line = UISettings.NoHover(new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, normal = { textColor = UISettings.TextColor(new Color(0.85f, 0.9f, 0.8f)) } });
            if (_prompt == null)
                _prompt = new GUIStyle(GUI.skin.textField) { fontSize = 12 };

            var screen = UISettings.ScaledScreen;
            var strip = new Rect(0, 0, screen.x, Height);
            GuiWindows.Fill(strip, new Color(0.05f, 0.06f, 0.05f, 0.96f));
            GuiWindows.Fill(new Rect(0, Height - 2, screen.x, 2), new Color(0.35f, 0.55f, 0.35f));

            var e = Event.current;
            RebuildSuggestions();

            // Suggestion keys, claimed before the history and submit handling
            // below: Down/Up move through the suggestions, Tab takes the
            // selected (or first) one, and Enter takes the selected one once a
            // row has been browsed to. With no suggestions, Up/Down still walk
            // the command history and Enter still submits.
            if (_suggestions.Count > 0 && e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.DownArrow)
                {
                    // Clamped at the last row; it doesn't wrap round to the top.
                    _suggestIndex = Mathf.Min(_suggestIndex + 1, _suggestions.Count - 1);
                    e.Use();
                }
                else if (e.keyCode == KeyCode.UpArrow)
                {
                    // Going up from the first row returns to -1, meaning no row is browsed, so
                    // Enter submits again.
                    _suggestIndex = Mathf.Max(_suggestIndex - 1, -1);
                    e.Use();
                }
                else if (e.keyCode == KeyCode.Tab)
                {
                    // With nothing browsed, Tab takes the first row.
                    AcceptSuggestion(Mathf.Max(0, _suggestIndex));
                    e.Use();
                }
                else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    // Left unused when no row is browsed, so the submit handling below still sees
                    // the Enter.
                    if (_suggestIndex >= 0)
                    {
                        AcceptSuggestion(_suggestIndex);
                        e.Use();
                    }
                }
            }

            // Swallow the tab character so the TextField never inserts it.
            if (e.type == EventType.KeyDown && e.character == '\t')
                e.Use();

            // Keep the backquote that toggles the console (and its shifted
            // tilde) out of the input field.
            if (e.type == EventType.KeyDown && (e.character == '`' || e.character == '~' || e.keyCode == KeyCode.BackQuote))
                e.Use();

            // History only moves while no suggestions show, since arrows above already belong to
            // the dropdown.
            if (e.type == EventType.KeyDown && _history.Count > 0 && _suggestions.Count == 0)
            {
                if (e.keyCode == KeyCode.UpArrow)
                {
                    _historyIndex = Mathf.Max(0, _historyIndex - 1);
                    _input = _history[_historyIndex];
                    PushInputToEditor();
                    e.Use();
                }
                else if (e.keyCode == KeyCode.DownArrow)
                {
                    // Can reach Count, which stands for a fresh empty line past the newest entry.
                    _historyIndex = Mathf.Min(_history.Count, _historyIndex + 1);
                    _input = _historyIndex >= _history.Count ? "" : _history[_historyIndex];
                    PushInputToEditor();
                    e.Use();
                }
            }
            // Skipped if an accepted suggestion already used the event, because the event type is
            // then Used.
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            {
                Submit();
                e.Use();
            }

            var scroll = new Rect(6, 4, screen.x - 12, Height - 34);
            float contentH = 0f;
            foreach (var l in _lines)
                contentH += _line.CalcHeight(new GUIContent(l), scroll.width - 18);
            _scroll = GUI.BeginScrollView(scroll, _scroll, new Rect(0, 0, scroll.width - 18, contentH));
            float y = 0f;
            foreach (var l in _lines)
            {
                float h = _line.CalcHeight(new GUIContent(l), scroll.width - 18);
                GUI.Label(new Rect(0, y, scroll.width - 18, h), l, _line);
                y += h;
            }
            GUI.EndScrollView();

            GUI.SetNextControlName(ControlName);
            _input = GUI.TextField(new Rect(6, Height - 28, screen.x - 12, 22), _input, _prompt);
            // Focus is set during Repaint, after the field exists this frame; setting it earlier
            // can miss the control.
            if (_focusPending && e.type == EventType.Repaint)
            {
                GUI.FocusControl(ControlName);
                _focusPending = false;
            }
            DrawSuggestions(e);
        }

        Rect _dropdownRect;
        string _suggestedFor;

        void DrawSuggestions(Event e)
        {
            if (_suggestions.Count == 0)
            {
                _dropdownRect = default;
                return;
            }
            if (_suggestion == null)
                _suggestion = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12, alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = UISettings.TextColor(new Color(0.85f, 0.9f, 0.8f)) }
                });
            // At most 8 rows; the rest are summed up in a "+N more" line 14 units tall.
            int visible = Mathf.Min(_suggestions.Count, MaxSuggestionRows);
            float width = 90;
            for (int i = 0; i < visible; i++)
                width = Mathf.Max(width, _suggestion.CalcSize(new GUIContent(_suggestions[i])).x + 18);
            // Position matches accepting into _input: the LAST token's ordinary
            // text-insertion spot, measured from text already drawn at it — so
            // the dropdown sits directly under what's being completed, not at a
            // fixed guess that'd drift with the token's own length.
            int cut = _input.LastIndexOf(' ');
            string before = cut < 0 ? "" : _input.Substring(0, cut + 1);
            // Clamped so the dropdown stays on screen: the 6 margin keeps its right edge inside
            // the scaled width.
            float x = Mathf.Min(10 + _prompt.CalcSize(new GUIContent(before)).x, UISettings.ScaledScreen.x - width - 6);
            float overflowH = _suggestions.Count > visible ? 14f : 0f;
            _dropdownRect = new Rect(x, Height, width, visible * 18f + 4 + overflowH);
            GuiWindows.Fill(_dropdownRect, new Color(0.07f, 0.09f, 0.07f, 0.97f));
            GuiWindows.Outline(_dropdownRect, new Color(0.35f, 0.55f, 0.35f), 1f);
            for (int i = 0; i < visible; i++)
            {
                var row = new Rect(_dropdownRect.x + 2, _dropdownRect.y + 2 + i * 18, _dropdownRect.width - 4, 18);
                // Mouse hover only highlights while no row is picked by keyboard, so there is
                // never more than one highlight.
                bool highlighted = i == _suggestIndex || (_suggestIndex < 0 && row.Contains(e.mousePosition));
                if (highlighted)
                    GuiWindows.Fill(row, new Color(0.25f, 0.4f, 0.25f, 0.9f));
                GUI.Label(row, _suggestions[i], _suggestion);
                // Selection is clicked here after the text field is drawn, while PointerOverWindow
                // already includes _dropdownRect.
                if (e.type == EventType.MouseDown && e.button == 0 && row.Contains(e.mousePosition))
                {
                    AcceptSuggestion(i);
                    e.Use();
                }
            }
            if (_suggestions.Count > visible)
                GUI.Label(new Rect(_dropdownRect.x + 2, _dropdownRect.yMax - 14, _dropdownRect.width - 4, 14),
                    $"+{_suggestions.Count - visible} more…", _suggestion);
        }
    }
}

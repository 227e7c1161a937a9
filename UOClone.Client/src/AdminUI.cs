using System.Collections.Generic;
using UnityEngine;

namespace UOClone.Client
{
    public static class AdminUI
    {
        // Palette. Lavender is the window border; warm cream marks the checkbox check;
        // red and green are used for status messages.
        public static readonly Color Body = new Color(0.12f, 0.12f, 0.14f);
        public static readonly Color Border = new Color(0.55f, 0.45f, 0.65f);
        public static readonly Color TitleBar = new Color(0.25f, 0.2f, 0.3f);
        public static readonly Color Accent = new Color(0.85f, 0.78f, 0.55f);
        public static readonly Color Good = new Color(0.55f, 0.85f, 0.55f);
        public static readonly Color Bad = new Color(0.95f, 0.55f, 0.5f);
        public static readonly Color Dim = new Color(0.62f, 0.6f, 0.56f);

        public const float TitleHeight = 20f;

        // Title bar with its close box, drawn into the window frame. Returns true the
        // frame the close box is pressed; the caller owns what closing means.
        public static bool TitleBarWithClose(Rect window, string caption, GUIStyle title, GUIStyle button)
        {
            GuiWindows.Panel(window, Body, Border, 1f);
            GuiWindows.Fill(new Rect(window.x + 1f, window.y + 1f,
                window.width - 2f, TitleHeight), TitleBar);
            GUI.Label(new Rect(window.x, window.y + 1f, window.width,
                TitleHeight), caption, title);
            // The close box is 15 square, inset 3 from the top, and starts one title height from
            // the right edge.
            return GuiWindows.Button(new Rect(window.xMax - TitleHeight,
                window.y + 3f, TitleHeight - 5f, TitleHeight - 5f), "x", button);
        }

        // Drag surface for a movable window: the title bar, short of the close box
        // on the right.
        public static Rect DragStrip(Rect window)
        {
            // 24 is left free on the right so that pressing the close box does not start a drag.
            return new Rect(window.x, window.y, window.width - 24f, TitleHeight);
        }

        // A checkbox with a visible box and a visible check.
        // Claims the event when clicked; returns the new value.
        public static bool Checkbox(Rect rect, bool value, string label, Event e, GUIStyle style)
        {
            Rect box = new Rect(rect.x, rect.y + (rect.height - 12f) * 0.5f, 12f, 12f);
            GuiWindows.Outline(box, Accent, 1f);
            if (value)
                GuiWindows.Fill(new Rect(box.x + 3f, box.y + 3f, 6f, 6f), Accent);
            GUI.Label(new Rect(box.xMax + 5f, rect.y, rect.width - 18f, rect.height), label, style);
            // The whole rect is clickable, label included, not only the box.
            if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition))
            {
                // The event is used so controls underneath do not see the same click.
                e.Use();
                return !value;
            }
            return value;
        }

        public static void Status(Rect rect, string text, bool ok, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text))
                return;
            // The style is shared, so its colour is restored after the label is drawn. Otherwise
            // every later label would inherit red or green.
            Color saved = style.normal.textColor;
            style.normal.textColor = UISettings.TextColor(ok ? Good : Bad);
            GUI.Label(rect, text, style);
            style.normal.textColor = saved;
        }

        // One row of the status block: label left, value right, sharing a rect.
        public static void Stat(Rect rect, string label, string value, GUIStyle left, GUIStyle right)
        {
            GUI.Label(rect, label, left);
            // Both labels use the same rect; the right style's alignment is what puts the value at
            // the right.
            GUI.Label(rect, value, right);
        }

        // Human capacity, 1024-based: GB with one decimal, MB and KB whole.
        public static string Bytes(long bytes)
        {
            // Thresholds are 1024-based, so 1536 MB reads "1.5 GB". Anything under 1 MB is shown
            // in KB, so 500 bytes round to "0 KB".
            if (bytes >= 1024L * 1024 * 1024)
                return string.Format("{0:0.0} GB", bytes / (1024f * 1024 * 1024));
            if (bytes >= 1024L * 1024)
                return string.Format("{0:0} MB", bytes / (1024f * 1024));
            return string.Format("{0:0} KB", bytes / 1024f);
        }

        // Seconds as a duration; negative means it never happened.
        public static string Duration(float seconds)
        {
            if (seconds < 0) return "never";
            // Under a minute the seconds are rounded, so 59.6 prints "60s" while 60.0 prints "1m
            // 0s".
            if (seconds < 60f) return string.Format("{0:0}s", seconds);
            // Minutes and seconds are truncated, not rounded: 125.7 gives "2m 5s", and 3599.9
            // gives "59m 59s".
            if (seconds < 3600f) return string.Format("{0}m {1}s", (int)(seconds / 60f), (int)(seconds % 60f));
            return string.Format("{0}h {1}m", (int)(seconds / 3600f), (int)(seconds % 3600f / 60f));
        }

        // Strip anything that is not a digit — and any "-" that is not the first
        // character — from a typed number.
        public static string DigitsOnly(string text)
        {
            // Walks from the end so that Remove does not shift the indices still to be visited.
            for (int i = text.Length - 1; i >= 0; i--)
            {
                char c = text[i];
                // Only a "-" at index 0 survives, and index 0 is still the first character,
                // because nothing before it is ever removed.
                if (!char.IsDigit(c) && !(i == 0 && c == '-'))
                    text = text.Remove(i, 1);
            }
            return text;
        }

        // Mouse presses, releases, drags and wheel scrolls.
        public static bool IsMouseEvent(EventType t)
        {
            return t == EventType.MouseDown || t == EventType.MouseUp
                || t == EventType.MouseDrag || t == EventType.ScrollWheel;
        }

        // An editable name with an autocomplete popup. Typing filters `candidates`
        // live; Up/Down walk the list, Tab takes the highlighted entry, Enter takes
        // the highlighted entry when there is one.
        public sealed class NameField
        {
            public readonly string Control;
            public string Text = "";
            public bool Open;

            readonly List<string> _matches = new List<string>();
            int _index = -1;
            string _matchedFor;
            int _candidateCount = -1;

            public NameField(string control) { Control = control; }

            public Rect SuggestionRect { get; private set; }
            public IReadOnlyList<string> Matches { get { return _matches; } }

            public void Set(string text)
            {
                // Set marks the text as already matched, so the next Rebuild does not immediately
                // reopen suggestions for the accepted name.
                Text = text ?? "";
                _matchedFor = Text;
                _matches.Clear();
                Open = false;
                _index = -1;
            }

            // Returns the accepted candidate when a key action selects one, so the
            // caller can act on the complete name.
            public bool HandleKeys(Event e, out string accepted)
            {
                accepted = null;
                // Keys are only intercepted while the popup is open with matches, so otherwise
                // arrows and Enter reach the field and the window.
                if (!Open || _matches.Count == 0 || e.type != EventType.KeyDown)
                    return false;
                if (e.keyCode == KeyCode.DownArrow)
                {
                    _index = Mathf.Min(_index + 1, _matches.Count - 1);
                    e.Use(); return true;
                }
                if (e.keyCode == KeyCode.UpArrow)
                {
                    // The highlight can be walked back up to -1, meaning none, so Enter falls
                    // through to the caller.
                    _index = Mathf.Max(_index - 1, -1);
                    e.Use(); return true;
                }
                if (e.keyCode == KeyCode.Tab)
                {
                    // With nothing highlighted (-1), Tab takes the first match, while Enter below
                    // requires a highlight.
                    accepted = _matches[Mathf.Max(0, _index)];
                    Set(accepted); e.Use(); return true;
                }
                if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && _index >= 0)
                {
                    accepted = _matches[_index];
                    Set(accepted); e.Use(); return true;
                }
                return false;
            }

            public void DrawField(Rect rect, Event e, IReadOnlyList<string> candidates, GUIStyle style)
            {
                GUI.SetNextControlName(Control);
                // The field accepts at most 24 characters.
                string edited = GUI.TextField(rect, Text, 24, style);
                if (edited != Text)
                {
                    Text = edited;
                    Open = true;
                }
                Rebuild(candidates);
                // Height fits up to 6 rows of 16 plus 2 padding top and bottom. For example, 3
                // matches give 52 and 10 matches give 100.
                SuggestionRect = new Rect(rect.x, rect.yMax,
                    rect.width, Mathf.Min(_matches.Count, 6) * 16f + 4f);
                // A zero rect means no popup. DrawSuggestions tests for exactly this, so every
                // hidden case must collapse to Rect.zero.
                if (!Open || _matches.Count == 0 || GUI.GetNameOfFocusedControl() != Control)
                    SuggestionRect = Rect.zero;
            }

            public string DrawSuggestions(Event e, GUIStyle row)
            {
                if (SuggestionRect == Rect.zero)
                    return null;
                GuiWindows.ClaimPopup(SuggestionRect);
                GuiWindows.Panel(SuggestionRect, new Color(0.1f, 0.1f, 0.12f), Border, 1f);
                string accepted = null;
                int count = Mathf.Min(_matches.Count, 6);
                for (int i = 0; i < count; i++)
                {
                    Rect r = new Rect(SuggestionRect.x + 2f, SuggestionRect.y + 2f + i * 16f,
                        SuggestionRect.width - 4f, 16f);
                    bool hot = i == _index || r.Contains(e.mousePosition);
                    if (hot)
                        GuiWindows.Fill(r, new Color(0.28f, 0.24f, 0.34f));
                    GUI.Label(r, _matches[i], row);
                    // Only the first row under the click is taken, and the event is used so the
                    // window beneath does not also react.
                    if (accepted == null && e.type == EventType.MouseDown
                        && e.button == 0 && r.Contains(e.mousePosition))
                    {
                        accepted = _matches[i];
                        // Focus is dropped so the popup stays hidden on the next draw, since
                        // DrawField requires the field to be focused.
                        GUI.FocusControl(null);
                        e.Use();
                    }
                }
                // Set runs after the loop so the match list is not cleared while it is being
                // iterated.
                if (accepted != null)
                    Set(accepted);
                return accepted;
            }

            void Rebuild(IReadOnlyList<string> candidates)
            {
                int count = candidates?.Count ?? 0;
                // Matching is redone only when the typed text or the candidate count changes. A
                // list that changes entries but keeps its count keeps the old matches.
                if (_matchedFor == Text && _candidateCount == count)
                    return;
                _candidateCount = count;
                _matchedFor = Text;
                _matches.Clear();
                // Any rebuild drops the keyboard highlight, because the old index may point past
                // the new list or at a different name.
                _index = -1;
                if (candidates == null)
                    return;
                foreach (string candidate in candidates)
                {
                    if (candidate == null) continue;
                    if (Text.Length == 0 || candidate.IndexOf(Text, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        _matches.Add(candidate);
                    // At most 32 matches are kept, though only the first 6 are ever drawn.
                    if (_matches.Count >= 32) break;
                }
                // A single entry that is just what is typed is a closed question.
                if (_matches.Count == 1 && string.Equals(_matches[0], Text, System.StringComparison.OrdinalIgnoreCase))
                    _matches.Clear();
            }
        }

        // A set of named choices shown in a scrolling list.
        public sealed class Dropdown
        {
            public bool Open;

            Vector2 _scroll;
            public bool DrawButton(Rect rect, string current, GUIStyle field, GUIStyle button)
            {
                GUI.Label(new Rect(rect.x, rect.y, rect.width - 22f, rect.height),
                    string.IsNullOrEmpty(current) ? "—" : current, field);
                if (GuiWindows.Button(new Rect(rect.xMax - TitleHeight, rect.y, TitleHeight, rect.height), "v", button))
                    Open = !Open;
                return Open;
            }

            // Returns the index picked this frame, or -1.
            public int DrawList(Rect rect, IReadOnlyList<string> entries, GUIStyle row)
            {
                // The last drawn list rect is kept so callers can test clicks against the open
                // list.
                ListRect = rect;
                GuiWindows.ClaimPopup(rect);
                GuiWindows.Panel(rect, new Color(0.1f, 0.1f, 0.12f), Border, 1f);
                int picked = -1;
                float rowHeight = 17f;
                Rect viewport = new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f);
                // When the rows overflow the viewport, 16 is reserved for the vertical scrollbar
                // so the buttons do not sit under it. For example, 10 entries at 17 each need 170.
                float contentWidth = viewport.width - (entries.Count * rowHeight > viewport.height ? 16f : 0f);
                _scroll = GUI.BeginScrollView(viewport, _scroll,
                    new Rect(0f, 0f, contentWidth, entries.Count * rowHeight));
                for (int i = 0; i < entries.Count; i++)
                {
                    // Rows are 1 shorter than the pitch, leaving a 1-pixel gap between buttons.
                    if (GuiWindows.Button(new Rect(0f, i * rowHeight, contentWidth, rowHeight - 1f), entries[i], row))
                    {
                        picked = i;
                        Open = false;
                    }
                }
                GUI.EndScrollView();
                return picked;
            }

            public Rect ListRect { get; private set; }
        }
    }
}

namespace UOClone.Client
{
    using System;
    using System.Collections.Generic;
    using Mirror;
    using UnityEngine;
    using UOClone.Server;
    using UOClone.Shared;

    /// <summary>
    /// The skills gump: every skill with its value to the tenth, an up/down/locked button, the
    /// gem icon for the skills that can be used directly, and a favorite checkbox. The gump has
    /// an All tab and a Favorites tab, a filter box and sortable Name and Skill columns.
    /// </summary>
    public sealed class SkillsWindow : MonoBehaviour
    {
        private const float Width = 390f;
        private const float Height = 520f;
        private const float TitleHeight = 22f;
        private const float TabHeight = 24f;
        private const float SearchHeight = 26f;
        private const float RowHeight = 20f;
        private const float HeaderHeight = 18f;
        private const float FooterHeight = 8f;
        private const string SearchControl = "skillsSearch";

        // Gump art ids: the skill gem (normal and pressed) and the three lock states.
        private const int GemGump = 2103;
        private const int GemGumpPressed = 2104;
        private const int LockUpGump = 2435;
        private const int LockDownGump = 2437;
        private const int LockLockedGump = 2092;

        /// <summary>
        /// The skills gump's sort headers: the Name column and the Skill (value) column, each
        /// toggling ascending then descending.
        /// </summary>
        private enum SkillSort { Name, Value }

        /// <summary>
        /// Built once on first use and kept for the life of the process; it is a permutation of
        /// indices into SkillNames.All, sorted by display name.
        /// </summary>
        private static int[] _alphabetical;

        private Rect _rect = new(340, 60, Width, Height);
        private readonly WindowDrag _drag = new();
        private string _filter = "";
        private readonly Dictionary<int, Texture2D> _gumps = new();
        private GUIStyle _title, _row, _value, _tabStyle, _header;
        private Vector2 _scroll;
        private int _tab;   // 0 = All, 1 = Favorites
        private bool _focusSearch;
        private int _guiDragFrame = -1;

        /// <summary>The skills gump's current sort column.</summary>
        private SkillSort _sort = SkillSort.Name;

        /// <summary>Whether the current sort is descending.</summary>
        private bool _sortDesc;

        public static SkillsWindow Instance { get; private set; }
        public bool Visible { get; private set; }

        /// <summary>
        /// True while the filter box has keyboard focus, so the game's keyboard shortcuts stay
        /// quiet while the player is typing a skill name.
        /// </summary>
        public static bool Capturing { get; private set; }

        /// <summary>
        /// Registers the draw and hit-test callbacks with GuiWindows, so drawing happens through
        /// DrawLayer rather than through this component's own OnGUI.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            useGUILayout = false;
            GuiWindows.RegisterLayer("skills", PointerOverWindow, DrawLayer);
            // Esc closes the gump only while it is open; returning false leaves the key to
            // whatever else handles it.
            GuiWindows.SetEscCloser("skills", () => { if (!Visible) return false; Toggle(); return true; });
        }

        private void OnDestroy()
        {
            GuiWindows.UnregisterLayer("skills");
            // Only the current instance clears the shared static state, so destroying a stale copy
            // cannot wipe out the live one's Capturing flag or Instance.
            if (Instance == this)
            {
                Capturing = false;
                Instance = null;
            }
        }

        /// <summary>Show or hide the gump, resetting its filter and scroll on open.</summary>
        public void Toggle()
        {
            // Opening always clears the filter and scroll and asks for search focus on the next
            // repaint. Closing drops Capturing so shortcuts work again.
            Visible = !Visible;
            if (Visible)
            {
                GuiWindows.BringToFront("skills");
                _focusSearch = true;
                _filter = "";
                _scroll = Vector2.zero;
            }
            else
            {
                Capturing = false;
            }
        }

        public bool PointerOverWindow(Vector2 guiPoint) => Visible && _rect.Contains(guiPoint);

        /// <summary>Snap the gump back to its default spot.</summary>
        public void ResetPosition() => _rect = new Rect(340, 60, Width, Height);

        private void Update()
        {
            // With no client connection the gump is forced shut and stops holding the keyboard, so
            // it never reopens still showing a dead session.
            if (!NetworkClient.active)
            {
                Visible = false;
                Capturing = false;
                return;
            }
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (_drag.Active && mouse != null)
            {
                // The drag ends once the button is released, even if the release happens outside
                // the gump.
                if (!mouse.leftButton.isPressed) _drag.End();
                else _drag.Apply(0, ref _rect, UISettings.ToGui(mouse.position.ReadValue()));
            }
        }

        private static int[] Alphabetical()
        {
            if (_alphabetical != null) return _alphabetical;
            var order = new int[SkillNames.All.Length];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // Ordinal, case-insensitive comparison, so the order does not change with the user's
            // culture.
            Array.Sort(order, (a, b) => string.Compare(SkillNames.Display(SkillNames.All[a]), SkillNames.Display(SkillNames.All[b]), StringComparison.OrdinalIgnoreCase));
            return _alphabetical = order;
        }

        private Texture2D Gump(int id)
        {
            // A null texture is cached too, so a missing gump is looked up only once. A miss made
            // before MapRenderer exists also stays cached.
            if (_gumps.TryGetValue(id, out var cached)) return cached;
            var tex = MapRenderer.Instance != null ? MapRenderer.Instance.GetGump(id, 0, false) : null;
            _gumps[id] = tex;
            return tex;
        }

        public void DrawLayer()
        {
            // GuiWindows may call this more than once per frame during a drag; repeat calls are
            // skipped so input is not handled twice.
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame)) return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("skills", Event.current);
            // The panel needs the character sheet from the paperdoll. Without it nothing is drawn
            // and keyboard capture is released.
            if (!Visible || PaperdollWindow.Instance == null || !PaperdollWindow.Instance.TryGetSheet(out var sheet))
            {
                Capturing = false;
                return;
            }
            _title ??= new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            _row ??= new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
            _value ??= new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleRight };
            _tabStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
            if (GuiWindows.DraggedHome(_rect)) ResetPosition();
            GuiWindows.ClampToScreen(ref _rect);
            // A right click anywhere on the gump closes it and consumes the click.
            if (GuiWindows.ConsumeRightClick(_rect)) { Visible = false; Capturing = false; return; }
            var e = Event.current;

            GuiWindows.Panel(_rect, new Color(0.14f, 0.13f, 0.11f), new Color(0.48f, 0.42f, 0.28f));
            GuiWindows.Fill(new Rect(_rect.x + 1, _rect.y + 1, _rect.width - 2, TitleHeight), new Color(0.26f, 0.22f, 0.16f));
            GUI.Label(new Rect(_rect.x, _rect.y + 2, _rect.width, TitleHeight), "Skills", _title);

            // Tabs
            float tabY = _rect.y + TitleHeight + 4;
            DrawTab(0, "All", new Rect(_rect.x + 8, tabY, 90, TabHeight), e);
            DrawTab(1, "Favorites", new Rect(_rect.x + 8 + 94, tabY, 90, TabHeight), e);

            // Esc leaves the filter box while it holds focus.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && Capturing)
            {
                GUI.FocusControl(null);
                Capturing = false;
                e.Use();
            }
            // Search row
            float searchY = tabY + TabHeight + 4;
            GUI.Label(new Rect(_rect.x + 8, searchY, 34, TitleHeight), "Find", _row);
            GUI.SetNextControlName(SearchControl);
            _filter = GUI.TextField(new Rect(_rect.x + 44, searchY, _rect.width - 44 - 30, RowHeight), _filter);
            if (_filter.Length > 0 && GUI.Button(new Rect(_rect.xMax - SearchHeight, searchY, HeaderHeight, RowHeight), "x"))
                _filter = "";
            // Focus is requested only on a Repaint event, after the named control exists this
            // frame. Asking earlier would be lost.
            if (_focusSearch && e.type == EventType.Repaint)
            {
                GUI.FocusControl(SearchControl);
                _focusSearch = false;
            }
            // Recomputed on every pass, so a click outside the field ends capture without any
            // extra code.
            Capturing = GUI.GetNameOfFocusedControl() == SearchControl;

            // Column headers: Name and Skill each sort and carry a direction marker.
            float headerY = searchY + SearchHeight + 2;
            float listLeft = _rect.x + 6;
            // The extra HeaderHeight leaves room for the vertical scrollbar, so the header columns
            // line up with the rows below.
            float listWidth = _rect.width - 12 - HeaderHeight; // leave room for the scrollbar
            GuiWindows.Fill(new Rect(listLeft, headerY, _rect.width - 12, HeaderHeight), new Color(0.2f, 0.18f, 0.14f));
            DrawHeader(new Rect(listLeft + 40, headerY, listWidth - 40 - 76, HeaderHeight), "Name", SkillSort.Name);
            DrawHeader(new Rect(listLeft + listWidth - 76, headerY, 52, HeaderHeight), "Skill", SkillSort.Value);

            // Rows
            float listY = headerY + HeaderHeight;
            Rect scrollRect = new(_rect.x + 6, listY, _rect.width - 12, _rect.yMax - listY - 8);
            var shown = new List<int>();
            foreach (int i in Alphabetical())
            {
                // The sheet may hold fewer skills than SkillNames.All, or none at all. Indices
                // past its end are skipped, and a null skills array shows an empty list.
                if (i >= (sheet.skills?.Length ?? 0)) continue;
                var skill = (SkillName)sheet.skills[i].skill;
                if (_tab == 1 && !UISettings.IsSkillFavorite((byte)skill)) continue;
                if (_filter.Length > 0 && SkillNames.Display(skill).IndexOf(_filter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                shown.Add(i);
            }
            // The index is used both in SkillNames.All and in sheet.skills, so these rows assume
            // both arrays list skills in the same order.
            shown.Sort((a, b) =>
            {
                int cmp = _sort == SkillSort.Value
                    ? sheet.skills[a].value.CompareTo(sheet.skills[b].value)
                    : NameOrder(sheet, a, b);
                // The direction is flipped before the tie-break, so equal values still list A to Z
                // when sorting descending.
                if (_sortDesc) cmp = -cmp;
                return cmp != 0 ? cmp : NameOrder(sheet, a, b); // stable name order within a tie
            });

            // The content is kept at least as tall as the view, so a short list never shows a
            // scrollbar. For example, 10 rows × 20 = 200 px.
            float viewHeight = Mathf.Max(shown.Count * RowHeight, scrollRect.height - 1);
            float viewWidth = scrollRect.width - 18;
            _scroll = GUI.BeginScrollView(scrollRect, _scroll, new Rect(0, 0, viewWidth, viewHeight));
            for (int v = 0; v < shown.Count; v++)
                DrawRow(sheet.skills[shown[v]], new Rect(0, v * RowHeight, viewWidth, RowHeight), e);
            GUI.EndScrollView();

            if (shown.Count == 0)
                GUI.Label(
                    new Rect(scrollRect.x + 8, scrollRect.y + 8, scrollRect.width - 16, RowHeight),
                    _tab == 1 ? "No favorites yet — tick skills in the All tab." : "No skill matches.",
                    _row);

            // Only a left press inside the top TitleHeight (22 px) of the gump starts a drag.
            if (e.type == EventType.MouseDown && e.button == 0 && _rect.Contains(e.mousePosition)
                && e.mousePosition.y - _rect.y <= TitleHeight)
            { _drag.Begin(0, e.mousePosition, _rect.position); e.Use(); }
        }

        /// <summary>Case-insensitive alphabetical ordering by each skill's display name.</summary>
        private static int NameOrder(CharacterSheetMsg sheet, int a, int b)
            => string.Compare(
                SkillNames.Display((SkillName)sheet.skills[a].skill),
                SkillNames.Display((SkillName)sheet.skills[b].skill),
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Draw one sortable column header: the title, plus a ^/v marker on the sorted column.
        /// Clicking a different column sorts it ascending; clicking again flips the direction.
        /// </summary>
        private void DrawHeader(Rect rect, string label, SkillSort key)
        {
            _header ??= new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = UISettings.TextColor(new Color(0.8f, 0.74f, 0.55f)) },
                hover = { textColor = UISettings.TextColor(Color.white) },
            };
            // Only the active column shows a marker: " ^" for ascending, " v" for descending.
            string arrow = _sort != key ? "" : (_sortDesc ? " v" : " ^");
            if (!GuiWindows.Button(rect, label + arrow, _header)) return;
            if (_sort == key) _sortDesc = !_sortDesc;
            else { _sort = key; _sortDesc = false; }
        }

        private void DrawTab(int index, string label, Rect rect, Event e)
        {
            bool active = _tab == index;
            GuiWindows.Fill(rect, active ? new Color(0.32f, 0.27f, 0.18f) : new Color(0.18f, 0.16f, 0.13f));
            GuiWindows.Outline(rect, new Color(0.48f, 0.42f, 0.28f));
            GUI.Label(rect, label, _tabStyle);
            // Switching tabs resets the scroll, because the other list can be shorter than the
            // current offset.
            if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition))
            {
                _tab = index;
                _scroll = Vector2.zero;
                e.Use();
            }
        }

        /// <summary>
        /// One gump-style skill row: a gem that uses the skill on left click, a favorite
        /// checkbox, the skill name, its value to the tenth, and a three-state lock button that
        /// cycles up → down → locked on left click.
        /// </summary>
        private void DrawRow(SkillData skill, Rect rect, Event e)
        {
            var name = (SkillName)skill.skill;
            // A linear search through SkillNames.Usable on every row and every GUI event. Only
            // skills in that list get a gem.
            bool usable = Array.IndexOf(SkillNames.Usable, name) >= 0;
            if (usable)
            {
                // The gem: the normal icon, or the pressed one while the mouse holds it down.
                // A left click uses the skill.
                var gem = new Rect(rect.x + 2, rect.y + 3, 14, 14);
                var mouse = UnityEngine.InputSystem.Mouse.current;
                // The pressed state is read from the Input System rather than from the IMGUI
                // event, so the gem shows pressed on every event while the button is held.
                bool pressed = gem.Contains(e.mousePosition) && mouse != null && mouse.leftButton.isPressed;
                var art = Gump(pressed ? GemGumpPressed : GemGump);
                if (art != null) GUI.DrawTexture(FitRect(gem, art), art);
                else GuiWindows.Fill(new Rect(gem.x + 3, gem.y + 3, 8, 8), new Color(0.3f, 0.55f, 0.95f));
                if (e.type == EventType.MouseDown && e.button == 0 && gem.Contains(e.mousePosition))
                {
                    // Only sends a request. The row changes when a later sheet update arrives, not
                    // here.
                    NetworkClient.Send(new UseSkillMsg { skill = skill.skill });
                    e.Use();
                }
            }
            // Favorite checkbox: a small bordered square with a gold mark when ticked.
            var checkbox = new Rect(rect.x + 24, rect.y + 4, 12, 12);
            bool fav = UISettings.IsSkillFavorite((byte)name);
            GuiWindows.Outline(checkbox, new Color(0.48f, 0.42f, 0.28f));
            if (fav) GuiWindows.Fill(new Rect(checkbox.x + 2, checkbox.y + 2, 8, 8), new Color(0.85f, 0.68f, 0.25f));
            if (e.type == EventType.MouseDown && e.button == 0 && checkbox.Contains(e.mousePosition))
            { UISettings.SetSkillFavorite((byte)name, !fav); e.Use(); }

            // Value lands to the left of the lock button; the skill name takes the rest.
            const float lockSize = 16f;
            // The lock sits HeaderHeight (18 px) in from the right edge, leaving 2 px after the 16
            // px icon.
            var lockRect = new Rect(rect.xMax - HeaderHeight, rect.y + 2, lockSize, lockSize);
            GUI.Label(new Rect(rect.x + 40, rect.y, rect.width - 40 - 56 - RowHeight, RowHeight), SkillNames.Display(name), _row);
            GUI.Label(new Rect(lockRect.x - 58, rect.y, 52, RowHeight), skill.value.ToString("0.0"), _value);

            // Lock-state gumps: up, then down, then locked, cycling on left click.
            var lockState = (SkillLock)skill.skillLock;
            // Any state other than Up or Down, including an unexpected value, is drawn as locked.
            var icon = Gump(lockState == SkillLock.Up ? LockUpGump : lockState == SkillLock.Down ? LockDownGump : LockLockedGump);
            if (icon != null) GUI.DrawTexture(FitRect(lockRect, icon), icon);
            else GUI.Label(lockRect, lockState == SkillLock.Up ? "^" : lockState == SkillLock.Down ? "v" : "x", _row);
            if (e.type == EventType.MouseDown && e.button == 0 && lockRect.Contains(e.mousePosition))
            {
                // Asks for the next state modulo 3. Assuming Up=0, Down=1, Locked=2, this gives
                // Up→Down→Locked→Up. The displayed state does not change until the server reports
                // it back.
                NetworkClient.Send(new SetSkillLockMsg { skill = skill.skill, state = (byte)(((int)lockState + 1) % 3) });
                e.Use();
            }
        }

        private static Rect FitRect(Rect cell, Texture2D tex)
        {
            // Art is scaled down to fit the cell but never scaled up, then centred. For example, a
            // 28×28 texture in a 14×14 cell is scaled by 0.5.
            float scale = Mathf.Min(1f, Mathf.Min(cell.width / tex.width, cell.height / tex.height));
            float w = tex.width * scale, h = tex.height * scale;
            return new Rect(cell.x + (cell.width - w) / 2, cell.y + (cell.height - h) / 2, w, h);
        }
    }
}

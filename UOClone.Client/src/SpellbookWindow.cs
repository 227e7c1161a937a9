/*
 * Shows the player's spells as an immediate-mode GUI panel with eight circle tabs, and sends a
 * cast request to the server when a spell card is clicked or its cast key is pressed. The spell
 * list and the book flag come from a spellbook network message, whose handler Update registers
 * once the client is active; when the client goes inactive, that state is dropped and the window
 * is hidden. Update also polls the keyboard, either for a chord to bind while a key box is
 * capturing or for a pressed cast key, and moves an active drag. DrawLayer draws the panel, starts
 * captures and title-bar drags, and changes the page. The _binding field links the two halves:
 * DrawLayer sets it, and Update consumes or cancels it.
 */
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.Shared;
using UOClone.UOData.Unity;

namespace UOClone.Client
{
    /// <summary>
    /// Spell cards: click one to cast, or press its cast key.
    /// </summary>
    public sealed class SpellbookWindow : MonoBehaviour
    {
        /// <summary>
        /// Layout sizes in GUI units; the card width is whatever Width leaves after the key box,
        /// the clear button and their gaps.
        /// </summary>
        private const float Width = 340f;
        private const float ClearWidth = 22f;
        private const float KeyBoxWidth = 46f;
        private const float TitleHeight = 22f;
        private const float RowHeight = 32f;
        private const float IconSize = 27f;
        private const float PagerHeight = 22f;

        /// <summary>
        /// Spell ids from the latest spellbook message, in message order; the list is replaced on
        /// each message and is used both for drawing and for the hotkey lookup.
        /// </summary>
        private readonly System.Collections.Generic.List<SpellId> _spells = new System.Collections.Generic.List<SpellId>();

        private bool _hasBook;
        /// <summary>
        /// The height starts at zero and is recomputed on every draw from the number of rows on the
        /// current page.
        /// </summary>
        private Rect _rect = new Rect(360f, 80f, Width, 0f);
        private readonly WindowDrag _drag = new WindowDrag();
        /// <summary>
        /// The current circle tab, from 1 to 8; it is kept when the spell list changes, so a page
        /// can end up showing no spells.
        /// </summary>
        private int _page = 1;
        private bool _handlersBound;
        /// <summary>
        /// Passed by reference to GuiWindows.SkipRepeatedDrag on every draw; it is -1 before the
        /// first call.
        /// </summary>
        private int _guiDragFrame = -1;
        /// <summary>
        /// Built on the first draw, when GUI.skin can be read, then reused.
        /// </summary>
        private GUIStyle _title, _button, _small, _keyStyle, _costStyle, _clearStyle;
        /// <summary>
        /// The spell whose key box is waiting for a new chord, or SpellId.None when nothing is
        /// capturing.
        /// </summary>
        private SpellId _binding;
        /// <summary>
        /// Cleared at the start of each draw; every hovered element overwrites it in drawing order,
        /// so the last match wins.
        /// </summary>
        private string _tooltip;

        public static SpellbookWindow Instance { get; private set; }

        /// <summary>
        /// Lets other input code tell when a cast-key capture is in progress.
        /// </summary>
        public static bool Capturing => Instance != null && Instance._binding != SpellId.None;

        private void Awake()
        {
            // The most recently awoken window becomes Instance; OnDestroy clears it only if it
            // still points here.
            Instance = this;
            useGUILayout = false;
            GuiWindows.RegisterLayer("spellbook", PointerOverWindow, DrawLayer);
            // Returns true only when this call hid the window.
            GuiWindows.SetEscCloser("spellbook", () =>
            {
                if (!Visible) return false;
                Toggle();
                return true;
            });
        }

        private void OnDestroy()
        {
            GuiWindows.UnregisterLayer("spellbook");
            if (Instance == this) Instance = null;
        }

        public bool Visible { get; private set; }

        /// <summary>
        /// Without a book, opening is refused with a flash message and the window is forced hidden
        /// instead of toggled.
        /// </summary>
        public void Toggle()
        {
            // No book, no window
            if (!_hasBook) { NetHotkeys.Flash("You have no spellbook."); Visible = false; return; }
            Visible = !Visible;
            if (Visible) GuiWindows.BringToFront("spellbook");
        }

        public bool PointerOverWindow(Vector2 guiPoint) => Visible && _rect.Contains(guiPoint);

        private void Update()
        {
            // New character, new book — rebind each time
            if (NetworkClient.active && !_handlersBound)
            {
                // ReplaceHandler overwrites any earlier registration for this message type, so
                // rebinding after a reconnect does not stack handlers.
                NetworkClient.ReplaceHandler<SpellbookMsg>(OnSpellbook);
                _handlersBound = true;
            }
            else if (!NetworkClient.active && _handlersBound)
            {
                // Dropping all book state here keeps the window from showing or casting spells
                // left over from an earlier session.
                _handlersBound = false;
                _spells.Clear();
                _hasBook = false;
                Visible = false;
                _binding = SpellId.None;
            }

            // Assigning a cast key, one capture at a time; a hidden window captures nothing
            if (!Visible) _binding = SpellId.None;
            // Escape is tested first, so it cancels the capture instead of being offered to
            // TryReadChord.
            if (_binding != SpellId.None)
            {
                if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                {
                    _binding = SpellId.None;
                    GuiWindows.MarkEscapeConsumed();
                    NetHotkeys.Flash("Key unchanged.");
                }
                else if (SpellHotkeys.TryReadChord(out var chord))
                {
                    // _binding is cleared before Bind runs, so the capture ends even when Bind
                    // opens a conflict prompt.
                    var assigning = _binding;
                    _binding = SpellId.None;
                    Bind(assigning, chord);
                }
            }
            else if (_hasBook && NetworkClient.active && !KeyboardGate.KeysBlocked(null)
                     && SpellHotkeys.TryGetPressed(_spells, out var spell))
            {
                // Casting by key needs a book, an active client and unblocked keys, and it is
                // skipped while a capture runs, so the chord being bound never also casts.
                Cast(spell);
            }

            // Hiding the window withdraws any conflict prompt that this window opened.
            if (!Visible) HotkeyConflictPrompt.CancelIfOwner("spellbook");

            var mouse = Mouse.current;
            if (_drag.Active && mouse != null)
            {
                // The drag ends on the first frame the left button is up; until then the rect
                // follows the mouse, converted to GUI coordinates.
                if (!mouse.leftButton.isPressed) _drag.End();
                else _drag.Apply(0, ref _rect, UISettings.ToGui(mouse.position.ReadValue()));
            }
        }

        /// <summary>
        /// With no conflicts, the chord is stored at once. Otherwise the accept callback holds the
        /// conflict list, unbinds every entry in it and then stores the chord, while declining
        /// leaves all keys unchanged.
        /// </summary>
        private static void Bind(SpellId spell, SpellChord chord)
        {
            var conflicts = HotkeyRegistry.Conflicts(spell, chord);
            if (conflicts.Count == 0)
            {
                SpellHotkeys.Set(spell, chord);
                NetHotkeys.Flash($"Bound to {chord}.");
                return;
            }
            HotkeyConflictPrompt.Ask($"{chord} is already mapped to {HotkeyRegistry.Names(conflicts)}. Overwrite?", "spellbook",
                () =>
                {
                    foreach (var c in conflicts) c.Unbind();
                    SpellHotkeys.Set(spell, chord);
                    NetHotkeys.Flash($"Bound to {chord}.");
                },
                () => NetHotkeys.Flash("Key unchanged."));
        }

        /// <summary>
        /// A null spell array gives an empty list but keeps the hasBook flag; default keys are
        /// assigned only when a book is present.
        /// </summary>
        private void OnSpellbook(SpellbookMsg msg)
        {
            _hasBook = msg.hasBook;
            _spells.Clear();
            if (msg.spells != null)
                foreach (var s in msg.spells) _spells.Add((SpellId)s);
            // A bag without a book closed on you, so a late message never reopens it
            if (!_hasBook) { Visible = false; return; }
            SpellHotkeys.AssignDefaults(_spells);
        }

        public bool HasBook => _hasBook;

        /// <summary>
        /// Keeps the current height, which DrawLayer recomputes anyway.
        /// </summary>
        public void ResetPosition() => _rect = new Rect(360f, 80f, Width, _rect.height);

        public void DrawLayer()
        {
            // See GuiWindows.SkipRepeatedDrag: two panels on one spot doubles every translucent fill
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame)) return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("spellbook", Event.current);
            // LayerGate runs before the visibility check, so it sees every event even while the
            // window is hidden.
            if (!Visible || !_hasBook) return;
            _title ??= new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            _button ??= new GUIStyle(GUI.skin.button) { fontSize = 12, alignment = TextAnchor.MiddleLeft };
            _small ??= new GUIStyle(GUI.skin.label) { fontSize = 10 };
            _keyStyle ??= UISettings.NoHover(new GUIStyle(GUI.skin.label)
            { fontSize = 11, alignment = TextAnchor.MiddleCenter, normal = { textColor = UISettings.TextColor(new Color(0.95f, 0.92f, 0.70f)) } });
            _costStyle ??= new GUIStyle(_small) { alignment = TextAnchor.MiddleRight };
            _clearStyle ??= new GUIStyle(GUI.skin.button)
            { fontSize = 11, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0) };
            _tooltip = null;

            // A spell whose SpellTable lookup fails is left out of the page, and of the pager's
            // check for that circle.
            var visible = new System.Collections.Generic.List<SpellId>();
            var info = default(SpellInfo);
            foreach (var id in _spells)
                if (SpellTable.TryGet(id, out info) && info.Circle == _page) visible.Add(id);

            // Three spells on the page give 22 + 22 + 3 × 32 + 26 = 166; an empty page gives 70.
            _rect.height = TitleHeight + PagerHeight + visible.Count * RowHeight + 26f;
            // Resetting and clamping come after the height is set, so the clamp uses this frame's
            // true height.
            if (GuiWindows.DraggedHome(_rect)) ResetPosition();
            GuiWindows.ClampToScreen(ref _rect);
            if (GuiWindows.ConsumeRightClick(_rect)) { Visible = false; return; }

            GuiWindows.Panel(_rect, new Color(0.14f, 0.13f, 0.11f), new Color(0.48f, 0.42f, 0.28f), 1f);
            GuiWindows.Fill(new Rect(_rect.x + 1f, _rect.y + 1f, _rect.width - 2f, TitleHeight),
                new Color(0.26f, 0.22f, 0.16f));
            GUI.Label(new Rect(_rect.x, _rect.y + 2f, _rect.width, TitleHeight), "Spellbook", _title);

            var e = Event.current;
            DrawPager(e);

            var rowY = _rect.y + TitleHeight + PagerHeight + 4f;
            var spell = default(SpellInfo);
            foreach (var id in visible)
            {
                if (!SpellTable.TryGet(id, out spell)) continue;
                // The card width is 340 − 16 − 46 − 4 − 22 − 4 = 248; the key box and the X sit to
                // its right.
                var row = new Rect(_rect.x + 8f, rowY, Width - 16f - KeyBoxWidth - 4f - ClearWidth - 4f, RowHeight - 4f);

                // Cast button — the card, icon and all
                if (GuiWindows.Button(row, "           " + spell.Name, _button)) Cast(id);
                // The gump index is 2240 + id − 1, so id 1 uses 2240 and id 2 uses 2241; no icon
                // is drawn when the renderer or texture is missing.
                var gump = MapRenderer.Instance?.GetGump(2240 + (byte)id - 1, 0, false);
                if (gump != null)
                    GUI.DrawTexture(new Rect(row.x + 3f, row.y + (row.height - IconSize) / 2f, IconSize, IconSize), gump, ScaleMode.ScaleToFit);
                GUI.Label(new Rect(row.xMax - 118f, row.y + 4f, 114f, 16f),
                    $"{spell.Mana} mana · {spell.CastSeconds:0.0}s", _costStyle);

                // Its cast key, on the card's right
                var keyRect = new Rect(row.xMax + 4f, rowY, KeyBoxWidth, RowHeight - 4f);
                var binding = _binding == id;
                GuiWindows.Panel(keyRect, binding ? new Color(0.34f, 0.28f, 0.12f) : new Color(0.1f, 0.09f, 0.08f),
                    binding ? new Color(0.95f, 0.8f, 0.35f) : new Color(0.48f, 0.42f, 0.28f), 1f);
                GUI.Label(keyRect, binding ? "…" : SpellHotkeys.Get(id).ToString(), _keyStyle);
                // A left press on a key box starts capture unless a conflict prompt is capturing;
                // clicking another box moves the capture to that spell.
                if (e.type == EventType.MouseDown && e.button == 0 && keyRect.Contains(e.mousePosition) && !HotkeyConflictPrompt.Capturing)
                { _binding = id; e.Use(); }
                if (keyRect.Contains(e.mousePosition))
                    _tooltip = binding ? "Press a key to assign — Escape keeps the current one." : $"Cast key for {spell.Name}. Click to change.";

                // And its X next to it, where it can't be mistaken for the key
                var clearSize = 24f;
                var clear = new Rect(keyRect.xMax + 5f, rowY + (RowHeight - 4f - clearSize) / 2f, clearSize, clearSize);
                // The X appears only for a bound key; clearing it also ends a capture pending on
                // the same spell.
                if (SpellHotkeys.Get(id).IsBound && GuiWindows.Button(clear, "X", _clearStyle) && !HotkeyConflictPrompt.Capturing)
                { SpellHotkeys.Clear(id); if (_binding == id) _binding = SpellId.None; }
                if (clear.Contains(e.mousePosition)) _tooltip = $"Unbind the cast key for {spell.Name}.";

                if (row.Contains(e.mousePosition)) _tooltip = Describe(spell);
                rowY += RowHeight;
            }
            if (visible.Count == 0)
                GUI.Label(new Rect(_rect.x + 8f, rowY, Width - 16f, 18f), "No spells of this circle.", _small);
            GUI.Label(new Rect(_rect.x + 8f, rowY + 2f, Width - 16f, 18f),
                _binding != SpellId.None ? "Press a key to assign (Escape cancels)." : "Cast, then pick a target with the cursor.", _small);
            GuiTooltip.Draw(_tooltip, e.mousePosition);

            // This runs after the cards, the pager and the key boxes; an event any of them Used no
            // longer reads as MouseDown here. A right-click hides the window, and a left press
            // within the title height starts a drag.
            if (e.type == EventType.MouseDown && _rect.Contains(e.mousePosition))
            {
                if (e.button == 1)
                {
                    Visible = false;
                    GuiWindows.MarkRightClickConsumed();
                    e.Use();
                }
                else if (e.button == 0 && e.mousePosition.y - _rect.y <= TitleHeight)
                {
                    _drag.Begin(0, e.mousePosition, _rect.position);
                    e.Use();
                }
            }
        }

        /// <summary>
        /// Healing spells report restored hit points, others with a positive MaxEffect report
        /// damage. The target line picks self, a creature or a place, and Teleport gets its own
        /// wording for a place.
        /// </summary>
        private static string Describe(SpellInfo spell)
        {
            var effect = spell.Heals ? $"Restores {spell.MinEffect}-{spell.MaxEffect} hit points"
                       : spell.MaxEffect > 0 ? $"Deals {spell.MinEffect}-{spell.MaxEffect} damage"
                       : "No direct effect";
            var where = spell.Target switch
            {
                SpellTarget.None => "Target: yourself",
                SpellTarget.Mobile => "Target: a creature (cursor appears once the words finish)",
                _ => spell.Effect == SpellEffect.Teleport
                    ? "Target: a piece of open ground (cursor appears once the words finish)"
                    : "Target: a place — ground, or whoever is standing on it",
            };
            var chord = SpellHotkeys.Get(spell.Id);
            return $"{spell.Name}  —  circle {spell.Circle}\n"
                 + $"{effect}. Ignores armour.\n"
                 + $"Mana {spell.Mana}    Cast {spell.CastSeconds:0.0}s    Magery {spell.MinSkill:0}+\n"
                 + $"{where}\nKey: {(chord.IsBound ? chord.ToString() : "unbound")}    Words: \"{spell.Words}\"";
        }

        private void DrawPager(Event e)
        {
            // (340 − 16) / 8 = 40.5 units per circle tab; each tab is drawn 2 units narrower to
            // leave a gap.
            const float Slot = (Width - 16f) / 8f;
            var rowY = _rect.y + TitleHeight + 2f;
            var spell = default(SpellInfo);
            for (int circle = 1; circle <= 8; circle++)
            {
                var rect = new Rect(_rect.x + 8f + (circle - 1) * Slot, rowY, Slot - 2f, PagerHeight - 4f);
                var active = circle == _page;
                var hasAny = false;
                // A tab is dimmed when no known spell belongs to its circle, but it stays
                // clickable.
                foreach (var id in _spells)
                    if (SpellTable.TryGet(id, out spell) && spell.Circle == circle) { hasAny = true; break; }
                GuiWindows.Panel(rect, active ? new Color(0.32f, 0.27f, 0.18f) : new Color(0.18f, 0.16f, 0.13f),
                    active ? new Color(0.85f, 0.68f, 0.25f) : new Color(0.48f, 0.42f, 0.28f), 1f);
                // _keyStyle is shared with the key boxes, so its colour is restored after each tab
                // label.
                var saved = _keyStyle.normal.textColor;
                _keyStyle.normal.textColor = UISettings.TextColor(hasAny
                    ? (active ? new Color(1f, 0.97f, 0.85f) : new Color(0.85f, 0.8f, 0.65f))
                    : new Color(0.5f, 0.46f, 0.38f));
                GUI.Label(rect, circle.ToString(), _keyStyle);
                _keyStyle.normal.textColor = saved;
                if (rect.Contains(e.mousePosition)) _tooltip = hasAny ? $"Circle {circle}" : $"Circle {circle} — nothing learned yet";
                // Switching the page cancels any capture, since the captured spell's key box may
                // no longer be drawn.
                if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition))
                { _page = circle; _binding = SpellId.None; e.Use(); }
            }
        }

        private void Cast(SpellId id)
        {
            // Without a local player, nothing is sent and no message is flashed; the server
            // receives only the spell id as a byte.
            if (NetworkClient.localPlayer == null) return;
            NetworkClient.Send(new CastSpellMsg { spell = (byte)id });
        }

        public string DebugState()
        {
            return _hasBook ? $"book with {_spells.Count} spells, visible:{Visible}" : "no spellbook";
        }

        /// <summary>
        /// Converts any byte to a SpellId and casts it, without checking that the spell is in the
        /// book.
        /// </summary>
        public string DebugCast(byte spell)
        {
            Cast((SpellId)spell);
            return $"cast requested: {(SpellId)spell}";
        }
    }
}

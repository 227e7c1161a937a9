/*
 * Mirrors a server-driven trade session on the client and draws it as the "trade" GUI layer. Tick
 * installs OnState once a network client is active and clears the bound and active flags when it
 * stops. OnState overwrites every piece of trade state from each TradeStateMsg, and on the first
 * switch to active it registers the layer and positions the window. Draw reads that shared static
 * state on each GUI event and only sends accept, offer, retract and cancel messages; offers and
 * accept flags change locally only when the next state message arrives.
 */
using System;
using Mirror;
using UOClone.Server;
using UnityEngine;

namespace UOClone.Client
{
    /// <summary>
    /// Two-column trade between two players. Drag items from the backpack onto
    /// the window to offer them; the partner's offer shows in the right
    /// ("theirs") column. Both parties must Accept for the trade to complete.
    /// </summary>
    public static class TradeWindow
    {
        const float Width = 340f;
        const float TitleHeight = 22f;
        const float AcceptStrip = 24f;
        const float RowH = 18f;
        /// <summary>
        /// Each pane shows at most this many rows; further offered items are neither drawn nor
        /// clickable.
        /// </summary>
        const int Rows = 8;
        const float Footer = 30f;
        // Two-column trade: each pane needs to fit a UO item line — name,
        // amount and blessing status.
        const float PaneW = 158f;

        /// <summary>
        /// _registered guards the one-time layer registration, while _bound tracks whether the
        /// state handler is installed for the current connection.
        /// </summary>
        static bool _registered;
        static bool _bound;
        static bool _active;
        static string _partner = "";
        static bool _myAccept;
        static bool _theirAccept;
        static ContainerItemData[] _mine = Array.Empty<ContainerItemData>();
        static ContainerItemData[] _theirs = Array.Empty<ContainerItemData>();

        static GUIStyle _title;
        static GUIStyle _row;
        static GUIStyle _dim;
        static GUIStyle _button;

        public static bool Active => _active;

        public static void Tick()
        {
            // ReplaceHandler installs OnState whether or not a handler for this message already
            // exists, so rebinding after a reconnect is allowed.
            if (NetworkClient.active && !_bound)
            {
                NetworkClient.ReplaceHandler<TradeStateMsg>(OnState);
                _bound = true;
            }
            else if (!NetworkClient.active && (_bound || _active))
            {
                // Clearing _bound makes the next active connection reinstall the handler, and
                // clearing _active hides the window without waiting for a server message.
                _bound = false;
                _active = false;
            }
        }
        /// <summary>
        /// Alias for Tick, used so callers can force the handler binding before sending.
        /// </summary>
        public static void EnsureHandlers() => Tick();

        /// <summary>
        /// Never reset, so only the first trade of the session is centred; later trades reopen
        /// wherever the window was last left.
        /// </summary>
        static bool _placed;

        static void EnsureRegistered()
        {
            if (_registered) return;
            _registered = true;
            GuiWindows.RegisterLayer("trade", Covers, Draw);
            // The Esc closer claims the key only while a trade is open; it just sends a cancel,
            // and the window closes when the server replies with an inactive state.
            GuiWindows.SetEscCloser("trade", () =>
            {
                if (!_active) return false;
                NetworkClient.Send(new TradeCancelMsg());
                return true;
            });
        }

        public static bool TryOfferAt(Vector2 guiPoint, uint serial)
        {
            // Returning false lets the caller handle the drop some other way; a successful offer
            // is not added locally but appears once the server echoes the new state.
            if (!_active || !_rect.Contains(guiPoint)) return false;
            EnsureHandlers();
            NetworkClient.Send(new TradeOfferMsg { serial = serial });
            return true;
        }

        /// <summary>
        /// Sums the same vertical steps Draw takes: 22 + 4 + 28 + 16 + 8 × 18 + 8 + 24 + 12 = 258.
        /// </summary>
        static float DerivedHeight()
            => TitleHeight + 4f + 28f + 16f + Rows * RowH + 8f + AcceptStrip + 12f;

        static string RowLabel(in ContainerItemData item)
        {
            // The name falls back from the item's own name, to the map renderer's static name, to
            // a hex label of the graphic.
            string name = !string.IsNullOrEmpty(item.name) ? item.name
                : MapRenderer.Instance != null ? MapRenderer.Instance.StaticName(item.graphic, item.amount)
                : $"item {item.graphic:x4}";
            // Covers StaticName returning empty, e.g. an unnamed graphic 0x1F4 with amount 3
            // becomes "item 01f4 (3)".
            if (string.IsNullOrEmpty(name)) name = $"item {item.graphic:x4}";
            if (item.amount > 1) name += $" ({item.amount})";
            if (item.blessed) name += " (blessed)";
            return name;
        }

        static void OnState(TradeStateMsg msg)
        {
            // Remembers the previous state so the opening work below runs only on an
            // inactive-to-active transition.
            bool was = _active;
            _active = msg.active;
            _partner = msg.partnerName ?? "";
            _myAccept = msg.myAccept;
            _theirAccept = msg.theirAccept;
            // Null arrays become empty ones so the draw loops need no null checks.
            _mine = msg.mine ?? Array.Empty<ContainerItemData>();
            _theirs = msg.theirs ?? Array.Empty<ContainerItemData>();
            if (_active && !was)
            {
                // Place it centred once at open; dragging sticks for the rest of
                // the trade rather than snapping back every refresh.
                EnsureRegistered();
                if (!_placed)
                {
                    _placed = true;
                    Vector2 scr = UISettings.ScaledScreen;
                    // Centres horizontally and sits at 22% of the height, e.g. a 1280-wide scaled
                    // screen gives x = (1280 − 340) / 2 = 470.
                    _rect.position = new Vector2((scr.x - Width) / 2f, scr.y * 0.22f);
                }
                GuiWindows.BringToFront("trade");
            }
        }

        // ---- drawing -------------------------------------------------------

        // Starts at the open position; after that it can be dragged by its
        // title bar, and it's re-clamped on-screen every frame.
        static Rect _rect = new(0f, 0f, Width, 0f);
        static bool _dragging;
        static Vector2 _dragOffset;

        /// <summary>
        /// Hit-test used by the layer system; an inactive window covers nothing.
        /// </summary>
        static bool Covers(Vector2 point) => _active && _rect.Contains(point);

        static void Draw()
        {
            UISettings.BeginScaledGui();
            // The gate runs on every event, before the active check.
            GuiWindows.LayerGate("trade", Event.current, false);
            if (!_active) return;

            // Styles are built lazily here because GUI.skin is only usable inside GUI calls.
            _title ??= new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            _row ??= new GUIStyle(GUI.skin.label) { fontSize = 11 };
            _dim ??= UISettings.NoHover(new GUIStyle(GUI.skin.label) { fontSize = 10, normal = { textColor = UISettings.TextColor(new Color(0.62f, 0.6f, 0.52f)) } });
            _button ??= new GUIStyle(GUI.skin.button) { fontSize = 12 };
            Event e = Event.current;
            // Height is reset and the rect clamped each event, so a drag can never leave the
            // window off-screen.
            _rect.height = DerivedHeight();
            GuiWindows.ClampToScreen(ref _rect);
            // A right-click anywhere on the window cancels the trade and skips drawing for this
            // event.
            if (GuiWindows.ConsumeRightClick(_rect))
            {
                NetworkClient.Send(new TradeCancelMsg());
                return;
            }
            GuiWindows.Panel(_rect, new Color(0.14f, 0.13f, 0.11f), new Color(0.48f, 0.42f, 0.28f));

            GuiWindows.Fill(new Rect(_rect.x + 1f, _rect.y + 1f, _rect.width - 2f, TitleHeight),
                new Color(0.26f, 0.22f, 0.16f, 1f));
            GUI.Label(new Rect(_rect.x, _rect.y + 2f, _rect.width, TitleHeight), "Trade — " + _partner, _title);

            float y = _rect.y + TitleHeight + 4f;

            // Accept toggle — click toggles; both must be on to complete.
            string acceptLabel = _myAccept ? "Accepted  (click to undo)" : "Accept";
            // Sends the opposite of the current flag; the label changes only after the server
            // reports the new accept state.
            if (GuiWindows.Button(new Rect(_rect.x + 8f, y, 170f, 20f), acceptLabel, _button))
                NetworkClient.Send(new TradeAcceptMsg { accepted = !_myAccept });
            GUI.Label(GuiWindows.TextFits(new Rect(_rect.x + 186f, y, 148f, 20f), _dim,
                _theirAccept ? "They have ACCEPTED." : "They have not accepted."),
                _theirAccept ? "They have ACCEPTED." : "They have not accepted.", _dim);
            y += 28f;

            // Panes.
            GUI.Label(GuiWindows.TextFits(new Rect(_rect.x + 8f, y, PaneW, 14f), _dim, "YOURS"),
                "YOURS  (drag items in, click to take back)", _dim);
            GUI.Label(GuiWindows.TextFits(new Rect(_rect.x + 16f + PaneW, y, PaneW, 14f), _dim, "THEIRS"),
                "THEIRS", _dim);
            y += 16f;

            Rect mineRect = new(_rect.x + 8f, y, PaneW, Rows * RowH);
            Rect theirsRect = new(_rect.x + 16f + PaneW, y, PaneW, Rows * RowH);
            GuiWindows.Fill(mineRect, new Color(0.1f, 0.095f, 0.08f, 1f));
            GuiWindows.Fill(theirsRect, new Color(0.1f, 0.095f, 0.08f, 1f));
            GuiWindows.Outline(mineRect, new Color(0.35f, 0.31f, 0.22f));
            GuiWindows.Outline(theirsRect, new Color(0.35f, 0.31f, 0.22f));

            // The loop stops at Rows, so items past the eighth cannot be retracted from this view.
            for (int i = 0; i < _mine.Length && i < Rows; i++)
            {
                Rect r = new Rect(mineRect.x + 2f, mineRect.y + i * RowH, mineRect.width - 4f, RowH);
                GUI.Label(GuiWindows.TextFits(r, _row, RowLabel(_mine[i])), RowLabel(_mine[i]), _row);
                // Click my offered item → retract it.
                if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
                {
                    // Retracts by serial; e.Use() marks the event as used, so the drag checks
                    // later in this pass ignore it.
                    NetworkClient.Send(new TradeRetractMsg { serial = _mine[i].serial });
                    e.Use();
                }
            }

            // Their offers are read-only.
            for (int i = 0; i < _theirs.Length && i < Rows; i++)
                GUI.Label(GuiWindows.TextFits(new Rect(theirsRect.x + 2f, theirsRect.y + i * RowH,
                    theirsRect.width - 4f, RowH), _row, RowLabel(_theirs[i])), RowLabel(_theirs[i]), _row);
            // Moves past the panes to the Cancel row, matching the heights summed in
            // DerivedHeight.
            y += Rows * RowH + 8f;

            // Right-aligned: its left edge is 8 + 86 = 94 units in from the window's right side.
            if (GuiWindows.Button(new Rect(_rect.xMax - 8f - 86f, y, 86f, AcceptStrip), "Cancel", _button))
                NetworkClient.Send(new TradeCancelMsg());

            // Drag the whole window by its title bar (the Accept buttons live
            // below it in the body, so no click is stolen).
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                Rect title = new Rect(_rect.x, _rect.y, _rect.width, TitleHeight);
                if (title.Contains(e.mousePosition))
                {
                    _dragging = true;
                    // The offset keeps the grab point fixed, e.g. window at (470, 158) clicked at
                    // (500, 165) gives (30, 7), and a drag to (600, 200) moves it to (570, 193).
                    _dragOffset = e.mousePosition - _rect.position;
                    e.Use();
                    return;
                }
            }
            else if (_dragging && e.type == EventType.MouseDrag)
            {
                // Consuming and returning stops other layers from acting on the same drag.
                _rect.position = e.mousePosition - _dragOffset;
                e.Use();
                return;
            }
            else if (_dragging && (e.type == EventType.MouseUp || e.type == EventType.Ignore))
                _dragging = false;
        }
    }
}

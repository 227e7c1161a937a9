using Mirror;
using UOClone.Server;
using UnityEngine;

namespace UOClone.Client
{
    // The verb menu for a clicked mobile. A banker offers bank box, balance,
    // checks and withdrawals; anyone else offers paperdoll, trade, and a party
    // invite (inert until parties exist).
    // Single-instance: one menu at a time, keyed by netId. Opens as a GuiWindows
    // layer drawn above any open windows.
    public static class PlayerMenu
    {
        const float RowW = 128f, RowH = 20f;

        static bool _registered;
        /// <summary>
        /// The height is only a placeholder; Draw sets it again from the row count on every pass.
        /// </summary>
        static Rect _rect = new Rect(0f, 0f, RowW, 4f);
        static uint _netId;
        static int _openedFrame;
        static GUIStyle _row, _label;
        // Banker stage: the verb awaiting an amount ("check" or "withdraw"), typed
        // into a plain text field.
        static string _amountVerb;
        static string _amountText = "";

        // True while the amount field has focus, so other Escape handling backs off
        // while it is being typed into.
        public static bool Capturing { get; private set; }

        public static void Open(uint netId, Vector2 guiPoint)
        {
            if (!_registered)
            {
                _registered = true;
                // The layer is registered once, on the first Open, and later opens only retarget
                // the same layer.
                GuiWindows.RegisterLayer("playermenu", Covers, Draw, false);
                GuiWindows.SetEscCloser("playermenu", () =>
                {
                    // Returning false while no menu is open lets Escape fall through to other
                    // closers.
                    if (_netId == 0) return false;
                    _netId = 0;
                    return true;
                });
            }
            // Opening on a new mobile drops any unfinished amount entry from the previous one.
            _netId = netId;
            _amountVerb = null;
            _amountText = "";
            // The menu is placed just right of and above the click point, then pulled back on
            // screen.
            _rect.position = guiPoint + new Vector2(4f, -6f);
            _openedFrame = Time.frameCount;
            GuiWindows.ClampToScreen(ref _rect);
            GuiWindows.BringToFront("playermenu");
        }

        static bool Covers(Vector2 point) => _netId != 0 && _rect.Contains(point);

        static NetworkMobile Subject()
        {
            if (_netId == 0 ||
                !NetworkClient.spawned.TryGetValue(_netId, out var id) || id == null) return null;
            return id.GetComponent<NetworkMobile>();
        }

        static void Draw()
        {
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("playermenu", Event.current, false);
            if (_netId == 0) return;
            var subject = Subject();
            // The menu closes itself when the subject despawns or the client disconnects.
            if (subject == null || !NetworkClient.active) { _netId = 0; return; }

            _row ??= new GUIStyle(GUI.skin.button) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
            _label ??= UISettings.NoHover(new GUIStyle(GUI.skin.label) { fontSize = 11 });

            Event e = Event.current;
            bool banker = subject.isBanker;
            // The amount stage replaces the rows: 66 pixels for the prompt, field and buttons. For
            // example, a non-banker menu is 4 + 3 * 20 = 64 pixels tall.
            int rows = _amountVerb != null ? 0 : (banker ? 4 : 3);
            _rect.height = 4f + rows * RowH
                         + (_amountVerb != null ? 66f : 0f);
            GuiWindows.ClampToScreen(ref _rect);
            GuiWindows.Panel(_rect, new Color(0.14f, 0.13f, 0.11f), new Color(0.48f, 0.42f, 0.28f), 1f);
            // The id is captured before the rows run, because a clicked row sets _netId to 0 while
            // the row's handler still needs the target.
            uint netId = _netId;
            float y = _rect.y + 2f;
            if (_amountVerb != null) { DrawAmountStage(e); return; }

            if (banker)
            {
                if (MenuRow(ref y, " Open bank box")) Say("bank");
                if (MenuRow(ref y, " Balance")) Say("balance");
                if (MenuRow(ref y, " Write check...")) BeginAmount("check");
                if (MenuRow(ref y, " Withdraw gold...")) BeginAmount("withdraw");
            }
            else
            {
                if (MenuRow(ref y, " Open Paperdoll"))
                { OtherPaperdollWindow.Open(netId); _netId = 0; }
                if (MenuRow(ref y, " Trade"))
                {
                    TradeWindow.EnsureHandlers();
                    NetworkClient.Send(new TradeRequestMsg { targetNetId = netId });
                    _netId = 0;
                }
                if (MenuRow(ref y, " Party Invite"))
                {
                    // The verb still exists, the feature doesn't yet.
                    NetHotkeys.Flash("Parties are not built yet.");
                    _netId = 0;
                }
            }

            // A click outside the menu closes it, except on the frame it opened in. This runs after
            // the rows, so a click on a row is handled first.
            if (e.type == EventType.MouseDown && !_rect.Contains(e.mousePosition) && Time.frameCount != _openedFrame)
            { _netId = 0; Capturing = false; }
        }

        static bool MenuRow(ref float y, string caption)
        {
            bool clicked = GuiWindows.Button(new Rect(_rect.x + 2f, y, RowW - 4f, RowH - 1f),
                                             caption, _row);
            y += RowH;
            return clicked;
        }

        static void Say(string words)
        {
            NetworkClient.Send(new ChatSayMsg { text = words });
            _netId = 0;
            Capturing = false;
        }

        static void BeginAmount(string verb)
        {
            _amountVerb = verb;
            _amountText = "";
        }

        // The banker's amount step, until OK, Cancel, or Escape. The field keeps
        // digits only.
        static void DrawAmountStage(Event e)
        {
            float y = _rect.y + 4f;
            string prompt = _amountVerb == "check" ? "Check amount:" : "Withdraw amount:";
            GUI.Label(GuiWindows.TextFits(new Rect(_rect.x + 6f, y, RowW - 12f, 14f), _label, prompt),
                      prompt, _label);
            y += 17f;
            GUI.SetNextControlName("playermenu.amount");
            _amountText = AdminUI.DigitsOnly(
                GUI.TextField(new Rect(_rect.x + 6f, y, RowW - 12f, 19f), _amountText, 7));
            y += 24f;
            bool ok = GuiWindows.Button(new Rect(_rect.x + 6f, y, (RowW - 20f) * .5f, 19f), "OK", _row);
            // An empty field or zero sends nothing, and the stage stays open.
            if (ok && int.TryParse(_amountText, out int amount) && amount > 0)
                Say($"{_amountVerb} {amount}");
            if (GuiWindows.Button(new Rect(_rect.xMax - 6f - (RowW - 20f) * .5f, y, (RowW - 20f) * .5f, 19f),
                                  "Cancel", _row)) { _netId = 0; Capturing = false; }
            // The first Escape only takes focus off the field and is marked consumed; a later
            // Escape, once the field is unfocused, reaches the layer's Esc closer and closes the
            // menu.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && Capturing)
            {
                GUI.FocusControl(null);
                Capturing = false;
                GuiWindows.MarkEscapeConsumed();
                e.Use();
            }
            // Focus is only read reliably on Layout and Repaint, so Capturing is refreshed on
            // those events.
            if (e.type is EventType.Repaint or EventType.Layout)
                Capturing = _netId != 0 && GUI.GetNameOfFocusedControl() == "playermenu.amount";
            if (e.type == EventType.MouseDown && !_rect.Contains(e.mousePosition))
            { _netId = 0; Capturing = false; }
        }
    }
}

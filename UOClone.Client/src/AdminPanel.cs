/*
 * Runs the staff console as one MonoBehaviour singleton that draws several immediate-mode windows:
 * a stats panel, a commands menu, and editors for characters, teleport, summon, item spawning and
 * container resupply. Each window registers a named GuiWindows layer whose hit test and draw
 * callback read this object's fields. Draw callbacks send requests through Send or a sheet
 * message, and the server's replies come back through the handlers bound in EnsureHandlers, which
 * fill lists and status lines for the next repaint. Update binds the handlers once the client is
 * active, closes everything on disconnect, and moves the window whose drag serial is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.Shared;

namespace UOClone.Client
{
    // The staff panel: a read-out of how the shard is running (the server's own numbers,
    // sent while the panel is open), the two buttons that act on the whole shard -- save
    // and shut down, each asked twice -- and the commands menu that opens the editors.
    public sealed class AdminPanel : MonoBehaviour
    {
        /// <summary>
        /// Used both for the starting rect and for the right-edge placement: on a 1920-wide scaled
        /// screen the panel goes to x = 1920 - 342 - 12 = 1566.
        /// </summary>
        const float PanelWidth = 342;
        /// <summary>
        /// Height of one stat or roster row; the item and resupply lists also use it as the width
        /// set aside for a vertical scrollbar.
        /// </summary>
        const float RowH = 16;
        const int CmdButtons = 8;
        /// <summary>
        /// Holds the menu: it starts 28 below the top, eight buttons advance 26 each (236), then 2
        /// more and a 30-tall hint label, ending at 268, inside 274.
        /// </summary>
        const float CmdsHeight = 274;

        // The panel and the commands window remember their own places.
        Rect _panelRect = new Rect(-1, 90, PanelWidth, 468);   // placed at the right edge once the real width is known
        /// <summary>
        /// An x of -1 only marks the window as unplaced; the first draw puts it to the left of the
        /// panel.
        /// </summary>
        Rect _cmdsRect = new Rect(-1, 90, 190, CmdsHeight);

        /// <summary>
        /// When a window's open flag is false, its draw layer returns early and its hit test claims
        /// no point.
        /// </summary>
        bool _panelOpen, _cmdsOpen;
        /// <summary>
        /// One drag tracker is shared by all seven windows. LatchDrag begins a drag with a window's
        /// serial (0 panel, 1 commands, 2 character, 3 teleport, 4 summon, 5 items, 6 resupply),
        /// and Update feeds the pointer to every window's Apply.
        /// </summary>
        readonly WindowDrag _drag = new WindowDrag();
        /// <summary>
        /// Frame stamps passed by ref to GuiWindows.SkipRepeatedDrag; when it returns true the
        /// whole draw call for that window is skipped.
        /// </summary>
        int _panelDragFrame = -1, _cmdsDragFrame = -1;

        /// <summary>
        /// Latest figures from the server. _haveStats stays false until the first message and is
        /// reset on disconnect, so the panel shows its waiting line instead of old numbers.
        /// </summary>
        AdminStatsMsg _stats;
        bool _haveStats;
        /// <summary>
        /// Panel status line, written by the save and shut-down buttons and by OnResult for any op
        /// it does not route to another window.
        /// </summary>
        string _status = "";
        bool _statusOk = true;
        Vector2 _rosterScroll;
        /// <summary>
        /// False means the next draw moves the window to its default spot; ResetPosition clears
        /// every one of these latches.
        /// </summary>
        bool _panelPlaced, _cmdsPlaced;
        /// <summary>
        /// Two-click arming for the shard-wide buttons: arming one disarms the other, and
        /// ClosePanel disarms both.
        /// </summary>
        bool _confirmSave, _confirmShutdown;
        /// <summary>
        /// True once the Mirror handlers are registered for the current connection; Update clears
        /// it when the client goes inactive, so the next connection binds them again.
        /// </summary>
        bool _handlersBound;

        /// <summary>
        /// Built lazily by EnsureStyles from a draw callback, since they copy GUI.skin styles.
        /// </summary>
        GUIStyle _title, _label, _value, _row, _button, _small, _field, _head;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at the object being
        /// destroyed.
        /// </summary>
        public static AdminPanel Instance { get; private set; }

        /// <summary>
        /// Only clears the placement latches; the rects move the next time each window draws, to
        /// its default position.
        /// </summary>
        public void ResetPosition()
        {
            // Both the panel and the commands window go home together, the commands window placed
            // again relative to the panel.
            _panelPlaced = _cmdsPlaced = false;
            _itemsPlaced = false;
            _charPlaced = false;
            _resupPlaced = false;
            _summonPlaced = false;
            _telePlaced = false;
        }

        /// <summary>
        /// True while the focused IMGUI control's name starts with "admin"; every control name
        /// given in this class starts that way, so other input code can tell that typing belongs
        /// here.
        /// </summary>
        public static bool Capturing { get; private set; }
        /// <summary>
        /// False when no panel object exists yet, without creating one.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance._panelOpen;

        /// <summary>
        /// Non-staff calls do nothing. AddComponent runs Awake at once, and Awake sets Instance, so
        /// the Show call right after a fresh creation has an instance to use.
        /// </summary>
        public static void Open()
        {
            if (!PaperdollWindow.LocalIsStaff)
                return;
            if (Instance == null)
                new GameObject("AdminPanel").AddComponent<AdminPanel>();
            Instance.Show();
        }

        /// <summary>
        /// Same creation path as Open, then flips between Show and ClosePanel on the panel's open
        /// flag.
        /// </summary>
        public static void Toggle()
        {
            if (!PaperdollWindow.LocalIsStaff)
                return;
            if (Instance == null)
                new GameObject("AdminPanel").AddComponent<AdminPanel>();
            if (Instance._panelOpen) Instance.ClosePanel(); else Instance.Show();
        }

        /// <summary>
        /// Opening asks the server for the stats feed (the Panel op with flag true) and raises the
        /// panel above the other layers.
        /// </summary>
        void Show()
        {
            _panelOpen = true;
            Subscribe(true);
            GuiWindows.BringToFront("adminPanel");
        }

        /// <summary>
        /// Closing the panel closes every editor window too, stops the stats feed, disarms both
        /// confirmations and drops Capturing, so no admin field keeps the keyboard.
        /// </summary>
        void ClosePanel()
        {
            _panelOpen = _cmdsOpen = false;
            CloseCharEditor();
            CloseTeleport();
            CloseSummon();
            CloseItems();
            CloseResupply();
            Subscribe(false);
            _confirmSave = _confirmShutdown = false;
            Capturing = false;
        }

        /// <summary>
        /// Runs once per panel object: it claims Instance, turns off the GUILayout pass (every
        /// control here uses explicit rects), and registers the layers and Escape closers.
        /// </summary>
        void Awake()
        {
            Instance = this;
            useGUILayout = false;
            // The hit test and draw callbacks are lambdas over this instance's fields, so the
            // layers read live state every time they are asked.
            GuiWindows.RegisterLayer("adminPanel",
                p => _panelOpen && _panelRect.Contains(p),
                DrawPanelLayer);
            GuiWindows.RegisterLayer("adminCmds",
                p => _cmdsOpen && _cmdsRect.Contains(p),
                DrawCommandsLayer);
            // Each editor registers its own layer and hit test, defined in its section below.
            RegisterCharEditorLayer();
            RegisterTeleportLayer();
            RegisterSummonLayer();
            RegisterItemsLayer();
            RegisterResupplyLayer();

            // Same convention as the paperdolls (SetEscCloser): each closer is asked first
            // and claims the key only if it did something, so Escape peels one layer --
            // settle a suggestion list, then the window -- instead of everything at once.
            GuiWindows.SetEscCloser("adminChar", () =>
            {
                // A closed window declines, so the next closer in line gets the key.
                if (!_charOpen) return false;
                // The first Escape closes whichever of the two lists is open; only a second Escape
                // closes the editor itself.
                if (_templateDrop.Open || _charName.Open) { _templateDrop.Open = _charName.Open = false; return true; }
                CloseCharEditor(); return true;
            });
            GuiWindows.SetEscCloser("adminTele", () =>
            {
                if (!_teleOpen) return false;
                if (_areaDrop.Open || _telePlayer.Open) { _areaDrop.Open = _telePlayer.Open = false; return true; }
                CloseTeleport(); return true;
            });
            GuiWindows.SetEscCloser("adminSummon", () =>
            {
                if (!_summonOpen) return false;
                if (_summonPlayer.Open) { _summonPlayer.Open = false; return true; }
                CloseSummon(); return true;
            });
            GuiWindows.SetEscCloser("adminItems", () =>
            {
                if (!_itemsOpen) return false;
                if (_itemPlayer.Open) { _itemPlayer.Open = false; return true; }
                CloseItems(); return true;
            });
            // The resupply window has no list of its own, so one Escape closes it.
            GuiWindows.SetEscCloser("adminResupply", () =>
            {
                if (!_resupOpen) return false;
                CloseResupply();
                return true;
            });
            GuiWindows.SetEscCloser("adminCmds", () =>
            {
                // Only the menu closes; the panel behind it stays open.
                if (!_cmdsOpen) return false;
                _cmdsOpen = false;
                return true;
            });
            GuiWindows.SetEscCloser("adminPanel", () =>
            {
                // Goes through ClosePanel, so this last Escape also closes any editor still open
                // and stops the stats feed.
                if (!_panelOpen) return false;
                ClosePanel();
                return true;
            });
        }

        void OnDestroy()
        {
            // Every layer registered in Awake is removed here, so GuiWindows keeps no callbacks
            // into a destroyed object.
            GuiWindows.UnregisterLayer("adminPanel");
            GuiWindows.UnregisterLayer("adminCmds");
            GuiWindows.UnregisterLayer("adminChar");
            GuiWindows.UnregisterLayer("adminTele");
            GuiWindows.UnregisterLayer("adminSummon");
            GuiWindows.UnregisterLayer("adminItems");
            GuiWindows.UnregisterLayer("adminResupply");
            // Reset here because the focus sampling that normally clears it stops with the object.
            Capturing = false;
            // Checked so that destroying a second panel object leaves the one in Instance in
            // place.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The union of every open window's area plus its visible suggestion or dropdown lists, in
        /// GUI coordinates, so a caller can tell a click on admin UI from a click on the world.
        /// </summary>
        public bool PointerOverWindow(Vector2 guiPoint)
        {
            return (_panelOpen && _panelRect.Contains(guiPoint))
                || (_cmdsOpen && _cmdsRect.Contains(guiPoint))
                || CharEditorCovers(guiPoint)
                || TeleportCovers(guiPoint)
                || SummonCovers(guiPoint)
                || ItemsCovers(guiPoint)
                || ResupplyCovers(guiPoint);
        }

        /// <summary>
        /// Does nothing while offline or when already bound. ReplaceHandler with
        /// requireAuthentication true swaps any earlier handler for the same message type instead
        /// of adding a second one.
        /// </summary>
        void EnsureHandlers()
        {
            // Send and SendResupplyApply also call this, so the handlers exist before a request's
            // reply can arrive.
            if (!NetworkClient.active || _handlersBound) return;
            NetworkClient.ReplaceHandler<AdminStatsMsg>(OnStats, true);
            NetworkClient.ReplaceHandler<AdminCharListMsg>(OnCharList, true);
            NetworkClient.ReplaceHandler<AdminCharDataMsg>(OnCharData, true);
            NetworkClient.ReplaceHandler<AdminTemplateListMsg>(OnTemplateList, true);
            NetworkClient.ReplaceHandler<AdminAreaListMsg>(OnAreaList, true);
            NetworkClient.ReplaceHandler<AdminResultMsg>(OnResult, true);
            NetworkClient.ReplaceHandler<AdminResupplyMsg>(OnResupplyOpen, true);
            _handlersBound = true;
        }

        /// <summary>
        /// Runs every frame, independent of drawing: it keeps the handler binding in step with the
        /// connection and moves a window while its drag is held.
        /// </summary>
        void Update()
        {
            // The panel can exist before the client is connected, so the handlers are
            // bound once it is active and dropped on disconnect, so a relog begins clean.
            if (NetworkClient.active && !_handlersBound) EnsureHandlers();
            else if (!NetworkClient.active && _handlersBound)
            {
                // The panel is closed directly rather than through ClosePanel, since the
                // connection is already gone and the Panel unsubscribe would not be sent.
                _handlersBound = false;
                _haveStats = false;
                _panelOpen = _cmdsOpen = false;
                CloseCharEditor();
                CloseTeleport();
                CloseSummon();
                CloseItems();
                CloseResupply();
                Capturing = false;
            }

            // Mouse.current can be null when no mouse device is present; the drag is then left
            // alone.
            var mouse = Mouse.current;
            if (_drag.Active && mouse != null)
            {
                // Releasing the button ends the drag; the return skips applying a position for
                // that frame.
                if (!mouse.leftButton.isPressed) { _drag.End(); return; }
                // Converted to the same scaled GUI space the window rects use, so Apply can
                // compare them directly.
                var at = UISettings.ToGui(mouse.position.ReadValue());
                _drag.Apply(0, ref _panelRect, at);   // each Apply ignores drags it did not start
                _drag.Apply(1, ref _cmdsRect, at);
                DragCharEditor(_drag, at);
                DragTeleport(_drag, at);
                DragSummon(_drag, at);
                DragItems(_drag, at);
                DragResupply(_drag, at);
            }
        }

        /// <summary>
        /// Asks the server to start or stop sending AdminStatsMsg; offline there is nothing to
        /// tell.
        /// </summary>
        void Subscribe(bool on)
        {
            if (NetworkClient.active) Send(AdminOp.Panel, flag: on);
        }

        /// <summary>
        /// Static so the commands menu lambdas and editors share one path. Each request carries an
        /// op byte, one string and up to three ints and a flag, whose meaning depends on the op;
        /// for example ItemSpawn puts the graphic in x and the amount in y.
        /// </summary>
        static void Send(AdminOp op, string text = "", bool flag = false,
                         int x = 0, int y = 0, int z = 0)
        {
            // Offline the request is dropped silently; no status line is changed.
            if (!NetworkClient.active) return;
            Instance?.EnsureHandlers();
            // A null text is sent as an empty string.
            NetworkClient.Send(new AdminRequestMsg
            {
                op = (byte)op, text = text ?? "", flag = flag, x = x, y = y, z = z
            });
        }

        /// <summary>
        /// Only the latest snapshot is kept; the panel draws straight from it.
        /// </summary>
        void OnStats(AdminStatsMsg msg) { _stats = msg; _haveStats = true; }

        /// <summary>
        /// Dispatches on the echoed op: character and template ops go to the editor, area and
        /// teleport ops to the teleport window, summons to summon, ItemSpawn to items, Resupply to
        /// resupply, and anything else (such as SaveWorld or Shutdown) to the panel's own line.
        /// </summary>
        void OnResult(AdminResultMsg msg)
        {
            // Each result goes to the status line of the window that asked for it.
            if ((AdminOp)msg.op == AdminOp.CharSave || (AdminOp)msg.op == AdminOp.TemplateSave
                || (AdminOp)msg.op == AdminOp.TemplateDelete) SetCharStatus(msg.text, msg.ok);
            else if ((AdminOp)msg.op == AdminOp.AreaSave || (AdminOp)msg.op == AdminOp.AreaDelete
                || (AdminOp)msg.op == AdminOp.TeleportTo || (AdminOp)msg.op == AdminOp.TeleportArea
                || (AdminOp)msg.op == AdminOp.TeleportPlayer) SetTeleportStatus(msg.text, msg.ok);
            else if ((AdminOp)msg.op == AdminOp.SummonPlayer || (AdminOp)msg.op == AdminOp.SummonAll)
                SetSummonStatus(msg.text, msg.ok);
            else if ((AdminOp)msg.op == AdminOp.ItemSpawn) SetItemStatus(msg.text, msg.ok);
            else if ((AdminOp)msg.op == AdminOp.Resupply) SetResupplyStatus(msg.text, msg.ok);
            else { _status = msg.text; _statusOk = msg.ok; }
        }

        /// <summary>
        /// Each style is built once and kept; the ??= leaves an existing style untouched, so
        /// recolouring one during a draw has to be undone by the caller (as DrawSaveSection does).
        /// </summary>
        void EnsureStyles()
        {
            // The title centres its text, which is why the headings below get their own
            // left-aligned style.
            _title ??= UISettings.NoHover(new GUIStyle(GUI.skin.label)
                { fontSize = 12, alignment = TextAnchor.MiddleCenter,
                  normal = { textColor = UISettings.TextColor(new Color(0.92f, 0.88f, 0.96f)) } });
            _label ??= UISettings.NoHover(new GUIStyle(GUI.skin.label)
                { fontSize = 11, alignment = TextAnchor.MiddleLeft,
                  normal = { textColor = UISettings.TextColor(new Color(0.74f, 0.72f, 0.70f)) } });
            _value ??= UISettings.NoHover(new GUIStyle(GUI.skin.label)
                { fontSize = 11, alignment = TextAnchor.MiddleRight,
                  normal = { textColor = UISettings.TextColor(new Color(0.93f, 0.91f, 0.86f)) } });
            // One label widget would center the title and the headings alike -- and
            // the headings have to line up down the left edge.
            _head ??= UISettings.NoHover(new GUIStyle(GUI.skin.label)
                { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
                  normal = { textColor = UISettings.TextColor(AdminUI.Accent) } });
            _small ??= UISettings.NoHover(new GUIStyle(GUI.skin.label)
                { fontSize = 10, alignment = TextAnchor.MiddleLeft, wordWrap = true,
                  normal = { textColor = UISettings.TextColor(AdminUI.Dim) } });
            // Row buttons align text left so list entries and menu items read like a list; _button
            // centres its text.
            _row ??= new GUIStyle(GUI.skin.button) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
            _button ??= new GUIStyle(GUI.skin.button) { fontSize = 11, alignment = TextAnchor.MiddleCenter };
            _field ??= new GUIStyle(GUI.skin.textField)
                { fontSize = 11, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(3, 3, 0, 0) };
        }

        // Read, not maintained: whatever the panel wants input for, the focused
        // control's name is the single place that record lives.
        void SampleCapturing()
        {
            // Read fresh after each window's controls have drawn, so it reflects the focus as the
            // latest layer left it.
            Capturing = GUI.GetNameOfFocusedControl().StartsWith("admin", StringComparison.Ordinal);
        }

        // ------------------------------------------------------------------ the panel

        void DrawPanelLayer()
        {
            // The stamp field is passed by ref so GuiWindows can record which frame it last let
            // through; a true return ends this call before anything draws.
            if (GuiWindows.SkipRepeatedDrag(ref _panelDragFrame)) return;
            UISettings.BeginScaledGui();
            // The gate is applied before the open check, so GuiWindows sees this layer's turn even
            // when the panel is closed.
            GuiWindows.LayerGate("adminPanel", Event.current);
            if (!_panelOpen) return;
            EnsureStyles();
            var e = Event.current;

            // Placement waits for the first draw because ScaledScreen is only right once the
            // scaled GUI has begun.
            if (!_panelPlaced)
            {
                _panelPlaced = true;
                _panelRect.position = new Vector2(UISettings.ScaledScreen.x - PanelWidth - 12, 90);
            }
            // Points back home after a drop left it where nothing can reach it.
            if (GuiWindows.DraggedHome(_panelRect))
                _panelRect.position = new Vector2(UISettings.ScaledScreen.x - PanelWidth - 12, 90);
            // Clamping runs every draw, so a resize that would strand the window pulls it back on
            // screen.
            GuiWindows.ClampToScreen(ref _panelRect);

            // The close button returns at once, so nothing below draws against the state
            // ClosePanel has just reset.
            if (AdminUI.TitleBarWithClose(_panelRect, "Admin", _title, _button))
            {
                ClosePanel();
                return;
            }

            // Content sits 10 in from each side (w = 342 - 20 = 322) and starts below the 20-tall
            // title bar plus 6 of padding.
            float x = _panelRect.x + 10, w = _panelRect.width - 20, y = _panelRect.y + 20 + 6;

            if (!_haveStats)
                GUI.Label(new Rect(x, y, w, 40), "Waiting for the server…", _small);
            else
            {
                // Each section returns the y below its last row, and the next starts 4 lower:
                // SERVER takes 96 (a heading and five rows of 16), WORLD 64, SAVE 64 or 80, and
                // the roster's 78-tall box ends the stack.
                y = DrawServerSection(x, y, w);
                y = DrawWorldSection(x, y + 4, w);
                y = DrawSaveSection(x, y + 4, w);
                y = DrawRoster(x, y + 4, w, e);
            }

            // ----- the things that act on the shard: save, shut down, menus. The
            // status line last, at the bottom where the eye rests after a click.
            y = _panelRect.yMax - 62;
            // Two buttons share the width with a 6 gap: (322 - 6) / 2 = 158 each.
            float half = (w - 6) / 2;
            if (GuiWindows.Button(new Rect(x, y, half, 22),
                                  _confirmSave ? "Save now — again to confirm" : "Save world", _button))
            {
                // Second click sends; the first only arms it and disarms shut down, so one stray
                // click never reaches the server.
                if (_confirmSave) { Send(AdminOp.SaveWorld); _confirmSave = false; _status = "Saving…"; _statusOk = true; }
                else { _confirmSave = true; _confirmShutdown = false; }
            }
            // Background colour is global IMGUI state, so the old value is saved and put back
            // after the red button.
            var prev = GUI.backgroundColor;
            GUI.backgroundColor = new Color(1f, 0.45f, 0.40f);
            if (GuiWindows.Button(new Rect(x + half + 6, y, half, 22),
                                  _confirmShutdown ? "Really shut down?" : "Shut down", _button))
            {
                if (_confirmShutdown) { Send(AdminOp.Shutdown); _confirmShutdown = false; _status = "Shutting down…"; _statusOk = true; }
                else { _confirmShutdown = true; _confirmSave = false; }
            }
            GUI.backgroundColor = prev;
            // Moves below the 22-tall buttons with a 4 gap.
            y += 26;
            // Only opens and raises the menu; its own title bar or Escape closes it.
            if (GuiWindows.Button(new Rect(x, y, w, 22), "Commands", _button))
            {
                _cmdsOpen = true;
                GuiWindows.BringToFront("adminCmds");
            }

            // Drawn in the 14 rows above the bottom edge, under the Commands button.
            AdminUI.Status(new Rect(x, _panelRect.yMax - 15, w, 14), _status, _statusOk, _small);

            // Runs after every control, so a click already used by a button (its type no longer
            // MouseDown) cannot also start a drag.
            LatchDrag(e, _panelRect, 0);
            SampleCapturing();
        }

        // What the server measured since boot, read by the person who can act on it.
        float DrawServerSection(float x, float y, float w)
        {
            // Each Stat row draws a left label and a right-aligned value in the same rect.
            GUI.Label(new Rect(x, y, w, RowH), "SERVER", _head); y += RowH;
            AdminUI.Stat(new Rect(x, y, w, RowH), "Connected",
                $"{_stats.connections} ({_stats.playersInWorld} in world)", _label, _value); y += RowH;
            // tickMs and tickPeakMs are formatted to one decimal; targetFps is printed as sent.
            AdminUI.Stat(new Rect(x, y, w, RowH), "Update",
                $"{_stats.tickMs:0.0} ms (peak {_stats.tickPeakMs:0.0})", _label, _value); y += RowH;
            AdminUI.Stat(new Rect(x, y, w, RowH), "Frames",
                $"{_stats.serverFps:0} fps (target {_stats.targetFps})", _label, _value); y += RowH;
            AdminUI.Stat(new Rect(x, y, w, RowH), "Memory",
                AdminUI.Bytes(_stats.managedMemoryBytes), _label, _value); y += RowH;
            // The last row does not advance y itself; the return adds RowH, so the section ends
            // below it.
            AdminUI.Stat(new Rect(x, y, w, RowH), "Uptime",
                AdminUI.Duration(_stats.uptimeSeconds), _label, _value);
            return y + RowH;
        }

        float DrawWorldSection(float x, float y, float w)
        {
            // Four rows of 16: heading plus three stats.
            GUI.Label(new Rect(x, y, w, RowH), "WORLD", _head); y += RowH;
            AdminUI.Stat(new Rect(x, y, w, RowH), "Mobiles / items",
                $"{_stats.mobiles} / {_stats.items}", _label, _value); y += RowH;
            AdminUI.Stat(new Rect(x, y, w, RowH), "AI awake",
                $"{_stats.aiAwake} / {_stats.spawners} spawners", _label, _value); y += RowH;
            AdminUI.Stat(new Rect(x, y, w, RowH), "Followers", $"{_stats.followerBrains} (never dormant)", _label, _value);
            return y + RowH;
        }

        float DrawSaveSection(float x, float y, float w)
        {
            GUI.Label(new Rect(x, y, w, RowH), "SAVE", _head); y += RowH;
            // A negative elapsed time means no save since boot.
            AdminUI.Stat(new Rect(x, y, w, RowH), "Last save",
                _stats.sinceLastSaveSeconds < 0
                    ? "not since boot"
                    : $"{AdminUI.Duration(_stats.sinceLastSaveSeconds)} ago", _label, _value); y += RowH;
            // A last save time of 0 or less shows a dash rather than a zero duration.
            AdminUI.Stat(new Rect(x, y, w, RowH), "Took",
                _stats.lastSaveMs > 0 ? $"{_stats.lastSaveMs:0} ms, {_stats.lastSaveItems} items" : "—", _label, _value); y += RowH;
            AdminUI.Stat(new Rect(x, y, w, RowH), "Autosave every",
                $"{_stats.autosaveInterval:0}s", _label, _value); y += RowH;
            // The warning row exists only while failures are counted, so the section is 64 tall
            // normally and 80 when saves fail.
            if (_stats.saveFailures > 0)
            {
                // _value is shared by every value label, so its colour is changed only for this
                // row and restored right after.
                var was = _value.normal.textColor;
                _value.normal.textColor = UISettings.TextColor(AdminUI.Bad);   // a failing save is the line to read
                AdminUI.Stat(new Rect(x, y, w, RowH), "SAVES FAILING",
                    $"{_stats.saveFailures} in a row", _label, _value);
                _value.normal.textColor = was;
                y += RowH;
            }
            return y;
        }

        // The people on the shard, named, as the character they are playing as.
        float DrawRoster(float x, float y, float w, Event e)
        {
            GUI.Label(new Rect(x, y, w, RowH), "PLAYERS", _head); y += RowH;
            // Scrolls inside itself: nobody's row is worth the panel growing for.
            var players = _stats.players ?? Array.Empty<AdminPlayerRow>();
            // The box stays 78 tall whatever the player count, about four and a half 16-unit rows.
            var box = new Rect(x, y, w, 78);
            GuiWindows.Panel(box, new Color(0.09f, 0.09f, 0.11f), new Color(0.30f, 0.28f, 0.34f));
            // 18 is left free for the vertical scrollbar inside the box.
            float inner = box.width - 18;
            _rosterScroll = GUI.BeginScrollView(new Rect(box.x + 1, box.y + 1, box.width - 2, box.height - 2),
                                                _rosterScroll,
                                                new Rect(0, 0, inner, Mathf.Max(players.Length * RowH, 1)));
            for (int i = 0; i < players.Length; i++)
            {
                var p = players[i];
                // Rows are placed in the scroll view's own coordinates, starting at 0.
                var r = new Rect(2, i * RowH, inner, RowH);
                // A negative ping marks the host's own connection, shown as "host".
                string ping = p.pingMs < 0 ? "host" : $"{p.pingMs} ms";
                // Name and status share one rect: the label style aligns left and the value style
                // right.
                GUI.Label(r, $"{p.name}  ({p.account})", _label);
                GUI.Label(r, p.dead
                    ? $"dead · {ping}"
                    : $"{p.hits}/{p.hitsMax} · {ping}", _value);
            }
            GUI.EndScrollView();
            // Drawn after EndScrollView, in window coordinates, over the empty box.
            if (players.Length == 0)
                GUI.Label(new Rect(box.x + 6, box.y + 4, box.width - 12, RowH), "Nobody connected.", _small);
            // The roster is the last section, so its bottom is the panel's content bottom.
            return box.yMax;
        }

        // ------------------------------------------------------------------ the commands menu

        void DrawCommandsLayer()
        {
            // Same opening order as the panel: drag-frame skip, scaled GUI, layer gate, then the
            // open check.
            if (GuiWindows.SkipRepeatedDrag(ref _cmdsDragFrame)) return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("adminCmds", Event.current);
            if (!_cmdsOpen) return;
            EnsureStyles();
            var e = Event.current;

            // To the panel's left.
            if (!_cmdsPlaced)
            {
                _cmdsPlaced = true;
                // Uses the panel's position at the menu's first draw: a panel at x 1566 puts the
                // menu at 1566 - 190 - 8 = 1368, level with the panel's top.
                _cmdsRect.position = new Vector2(_panelRect.x - _cmdsRect.width - 8, _panelRect.y);
            }
            GuiWindows.ClampToScreen(ref _cmdsRect);

            // Closing returns before the buttons draw.
            if (AdminUI.TitleBarWithClose(_cmdsRect, "Commands", _title, _button))
            {
                _cmdsOpen = false;
                return;
            }

            float x = _cmdsRect.x + 10, w = _cmdsRect.width - 20;
            float y = _cmdsRect.y + 20 + 8;
            // A local function capturing y, so each call draws one 22-tall button and advances 26.
            void Menu(string label, Action pick)
            {
                if (GuiWindows.Button(new Rect(x, y, w, 22), label, _row)) pick();
                y += 26;
            }

            // Spawners opens AdminWindow, a separate window; the other four editors are the ones
            // in this class.
            Menu("Spawners", AdminWindow.Open);
            Menu("Character editor", OpenCharEditor);
            Menu("Teleport", OpenTeleport);
            Menu("Summon", OpenSummon);
            Menu("Items", OpenItems);
            // These three only send an op. For Resupply, the window opens only when the server
            // replies with an AdminResupplyMsg, in OnResupplyOpen.
            Menu("Dupe", () => Send(AdminOp.Dupe));
            Menu("Lockdown", () => Send(AdminOp.Lockdown));
            Menu("Auto-resupply", () => Send(AdminOp.Resupply));
            y += 2;
            GUI.Label(new Rect(x, y, w, 30), "The console still takes typed commands: help lists them.", _small);

            // Serial 1 is the one Update's Apply uses for _cmdsRect.
            LatchDrag(e, _cmdsRect, 1);
            SampleCapturing();
        }

        /// <summary>
        /// Starts a drag only on a left press inside the window's drag strip, recording the press
        /// point and the window's position so Apply can move it by the difference.
        /// </summary>
        void LatchDrag(Event e, Rect window, uint serial)
        {
            if (e.type == EventType.MouseDown && e.button == 0
                && AdminUI.DragStrip(window).Contains(e.mousePosition))
            {
                _drag.Begin(serial, e.mousePosition, window.position);
                // Using the event stops any control or layer beneath from treating the same press
                // as its own click.
                e.Use();
            }
        }

        // ==================================================================
        //  Character editor
        //
        // A GM working a player: load, change what is wrong, save. Only the stats
        // that were changed and the skills that are ticked are written.
        // ==================================================================

        const float CharWidth = 386;
        /// <summary>
        /// Indices 0 to 2 are the base stats and 3 to 5 are hits, stamina and mana, matching
        /// StatLabels and the hints in DrawCharStats.
        /// </summary>
        const int StatCount = 6;

        static readonly string[] StatLabels = { "Strength", "Dexterity", "Intelligence", "Hits", "Stamina", "Mana" };

        /// <summary>
        /// Height 520 is fixed; the skill list takes whatever the header, stats and footer leave of
        /// it.
        /// </summary>
        Rect _charRect = new Rect(-1, 90, CharWidth, 520);
        bool _charOpen, _charPlaced;
        int _charDragFrame = -1;
        /// <summary>
        /// The field offers names from CharCandidates; picking one or pressing Enter on it loads
        /// that character.
        /// </summary>
        readonly AdminUI.NameField _charName = new AdminUI.NameField("adminCharName");
        bool _charOnlineOnly;
        /// <summary>
        /// Filled only by OnCharList. The online set compares names ignoring case, so a lookup
        /// matches whatever case the server sent.
        /// </summary>
        readonly List<string> _charCandidates = new List<string>();
        readonly HashSet<string> _charOnline = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// _charLoaded stays false until the first character arrives, which keeps Save disabled;
        /// the loaded name, not the text in the name field, is where a save goes.
        /// </summary>
        bool _charLoaded;
        string _charLoadedName = "";
        bool _charLoadedOnline;
        /// <summary>
        /// Shown as "/max" hints next to hits, stamina and mana; they are not edited.
        /// </summary>
        int _charHitsMax, _charStamMax, _charManaMax;
        /// <summary>
        /// Any positive value shows the buff note under the stat table.
        /// </summary>
        int _charLiveStr, _charLiveDex, _charLiveInt;

        /// <summary>
        /// What the server last sent; StatDirty compares the typed text against it.
        /// </summary>
        readonly int[] _statLoaded = new int[StatCount];
        readonly string[] _statText = new string[StatCount];
        /// <summary>
        /// The three skill arrays are indexed by a skill's byte value and sized 64; ids at 64 or
        /// above coming from the server are skipped when a sheet is filled.
        /// </summary>
        readonly float[] _skillLoaded = new float[64];
        readonly string[] _skillText = new string[64];
        readonly bool[] _skillInclude = new bool[64];
        Vector2 _skillScroll;

        string _charStatus = "";
        bool _charStatusOk = true;

        /// <summary>
        /// The template list draws below the footer's load button; its names come from
        /// OnTemplateList.
        /// </summary>
        readonly AdminUI.Dropdown _templateDrop = new AdminUI.Dropdown();
        readonly List<string> _templates = new List<string>();
        string _templateName = "";

        // Sorted once, not by every repaint.
        static SkillName[] _skillsSorted;
        /// <summary>
        /// The sort is by display name ignoring case, done on a clone so SkillNames.All keeps enum
        /// order, which the save paths rely on.
        /// </summary>
        static SkillName[] SkillsSorted()
        {
            if (_skillsSorted == null)
            {
                _skillsSorted = (SkillName[])SkillNames.All.Clone();
                Array.Sort(_skillsSorted, (a, b) => string.Compare(
                    SkillNames.Display(a), SkillNames.Display(b), StringComparison.OrdinalIgnoreCase));
            }
            return _skillsSorted;
        }

        void RegisterCharEditorLayer()
        {
            // The hit test is the method below, so the layer covers the window plus any open list.
            GuiWindows.RegisterLayer("adminChar", CharEditorCovers, DrawCharEditorLayer);
        }

        // Covers where a visible dropdown list is -- like every suggestion list
        // here, it is part of the window rather than of the field, so a click on
        // it is not a click through.
        bool CharEditorCovers(Vector2 guiPoint)
        {
            // A closed editor claims nothing, even where its lists were last drawn.
            if (!_charOpen) return false;
            return _charRect.Contains(guiPoint)
                || _charName.SuggestionRect.Contains(guiPoint)
                || (_templateDrop.Open && _templateDrop.ListRect.Contains(guiPoint));
        }

        /// <summary>
        /// Opening asks for the character names and the templates; both arrive later through
        /// OnCharList and OnTemplateList.
        /// </summary>
        void OpenCharEditor()
        {
            _charOpen = true;
            GuiWindows.BringToFront("adminChar");
            RequestCharList();
            Send(AdminOp.TemplateList);   // so the dropdown has its names before it opens
        }

        /// <summary>
        /// Closes both lists as well, so neither is left covering the screen without its window.
        /// </summary>
        void CloseCharEditor()
        {
            _charOpen = false;
            _templateDrop.Open = _charName.Open = false;
        }

        /// <summary>
        /// Serial 2 matches the one DrawCharEditorLayer passes to LatchDrag.
        /// </summary>
        void DragCharEditor(WindowDrag drag, Vector2 at)
        {
            drag.Apply(2, ref _charRect, at);
        }

        void RequestCharList()
        {
            Send(AdminOp.CharList);
        }

        // Every known character, or only those online when the filter is on.
        IReadOnlyList<string> OnlineFilteredCandidates(bool onlineOnly)
        {
            // Without the filter this returns the shared list itself; with it, a new list is built
            // on every call, so callers should not keep it.
            if (!onlineOnly) return _charCandidates;
            var online = new List<string>();
            foreach (var name in _charCandidates)
                if (_charOnline.Contains(name)) online.Add(name);
            return online;
        }

        /// <summary>
        /// Used as the name field's candidates on every draw, so a filter change shows up at once.
        /// </summary>
        IReadOnlyList<string> CharCandidates() => OnlineFilteredCandidates(_charOnlineOnly);

        /// <summary>
        /// The same list feeds the character, item, summon and teleport name fields, so whichever
        /// window asked, all of them see the new names.
        /// </summary>
        void OnCharList(AdminCharListMsg msg)
        {
            _charCandidates.Clear();
            _charOnline.Clear();    // a reply, not a delta
            foreach (var r in msg.rows ?? Array.Empty<AdminCharRow>())
            {
                // Every row is a candidate; only those flagged online also enter the set the
                // filter checks.
                _charCandidates.Add(r.name);
                if (r.online) _charOnline.Add(r.name);
            }
        }

        void OnTemplateList(AdminTemplateListMsg msg)
        {
            // A null names array leaves the list empty, and the footer button then reads "no
            // templates".
            _templates.Clear();
            _templates.AddRange(msg.names ?? Array.Empty<string>());
        }

        void SetCharStatus(string text, bool ok)
        {
            _charStatus = text;
            _charStatusOk = ok;
        }

        // A loaded character, or a template pasted in -- the same reply shape,
        // so one handler fills the table, the skills and, for a character, the name.
        void OnCharData(AdminCharDataMsg msg)
        {
            // The server's reason goes to the editor's status line in red, and nothing already in
            // the boxes changes.
            if (!msg.found)
            {
                SetCharStatus(msg.reason, false);
                return;
            }
            // A template leaves the loaded character, its baseline and the name alone and only
            // overwrites the boxes it lists; a listed stat that differs from the character's value
            // becomes dirty and will be saved.
            if (msg.isTemplate)
            {
                foreach (var st in msg.stats ?? Array.Empty<AdminStatEdit>())
                    if (st.field < StatCount) _statText[st.field] = st.value.ToString(CultureInfo.InvariantCulture);
                foreach (var sk in msg.skills ?? Array.Empty<AdminSkillEdit>())
                    if (sk.skill < _skillText.Length)
                    {
                        // "0.#" drops a trailing zero and keeps one decimal: 50.0 shows as "50"
                        // and 72.3 as "72.3".
                        _skillText[sk.skill] = sk.value.ToString("0.#", CultureInfo.InvariantCulture);
                        _skillInclude[sk.skill] = true;   // pasting a template arms exactly what it lists
                    }
                // Nothing is sent yet; the count is of ticked skills, which may include some
                // ticked before the paste.
                SetCharStatus($"Loaded template '{msg.name}' — {IncludedSkillCount()} skills ticked. Press Save to apply.", true);
                return;
            }

            // A real character replaces the whole sheet, so nothing from the previous one
            // survives.
            _charLoaded = true;
            _charLoadedName = msg.name;
            _charLoadedOnline = msg.online;
            _charHitsMax = msg.hitsMax;
            _charStamMax = msg.stamMax;
            _charManaMax = msg.manaMax;
            _charLiveStr = msg.liveStr;
            _charLiveDex = msg.liveDex;
            _charLiveInt = msg.liveInt;
            // The name field shows the server's spelling of the name that was loaded.
            _charName.Set(msg.name);

            // Every stat is zeroed first, so one the reply leaves out shows "0" with a baseline of
            // 0 and is not dirty.
            for (int i = 0; i < StatCount; i++) { _statLoaded[i] = 0; _statText[i] = "0"; }
            foreach (var st in msg.stats ?? Array.Empty<AdminStatEdit>())
                if (st.field < StatCount)
                {
                    _statLoaded[st.field] = st.value;
                    _statText[st.field] = st.value.ToString(CultureInfo.InvariantCulture);
                }

            // Loading clears every tick, so a save never carries skills armed for the previous
            // character.
            for (int i = 0; i < _skillLoaded.Length; i++)
            { _skillLoaded[i] = 0; _skillText[i] = "0"; _skillInclude[i] = false; }
            foreach (var sk in msg.skills ?? Array.Empty<AdminSkillEdit>())
                if (sk.skill < _skillLoaded.Length)
                {
                    _skillLoaded[sk.skill] = sk.value;
                    _skillText[sk.skill] = sk.value.ToString("0.#", CultureInfo.InvariantCulture);
                }

            SetCharStatus($"Loaded {msg.name} ({(msg.online ? "online" : "offline")}).", true);
        }

        // Only what has been edited is worth sending.
        bool StatDirty(int index) =>
            int.TryParse(_statText[index], out var v) && v != _statLoaded[index];

        /// <summary>
        /// Parsed with the invariant culture, the same one the boxes were filled with; differences
        /// up to 0.001 count as unchanged.
        /// </summary>
        bool SkillDirty(int id) =>
            float.TryParse(_skillText[id], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            && Mathf.Abs(v - _skillLoaded[id]) > 0.001f;

        /// <summary>
        /// Counts only ids in SkillNames.All, so ticks left at other indices are never counted.
        /// </summary>
        int IncludedSkillCount()
        {
            int count = 0;
            foreach (SkillName id in SkillNames.All)
                if (_skillInclude[(byte)id]) count++;
            return count;
        }

        /// <summary>
        /// Any dirty stat arms Save; skills arm it only when ticked, because only ticked skills are
        /// sent.
        /// </summary>
        bool AnythingToSave()
        {
            for (int i = 0; i < StatCount; i++)
                if (StatDirty(i)) return true;
            // A ticked skill is enough to arm Save.
            return IncludedSkillCount() > 0;
        }

        /// <summary>
        /// Used by the All and None buttons; only enum members change.
        /// </summary>
        void SetAllSkillIncludes(bool on)
        {
            foreach (SkillName id in SkillNames.All) _skillInclude[(byte)id] = on;
        }

        /// <summary>
        /// Sends dirty stats floored at 0 and ticked skills clamped to 0..100, so "120" goes as 100
        /// and a ticked but unchanged skill is sent at its current value.
        /// </summary>
        void SendCharSave()
        {
            var stats = new List<AdminStatEdit>();
            for (int i = 0; i < StatCount; i++)
                if (StatDirty(i) && int.TryParse(_statText[i], out var v))
                    stats.Add(new AdminStatEdit { field = (byte)i, value = Mathf.Max(0, v) });

            var skills = new List<AdminSkillEdit>();
            foreach (SkillName id in SkillNames.All)   // enum order: deterministic
            {
                byte b = (byte)id;
                if (_skillInclude[b]
                    && float.TryParse(_skillText[b], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    skills.Add(new AdminSkillEdit { skill = b, value = Mathf.Clamp(v, 0, 100) });
            }

            // Addressed to the loaded name, not the text now in the name field, so editing the
            // field after loading cannot redirect the save.
            NetworkClient.Send(new AdminSheetMsg
            {
                op = (byte)AdminOp.CharSave,
                text = _charLoadedName,
                stats = stats.ToArray(),
                skills = skills.ToArray()
            });
            SetCharStatus("Saving…", true);
            // Reload so the boxes show what now stands.
            Send(AdminOp.CharLoad, _charLoadedName);
        }

        /// <summary>
        /// A template takes a snapshot of every parseable box, ticked or not and unclamped, so it
        /// can be pasted back later; the result arrives through OnResult as TemplateSave.
        /// </summary>
        void SendTemplateSave()
        {
            string name = _templateName.Trim();
            // Only a name with something other than spaces goes; the status line says so
            // otherwise.
            if (name.Length == 0) { SetCharStatus("Give the template a name first.", false); return; }
            var stats = new List<AdminStatEdit>();
            for (int i = 0; i < StatCount; i++)
                if (int.TryParse(_statText[i], out var v))
                    stats.Add(new AdminStatEdit { field = (byte)i, value = v });
            var skills = new List<AdminSkillEdit>();
            foreach (SkillName id in SkillNames.All)
            {
                byte b = (byte)id;
                if (float.TryParse(_skillText[b], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    skills.Add(new AdminSkillEdit { skill = b, value = v });
            }
            NetworkClient.Send(new AdminSheetMsg
            {
                op = (byte)AdminOp.TemplateSave, text = name,
                stats = stats.ToArray(), skills = skills.ToArray()
            });
        }

        /// <summary>
        /// The layout runs top to bottom: header, stats, skills, footer, then the two lists last so
        /// they draw over the window.
        /// </summary>
        void DrawCharEditorLayer()
        {
            if (GuiWindows.SkipRepeatedDrag(ref _charDragFrame)) return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("adminChar", Event.current);
            if (!_charOpen) return;
            EnsureStyles();
            var e = Event.current;

            // Both the first draw and a drag that ends out of reach put the editor at 40, 70.
            if (!_charPlaced) { _charPlaced = true; _charRect.position = new Vector2(40, 70); }
            if (GuiWindows.DraggedHome(_charRect)) _charRect.position = new Vector2(40, 70);
            GuiWindows.ClampToScreen(ref _charRect);

            // Enter takes the listed line; a name only goes when one is chosen.
            if (_charName.HandleKeys(e, out var typed) && typed != null)
                Send(AdminOp.CharLoad, typed);

            if (AdminUI.TitleBarWithClose(_charRect, "Character editor", _title, _button))
            {
                CloseCharEditor();
                return;
            }

            // The same overlap guard the paperdoll uses: while a visible dropdown
            // list owns this point, its clicks belong to it and this window's own
            // controls see the event as ignored.
            var type = e.type;
            // While the pointer is over an open suggestion list or template list, mouse events are
            // turned into Ignore for the window's own controls drawn below. The type is put back
            // after DrawCharFooter, before the lists draw, so only the lists see the click. Moving
            // the lists above the restore, or the window's controls below it, would break this
            // split.
            bool gate = AdminUI.IsMouseEvent(type) && (
                (_charName.SuggestionRect != Rect.zero && _charName.SuggestionRect.Contains(e.mousePosition))
                || (_templateDrop.Open && _templateDrop.ListRect.Contains(e.mousePosition)));
            // The same event is reused, so its real type is kept in type and put back below.
            if (gate) e.type = EventType.Ignore;

            // With CharWidth 386 the content is 366 wide, starting 10 in.
            float x = _charRect.x + 10, w = _charRect.width - 20;
            float y = _charRect.y + 20 + 6;

            // Each section returns the y below it; the footer is given the skills' bottom plus 4.
            y = DrawCharHeader(x, y, w, e);
            y = DrawCharStats(x, y + 4, w);
            y = DrawCharSkills(x, y + 4, w, e);        // the rest of the window beneath it
            DrawCharFooter(x, y + 4, w, e);

            if (gate) e.type = type;   // the suggestion list's own rows catch the click
            // Drawn after the restore, so a click on a suggestion reaches it; a picked name loads
            // that character at once.
            var chosen = _charName.DrawSuggestions(e, _row);
            if (chosen != null) Send(AdminOp.CharLoad, chosen);

            // The template dropdown list, if open: clicking a name loads it into the
            // template box; clicking elsewhere just closes it.
            if (_templateDrop.Open)
            {
                // The list is anchored 78 above the window's bottom, just under the footer's load
                // button, and sized 17 per name plus 4, at most 90: three templates give 55, and
                // an empty list still gets 21.
                var listRect = new Rect(x, _charRect.yMax - 78, w * 0.5f,
                    Mathf.Min(Mathf.Max(_templates.Count, 1) * 17f + 4f, 90f));
                // A negative return means nothing was picked this event.
                int picked = _templateDrop.DrawList(listRect, _templates, _row);
                if (picked >= 0)
                {
                    // The picked name goes into the template box as well, so Save template or
                    // Delete act on it next.
                    _templateName = _templates[picked];
                    Send(AdminOp.TemplateLoad, _templateName);
                }
            }

            // Serial 2 is the one DragCharEditor applies.
            LatchDrag(e, _charRect, 2);
            SampleCapturing();
        }

        // Name row, the load/save buttons, and what a save would write.
        float DrawCharHeader(float x, float y, float w, Event e)
        {
            // Name, its field and the online filter share one 18-tall row; the load, save and
            // refresh buttons sit on the row below.
            GUI.Label(new Rect(x, y, 40, 18), "Name", _label);
            string before = _charName.Text;
            // The field is the content width less 42 for the label and 92 for the checkbox: 366 -
            // 134 = 232.
            _charName.DrawField(new Rect(x + 42, y, w - 42 - 92, 18), e, CharCandidates(), _field);
            // Typing in the name field closes the template list. Opening the template list (in
            // DrawCharFooter) closes the name suggestions. Only one of the two lists is ever open
            // at a time, because both would cover the same area.
            if (_charName.Text != before) _templateDrop.Open = false;   // names and templates share a dropdown's time
            // Turning the filter on or off opens the suggestions, so the newly filtered names
            // appear right away.
            bool filterBefore = _charOnlineOnly;
            _charOnlineOnly = AdminUI.Checkbox(new Rect(x + w - 86, y, 86, 18), _charOnlineOnly, "Online only", e, _label);
            if (_charOnlineOnly != filterBefore) _charName.Open = true;   // the list opens under the field
            y += 22;

            // The server resolves the name, so the box needs no client-side guessing.
            float third = (w - 12) / 3;
            // Load sends the trimmed text as typed; an empty field only sets the status line.
            if (GuiWindows.Button(new Rect(x, y, third, 20), "Load", _button))
            {
                string name = _charName.Text.Trim();
                if (name.Length == 0) SetCharStatus("Type a character name first.", false);
                else Send(AdminOp.CharLoad, name);
            }
            // Save is disabled until a character is loaded and AnythingToSave finds a change;
            // GUI.enabled is global, so it is set back to true right after.
            GUI.enabled = _charLoaded && AnythingToSave();
            if (GuiWindows.Button(new Rect(x + third + 6, y, third, 20), "Save", _button)) SendCharSave();
            GUI.enabled = true;
            // Refresh asks for the names again, for when players log in or out while the editor is
            // open.
            if (GuiWindows.Button(new Rect(x + (third + 6) * 2, y, third, 20), "Refresh list", _button)) RequestCharList();
            y += 24;

            // The summary is recomputed every draw from the same tests SendCharSave uses; one
            // changed stat and two ticked skills reads "will write 1 stat, 2 skills".
            if (_charLoaded)
            {
                string note = _charLoadedOnline ? "online" : "offline";
                int included = IncludedSkillCount();
                int statsToWrite = 0;
                for (int i = 0; i < StatCount; i++) if (StatDirty(i)) statsToWrite++;
                string shape = statsToWrite == 0 && included == 0
                    ? "nothing ticked or changed"
                    : $"will write {statsToWrite} stat{(statsToWrite == 1 ? "" : "s")}, "
                      + $"{included} skill{(included == 1 ? "" : "s")}";
                GUI.Label(new Rect(x, y, w, 14), $"Editing {_charLoadedName} ({note}) — {shape}", _small);
                y += 15;
            }
            return y;
        }

        float DrawCharStats(float x, float y, float w)
        {
            // A heading then three rows of two columns, each row 20 tall.
            GUI.Label(new Rect(x, y, w, 14), "STATS", _head);
            y += 15;

            // Stat i goes to column i % 2 and row i / 2: Hits (3) lands in the right column of the
            // second row, at y + 20.
            float column = (w - 8) / 2;
            for (int i = 0; i < StatCount; i++)
            {
                float cx = x + (i % 2) * (column + 8), cy = y + (i / 2) * 20;
                GUI.Label(new Rect(cx, cy, column - 62, 18), StatLabels[i], _label);
                GUI.SetNextControlName("adminStat" + i);
                // The box takes up to four digits, so a stat can be typed up to 9999; a null entry
                // shows "0".
                _statText[i] = AdminUI.DigitsOnly(GUI.TextField(
                    new Rect(cx + column - 60, cy, 42, 18), _statText[i] ?? "0", 4, _field));

                // Only hits, stamina and mana have a maximum to show.
                string hint = i switch
                {
                    3 => $"/{_charHitsMax}",
                    4 => $"/{_charStamMax}",
                    5 => $"/{_charManaMax}",
                    _ => ""
                };
                if (hint.Length > 0) GUI.Label(new Rect(cx + column - 16, cy, 30, 18), hint, _small);
            }
            // The three stat rows add 60 in all.
            y += 3 * 20;

            // The note appears only when the server sent a positive live value for at least one
            // base stat.
            if (_charLiveStr > 0 || _charLiveDex > 0 || _charLiveInt > 0)
            {
                GUI.Label(new Rect(x, y, w, 14),
                    $"Base values shown. Currently buffed to {_charLiveStr}/{_charLiveDex}/{_charLiveInt}.", _small);
                y += 15;
            }
            return y;
        }

        /// <summary>
        /// Draws the tick count, the All and None buttons, and a scroll list with one 18-tall row
        /// per skill in display-name order.
        /// </summary>
        float DrawCharSkills(float x, float y, float w, Event e)
        {
            int included = IncludedSkillCount();
            GUI.Label(new Rect(x, y, w - 130, 14), included == 0 ? "SKILLS" : $"SKILLS — {included} ticked", _head);
            // All and None change only enum skills; what they tick is what a save will send.
            if (GuiWindows.Button(new Rect(x + w - 96, y - 2, 44, RowH), "All", _button)) SetAllSkillIncludes(true);
            if (GuiWindows.Button(new Rect(x + w - 48, y - 2, 48, RowH), "None", _button)) SetAllSkillIncludes(false);
            y += 15;

            // Fills whatever the window can spare above the template footer.
            float listH = _charRect.yMax - y - 74;
            var box = new Rect(x, y, w, listH);
            GuiWindows.Panel(box, new Color(0.09f, 0.09f, 0.11f), new Color(0.30f, 0.28f, 0.34f));

            // The sorted array is made once, not per repaint: this loop runs every
            // frame the window is up.
            var ids = SkillsSorted();
            // 20 is kept for the scrollbar.
            float inner = box.width - 20;
            _skillScroll = GUI.BeginScrollView(new Rect(box.x + 1, box.y + 1, box.width - 2, box.height - 2),
                                               _skillScroll,
                                               new Rect(0, 0, inner, ids.Length * 18));
            for (int i = 0; i < ids.Length; i++)
            {
                // Rows are in sorted order, but every array lookup uses the skill's byte id.
                int id = (byte)ids[i];
                var r = new Rect(2, i * 18, inner, 18);

                // Green marks a ticked skill and brown one changed but not ticked, which a save
                // would not send.
                if (_skillInclude[id]) GuiWindows.Fill(r, new Color(0.20f, 0.26f, 0.18f));
                else if (SkillDirty(id)) GuiWindows.Fill(r, new Color(0.26f, 0.20f, 0.10f));

                var tickBox = new Rect(r.x + 2, r.y + 3, 12, 12);
                GuiWindows.Outline(tickBox, AdminUI.Accent);
                if (_skillInclude[id]) GuiWindows.Fill(new Rect(tickBox.x + 3, tickBox.y + 3, 6, 6), AdminUI.Accent);

                // The click area stops 56 short of the right edge, so clicks on the value box edit
                // it instead of flipping the tick.
                var toggle = new Rect(r.x, r.y, r.width - 56, 18);
                // Handled by hand rather than with a toggle control; using the event keeps the
                // label or field from taking the same click.
                if (e.type == EventType.MouseDown && e.button == 0 && toggle.Contains(e.mousePosition))
                { _skillInclude[id] = !_skillInclude[id]; e.Use(); }

                GUI.Label(new Rect(r.x + 18, r.y, r.width - 76, 18), SkillNames.Display(ids[i]), _label);

                GUI.SetNextControlName("adminSkill" + id);
                // Up to five characters, enough for "100.0"; no digits-only filter here, so a
                // decimal point can be typed.
                string v = GUI.TextField(new Rect(r.xMax - 52, r.y + 1, 46, 16), _skillText[id] ?? "0", 5, _field);
                // Only a change arms the tick; clearing the box to blank still leaves it ticked,
                // and SendCharSave skips text that does not parse.
                if (v != _skillText[id]) { _skillText[id] = v; _skillInclude[id] = true; }   // typed digits arm it too
            }
            GUI.EndScrollView();
            return box.yMax;
        }

        // Template name (or the dropdown), its three buttons, and the status line.
        void DrawCharFooter(float x, float y, float w, Event e)
        {
            // The template box and the list button split the width at half = (366 - 8) / 2 = 179.
            float half = (w - 8) / 2;
            GUI.Label(new Rect(x, y, 60, 18), "Template", _label);
            GUI.SetNextControlName("adminTemplateName");
            // Template names are capped at 24 characters.
            _templateName = GUI.TextField(new Rect(x + 62, y, half - 62, 18), _templateName ?? "", 24, _field);
            bool dropWas = _templateDrop.Open;
            // After the button draws, a list that has just opened closes the name suggestions,
            // keeping to one open list at a time.
            _templateDrop.DrawButton(new Rect(x + half + 8, y, half, 18),
                                     _templates.Count == 0 ? "no templates" : "load…", _label, _button);
            if (_templateDrop.Open && !dropWas) _charName.Open = false;
            y += 22;

            float third = (w - 12) / 3;
            // Save template stays enabled with an empty name; SendTemplateSave reports that case
            // itself.
            if (GuiWindows.Button(new Rect(x, y, third, 20), "Save template", _button)) SendTemplateSave();
            // Load and Delete need a name other than spaces, so they are disabled when the box is
            // blank.
            GUI.enabled = _templateName.Trim().Length > 0;
            if (GuiWindows.Button(new Rect(x + third + 6, y, third, 20), "Load template", _button))
                Send(AdminOp.TemplateLoad, _templateName.Trim());
            if (GuiWindows.Button(new Rect(x + (third + 6) * 2, y, third, 20), "Delete", _button))
                Send(AdminOp.TemplateDelete, _templateName.Trim());
            GUI.enabled = true;
            y += 22;

            // The editor's own status line, filled by SetCharStatus from local checks and server
            // results.
            AdminUI.Status(new Rect(x, y, w, 14), _charStatus, _charStatusOk, _small);
        }

        // ==================================================================
        //  Items
        //
        // Spawn any catalogued item in a player's backpack: search the art
        // catalogue (MapRenderer's statics, names and icons both) and send the
        // graphic and the amount for whoever is named.
        // ==================================================================

        const float ItemsWidth = 300;
        /// <summary>
        /// How many rows fit in the list; the draw loop covers ItemRows + 3 rows starting one above
        /// the first visible.
        /// </summary>
        const int ItemRows = 9;
        /// <summary>
        /// Each row is drawn 33 tall, leaving a 1-unit gap to the next.
        /// </summary>
        const float ItemRowH = 34;
        const float ItemsHeight = 523;
        /// <summary>
        /// Resolved by UISettings.SettingsFilePath, so favorites persist on this machine across
        /// sessions.
        /// </summary>
        const string ItemFavoritesFile = "AdminItemFavorites.txt";

        /// <summary>
        /// As with the other windows, the -1 only marks it unplaced until first draw.
        /// </summary>
        Rect _itemsRect = new Rect(-1, 90, ItemsWidth, ItemsHeight);
        bool _itemsOpen, _itemsPlaced;
        int _itemsDragFrame = -1;
        string _itemFilter = "";
        string _itemAmount = "1";
        readonly AdminUI.NameField _itemPlayer = new AdminUI.NameField("adminItemPlayer");
        /// <summary>
        /// The items window lists only online players by default.
        /// </summary>
        bool _itemOnlineOnly = true;
        string _itemStatus = "";
        bool _itemStatusOk = true;
        Vector2 _itemScroll;
        /// <summary>
        /// 0 is the All tab and 1 the Favorites tab.
        /// </summary>
        int _itemsTab;
        /// <summary>
        /// 0 stands for no choice; SendItemSpawn refuses it, and editing the filter resets it to 0.
        /// </summary>
        ushort _itemChosen;

        /// <summary>
        /// Static, so every panel object and both the items and resupply lists share one catalogue.
        /// </summary>
        static ItemEntry[] _catalogue;
        readonly List<ItemEntry> _itemMatches = new List<ItemEntry>();
        /// <summary>
        /// Cache keys for _itemMatches: the filter, catalogue length, tab and favorites version it
        /// was last built for; the -1 starts make the first call rebuild.
        /// </summary>
        string _itemMatchedFor;
        int _itemMatchCount = -1;
        int _itemMatchedTab = -1;
        int _itemMatchedFavs = -1;

        /// <summary>
        /// Static and loaded at most once per run; every change is written back to the favorites
        /// file.
        /// </summary>
        static readonly HashSet<ushort> ItemFavorites = new HashSet<ushort>();
        static bool _itemFavsLoaded;
        /// <summary>
        /// Bumped on each real change, so the Favorites tab rebuilds even when one item is removed
        /// and another added, leaving the count the same.
        /// </summary>
        static int _itemFavsVersion;

        GUIStyle _itemsTabStyle, _itemName;

        /// <summary>
        /// A catalogue row: the graphic id, its display name, and a lowercase copy made once so
        /// searches can use an ordinal substring test.
        /// </summary>
        readonly struct ItemEntry
        {
            public readonly ushort Graphic;
            public readonly string Name;
            public readonly string Lower;

            public ItemEntry(ushort graphic, string name)
            {
                Graphic = graphic;
                Name = name;
                Lower = name.ToLowerInvariant();
            }
        }

        void RegisterItemsLayer()
        {
            // The item window has no dropdown, so only its name suggestions add to its area.
            GuiWindows.RegisterLayer("adminItems", ItemsCovers, DrawItemsLayer);
        }

        bool ItemsCovers(Vector2 guiPoint)
        {
            if (!_itemsOpen) return false;
            // The suggestion rect is checked whenever the window is open; an empty rect claims no
            // point.
            return _itemsRect.Contains(guiPoint) || _itemPlayer.SuggestionRect.Contains(guiPoint);
        }

        /// <summary>
        /// The pack field defaults to the admin's own character only when it is empty, so a name
        /// typed earlier is kept.
        /// </summary>
        void OpenItems()
        {
            _itemsOpen = true;
            GuiWindows.BringToFront("adminItems");
            RequestCharList();
            if (_itemPlayer.Text.Length == 0) _itemPlayer.Set(LocalCharacterName());
        }

        void CloseItems()
        {
            _itemsOpen = false;
            _itemPlayer.Open = false;
        }

        /// <summary>
        /// Serial 5 is the one DrawItemsLayer passes to LatchDrag.
        /// </summary>
        void DragItems(WindowDrag drag, Vector2 at)
        {
            drag.Apply(5, ref _itemsRect, at);
        }

        void SetItemStatus(string text, bool ok)
        {
            _itemStatus = text;
            _itemStatusOk = ok;
        }

        /// <summary>
        /// Empty when there is no local player, no NetworkMobile on it, or no name set.
        /// </summary>
        static string LocalCharacterName()
        {
            var me = NetworkClient.localPlayer;
            var nm = me != null ? me.GetComponent<NetworkMobile>() : null;
            return nm != null ? (nm.mobileName ?? "") : "";
        }

        /// <summary>
        /// The loaded flag is set before the read, so a missing or unreadable file is not tried
        /// again this run; a read error is logged and leaves the set as it was.
        /// </summary>
        static void EnsureItemFavoritesLoaded()
        {
            if (_itemFavsLoaded) return;
            _itemFavsLoaded = true;
            try
            {
                string path = UISettings.SettingsFilePath(ItemFavoritesFile);
                if (!System.IO.File.Exists(path)) return;
                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    string l = raw.Trim();
                    // Blank lines and lines starting with # are skipped before parsing.
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    // The file is read as hex to match the X4 format SetItemFavorite writes. Blank
                    // lines, lines starting with # and lines that do not parse are skipped.
                    if (ushort.TryParse(l, NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out var g)) ItemFavorites.Add(g);
                }
            }
            catch (Exception ex) { Debug.LogWarning($"AdminPanel: could not read item favorites ({ex.Message})"); }
        }

        /// <summary>
        /// HashSet.Add and Remove return false when nothing changed, and then neither the version
        /// nor the file is touched.
        /// </summary>
        static void SetItemFavorite(ushort graphic, bool favorite)
        {
            EnsureItemFavoritesLoaded();
            bool changed = favorite ? ItemFavorites.Add(graphic) : ItemFavorites.Remove(graphic);
            if (!changed) return;
            _itemFavsVersion++;   // the tab's match cache keys on this, not the favorite count
            try
            {
                string path = UISettings.SettingsFilePath(ItemFavoritesFile);
                // The settings folder is created first, since the file may be written before
                // anything else has made it.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                var sorted = new List<ushort>(ItemFavorites);
                sorted.Sort();
                var lines = new List<string>
                {
                    "# UO-Clone admin item favorites (tiledata graphic ids, hex).",
                };
                // Written sorted, one graphic per line as four hex digits: 255 becomes "00FF".
                foreach (var g in sorted) lines.Add(g.ToString("X4"));
                System.IO.File.WriteAllLines(path, lines);
            }
            catch (Exception ex) { Debug.LogWarning($"AdminPanel: could not save item favorites ({ex.Message})"); }
        }

        // The whole catalogue: every graphic with a name, sorted once. An empty
        // result is not cached -- the art is still arriving then.
        static ItemEntry[] Catalogue()
        {
            // Once a non-empty catalogue is built it is kept for the life of the process.
            if (_catalogue != null) return _catalogue;
            var map = MapRenderer.Instance;
            // Until MapRenderer exists and reports Built, callers get an empty array and the lists
            // say the art is not loaded.
            if (map == null || !map.Built) return Array.Empty<ItemEntry>();
            var built = new List<ItemEntry>(16384);
            // Every possible ushort graphic is asked for its name, all 65536 of them; the list is
            // presized for 16384.
            for (int g = 0; g < 0x10000; g++)
            {
                string name = map.StaticName((ushort)g);
                // Graphics with a blank name or the name "NoName" (any case) are left out.
                if (string.IsNullOrWhiteSpace(name) || string.Equals(name, "NoName", StringComparison.OrdinalIgnoreCase)) continue;
                built.Add(new ItemEntry((ushort)g, name));
            }
            if (built.Count == 0) return Array.Empty<ItemEntry>();
            // Sorted by name ignoring case, then by graphic, so items sharing a name always list
            // in the same order.
            built.Sort((a, b) =>
            {
                int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : a.Graphic.CompareTo(b.Graphic);
            });
            _catalogue = built.ToArray();
            return _catalogue;
        }

        // Recomputed when the filter, the tab, or the set of favorites changes -- not per repaint.
        void RebuildItemMatches()
        {
            // Favorites are loaded first, because the Favorites tab filters on them.
            EnsureItemFavoritesLoaded();
            var catalogue = Catalogue();
            // The catalogue length is part of the key, so the list fills itself in the moment the
            // art arrives and the length goes from 0 to its full size.
            if (_itemMatchedFor == _itemFilter && _itemMatchCount == catalogue.Length
                && _itemMatchedTab == _itemsTab && _itemMatchedFavs == _itemFavsVersion) return;
            // Scrolling resets only for a new filter or tab; starring an item rebuilds the list
            // but keeps its place.
            bool resetScroll = _itemMatchedFor != _itemFilter || _itemMatchedTab != _itemsTab;
            _itemMatchedFor = _itemFilter;
            _itemMatchCount = catalogue.Length;
            _itemMatchedTab = _itemsTab;
            _itemMatchedFavs = _itemFavsVersion;
            _itemMatches.Clear();
            // The filter is trimmed and lowercased to match ItemEntry.Lower; an empty needle lets
            // every entry through.
            string needle = _itemFilter.Trim().ToLowerInvariant();
            foreach (var e in catalogue)
            {
                // On the Favorites tab anything not starred is skipped before the text test.
                if (_itemsTab == 1 && !ItemFavorites.Contains(e.Graphic)) continue;
                if (needle.Length != 0 && e.Lower.IndexOf(needle, StringComparison.Ordinal) < 0) continue;
                _itemMatches.Add(e);
            }
            if (resetScroll) _itemScroll = Vector2.zero;   // a new search starts at its top
        }

        /// <summary>
        /// Needs a chosen item and an amount of at least 1. The amount box holds up to five digits,
        /// so 99999 is possible and is clamped to 60000; the graphic travels in x and the amount in
        /// y.
        /// </summary>
        void SendItemSpawn()
        {
            if (_itemChosen == 0) { SetItemStatus("Pick an item from the list first.", false); return; }
            if (!int.TryParse(_itemAmount, out var qty) || qty < 1)
            { SetItemStatus("Amount must be a whole number of at least 1.", false); return; }
            qty = Mathf.Clamp(qty, 1, 60000);
            string who = _itemPlayer.Text.Trim();
            // The trimmed player name is sent even when empty; the server decides what an empty
            // target means, and its answer comes back through OnResult as ItemSpawn.
            Send(AdminOp.ItemSpawn, who, false, _itemChosen, qty, 0);
        }

        /// <summary>
        /// Same frame of steps as the other windows: skip, scale, gate, open check, placement,
        /// keys, title bar, then the overlap gate over the controls.
        /// </summary>
        void DrawItemsLayer()
        {
            if (GuiWindows.SkipRepeatedDrag(ref _itemsDragFrame)) return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("adminItems", Event.current);
            if (!_itemsOpen) return;
            EnsureStyles();
            var e = Event.current;

            if (!_itemsPlaced)
            {
                _itemsPlaced = true;
                // Default spot 40, 80, used on first draw and after a drag that ends out of reach.
                _itemsRect.position = new Vector2(40, 80);
            }
            if (GuiWindows.DraggedHome(_itemsRect))
                _itemsRect.position = new Vector2(40, 80);
            GuiWindows.ClampToScreen(ref _itemsRect);

            // Keys before the title bar, so Enter in the name closes its list rather than the window.
            _itemPlayer.HandleKeys(e, out _);

            if (AdminUI.TitleBarWithClose(_itemsRect, "Items", _title, _button))
            {
                CloseItems();
                return;
            }

            var type = e.type;
            // This uses the same split as the character editor: the type is ignored here and
            // restored after the status line, before DrawSuggestions.
            bool gate = AdminUI.IsMouseEvent(type) && _itemPlayer.SuggestionRect != Rect.zero
                && _itemPlayer.SuggestionRect.Contains(e.mousePosition);
            // While set to Ignore, the tabs, filter, list and buttons below do not react to a
            // click meant for a suggestion row.
            if (gate) e.type = EventType.Ignore;

            float x = _itemsRect.x + 10, w = _itemsRect.width - 20;
            float y = _itemsRect.y + 20 + 6;

            // Two tabs side by side; the favorites label carries the current count.
            DrawItemsTab(0, "All", new Rect(x, y, 90, 18), e);
            DrawItemsTab(1, $"Favorites ({FavCount()})", new Rect(x + 94, y, 110, 18), e);
            y += 20;

            GUI.Label(new Rect(x, y, w, 14), "ITEM", _head);
            y += 15;
            GUI.SetNextControlName("adminItemFilter");
            // Any edit to the filter also clears the chosen item, since it may no longer be in the
            // list.
            string f = GUI.TextField(new Rect(x, y, w, 18), _itemFilter, 32, _field);
            if (f != _itemFilter) { _itemFilter = f; _itemChosen = 0; }
            y += 20;

            // Called every draw but returns early unless a cache key changed.
            RebuildItemMatches();
            int matches = _itemMatches.Count;
            // An empty result is explained in order: art not loaded, no favorites at all, no
            // favorites matching, or no catalogue match.
            GUI.Label(new Rect(x, y, w, 14),
                matches == 0
                    ? (Catalogue().Length == 0 ? "art not loaded yet"
                       : (_itemsTab == 1 ? (ItemFavorites.Count == 0
                            ? "no favorites yet - use the little box on any row"
                            : "no favorite matches") : "nothing matches"))
                    : $"{matches} item{(matches == 1 ? "" : "s")}",
                _small);
            y += 15;

            // The list fills the window's middle -- the window is tall on purpose, so
            // a search reads as a list.
            DrawItemList(e, new Rect(x, y, w, 306));
            y += 312;

            // Amount, then the player; Spawn sends the two together.
            GUI.Label(new Rect(x, y, 56, 18), "amount", _label);
            GUI.SetNextControlName("adminItemAmount");
            // Digits only and five at most, which SendItemSpawn later clamps.
            _itemAmount = AdminUI.DigitsOnly(GUI.TextField(new Rect(x + 58, y, 60, 18), _itemAmount, 5, _field));
            y += 22;

            GUI.Label(new Rect(x, y, w, 14), "INTO WHOSE PACK", _head);
            y += 15;
            // Candidates come through the online filter on each draw, so toggling Online takes
            // effect right away.
            _itemPlayer.DrawField(new Rect(x, y, w - 86, 18), e, OnlineFilteredCandidates(_itemOnlineOnly), _field);
            _itemOnlineOnly = AdminUI.Checkbox(
                new Rect(x + w - 82, y, 82, 18), _itemOnlineOnly, "Online", e, _label);
            y += 22;

            // Spawn sends both the amount and the player with the chosen item; checks happen
            // inside SendItemSpawn.
            if (GuiWindows.Button(new Rect(x, y, w, 20), "Spawn", _button)) SendItemSpawn();
            y += 24;
            AdminUI.Status(new Rect(x, y, w, 26), _itemStatus, _itemStatusOk, _small);

            if (gate) e.type = type;   // the suggestion list's own rows catch the click
            // The return is not used: a picked name only fills the field.
            _itemPlayer.DrawSuggestions(e, _row);
            LatchDrag(e, _itemsRect, 5);
            SampleCapturing();
        }

        // The matching catalogue as rows of icon, name and graphic, clicked to choose.
        void DrawItemList(Event e, Rect area)
        {
            // Draws only the rows near the scroll position, since the catalogue can hold thousands
            // of entries.
            GuiWindows.Panel(area, new Color(0.09f, 0.09f, 0.11f), AdminUI.Border);
            int count = _itemMatches.Count;
            var view = new Rect(area.x + 2, area.y + 2, area.width - 4, area.height - 4);
            // Width for a scrollbar is set aside only when the rows are taller than the view.
            float inner = view.width - (count * ItemRowH > view.height ? RowH : 0);
            _itemScroll = GUI.BeginScrollView(view, _itemScroll,
                                              new Rect(0, 0, inner, count * ItemRowH));
            // Rows start one above the first visible one: at scroll 170 the first visible is 170 /
            // 34 = 5, so drawing starts at 4 and runs to 4 + 11 = 15, capped at the last match.
            int start = Mathf.Max(0, Mathf.FloorToInt(_itemScroll.y / ItemRowH) - 1);
            int end = Mathf.Min(count - 1, start + ItemRows + 2);
            for (int i = start; i <= end; i++)
            {
                var entry = _itemMatches[i];
                var row = new Rect(0, i * ItemRowH, inner, 33);
                // The chosen row keeps its purple highlight; any other row under the pointer gets
                // the hover fill.
                if (entry.Graphic == _itemChosen) GuiWindows.Fill(row, new Color(0.30f, 0.26f, 0.36f));
                else if (row.Contains(e.mousePosition)) GuiWindows.Fill(row, new Color(0.18f, 0.17f, 0.21f));

                // 30 by 30 art cell; DrawItemIcon shrinks larger art to fit.
                DrawItemIcon(new Rect(row.x + 2, row.y + 1, 30, 30), entry.Graphic);
                GUI.Label(new Rect(row.x + ItemRowH + 2, row.y, row.width - ItemRowH - 50, 18),
                          entry.Name, ItemNameStyle());
                GUI.Label(new Rect(row.xMax - 50, row.y + 15, 48, 14),
                          $"0x{entry.Graphic:X4}", _small);

                // The star sits inside the row, so its click is tested first and used, which keeps
                // the row below from also taking it as a choice.
                var star = new Rect(row.xMax - RowH, row.y + 2, 12, 12);
                bool saved = ItemFavorites.Contains(entry.Graphic);
                GuiWindows.Outline(star, new Color(0.48f, 0.42f, 0.28f));
                if (saved) GuiWindows.Fill(new Rect(star.x + 2, star.y + 2, 8, 8), new Color(0.85f, 0.68f, 0.25f));
                if (e.type == EventType.MouseDown && e.button == 0 && star.Contains(e.mousePosition))
                {
                    SetItemFavorite(entry.Graphic, !saved);
                    e.Use();
                }
                // Choosing drops keyboard focus, so a text field that had focus stops claiming
                // input and Capturing goes false.
                if (e.type == EventType.MouseDown && e.button == 0 && row.Contains(e.mousePosition))
                {
                    _itemChosen = entry.Graphic;
                    GUI.FocusControl(null);
                    e.Use();
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Loads the favorites first, so the tab label shows the saved count on the very first
        /// draw.
        /// </summary>
        static int FavCount()
        {
            EnsureItemFavoritesLoaded();
            return ItemFavorites.Count;
        }

        // A small segmented tab in the player-sheet register (gold hairline, bark fill).
        void DrawItemsTab(int index, string label, Rect rect, Event e)
        {
            // The selected tab gets the lighter fill; both share the outline.
            bool sel = _itemsTab == index;
            GuiWindows.Fill(rect, sel ? new Color(0.32f, 0.27f, 0.18f) : new Color(0.18f, 0.16f, 0.13f));
            GuiWindows.Outline(rect, new Color(0.48f, 0.42f, 0.28f));
            // Built here rather than in EnsureStyles, on the first tab draw.
            _itemsTabStyle ??= UISettings.NoHover(new GUIStyle(GUI.skin.label)
            { fontSize = 11, alignment = TextAnchor.MiddleCenter,
              normal = { textColor = UISettings.TextColor(new Color(0.93f, 0.91f, 0.86f)) } });
            // The text rect comes from GuiWindows.TextFits for this style and label.
            GUI.Label(GuiWindows.TextFits(rect, _itemsTabStyle, label), label, _itemsTabStyle);
            // A press on the tab switches it; RebuildItemMatches notices the new tab and resets
            // the scroll.
            if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition))
            { _itemsTab = index; e.Use(); }
        }

        /// <summary>
        /// One name style shared by the item list, the resupply catalogue and the rule sheet.
        /// </summary>
        GUIStyle ItemNameStyle()
        {
            return _itemName ??= UISettings.NoHover(new GUIStyle(GUI.skin.label)
            { fontSize = 11, alignment = TextAnchor.MiddleLeft,
              normal = { textColor = UISettings.TextColor(new Color(0.93f, 0.91f, 0.86f)) } });
        }

        // The static's art, centred in the cell; nothing when the art is absent.
        static void DrawItemIcon(Rect cell, ushort graphic)
        {
            // Nothing is drawn when the map or the sprite is missing, leaving the cell empty.
            if (MapRenderer.Instance == null) return;
            var sprite = MapRenderer.Instance.GetStaticSprite(graphic);
            if (sprite == null || sprite.texture == null) return;
            var tex = sprite.texture;
            // The scale is capped at 1 so small art is never enlarged: a 60 by 30 texture in a 30
            // by 30 cell scales by 0.5 to 30 by 15 and sits 7.5 down from the cell's top.
            float scale = Mathf.Min(1f, Mathf.Min(cell.width / tex.width, cell.height / tex.height));
            float w = tex.width * scale, h = tex.height * scale;
            GUI.DrawTexture(new Rect(cell.x + (cell.width - w) * 0.5f, cell.y + (cell.height - h) * 0.5f, w, h),
                tex, ScaleMode.StretchToFill, true);
        }

        // ==================================================================
        //  Auto-resupply
        //
        // Edits one container's refill sheet: the server opens this window with the
        // container's current rules, and Apply replaces them outright.
        // ==================================================================

        const float ResupWidth = 320;
        /// <summary>
        /// The rule sheet shows five rows of 24, a 120-tall area that scrolls past that.
        /// </summary>
        const int ResupRuleRows = 5;
        const float ResupRuleRowH = 24;
        /// <summary>
        /// The add-item catalogue shows six 34-tall rows, 204 in all.
        /// </summary>
        const int ResupListRows = 6;
        const float ResupHeight = 498;

        Rect _resupRect = new Rect(-1, 90, ResupWidth, ResupHeight);
        bool _resupOpen, _resupPlaced;
        int _resupDragFrame = -1;
        /// <summary>
        /// The container serial arrives with the open message and is sent back with Apply, so the
        /// save goes to the container that was opened.
        /// </summary>
        uint _resupContainer;
        string _resupContainerName = "";
        readonly List<ResupRule> _resupRules = new List<ResupRule>();
        Vector2 _resupRuleScroll;
        string _resupFilter = "";
        readonly List<ItemEntry> _resupMatches = new List<ItemEntry>();
        string _resupMatchedFor;
        int _resupMatchCount = -1;
        Vector2 _resupListScroll;
        string _resupStatus = "";
        bool _resupStatusOk = true;

        /// <summary>
        /// A class rather than a struct, so the quantity box in the sheet edits the stored rule in
        /// place.
        /// </summary>
        sealed class ResupRule
        {
            public ushort Graphic;
            public string Name;
            /// <summary>
            /// A rule added from the catalogue starts at "1"; rules from the server get the amount
            /// it sent.
            /// </summary>
            public string QtyText = "1";
        }

        void RegisterResupplyLayer()
        {
            GuiWindows.RegisterLayer("adminResupply", ResupplyCovers, DrawResupplyLayer);
        }

        bool ResupplyCovers(Vector2 guiPoint)
        {
            // This window has no suggestion list, so its rect is its whole area.
            return _resupOpen && _resupRect.Contains(guiPoint);
        }

        /// <summary>
        /// Every open message replaces the sheet wholesale and clears the status line, then shows
        /// and raises the window.
        /// </summary>
        void OnResupplyOpen(AdminResupplyMsg msg)
        {
            _resupContainer = msg.containerSerial;
            _resupContainerName = msg.containerName ?? "";
            _resupRules.Clear();
            if (msg.rows != null)
                foreach (var row in msg.rows)
                    _resupRules.Add(new ResupRule
                    {
                        Graphic = row.graphic,
                        Name = CatalogueName(row.graphic),
                        QtyText = row.amount.ToString()
                    });
            _resupStatus = "";
            _resupStatusOk = true;
            _resupOpen = true;
            GuiWindows.BringToFront("adminResupply");
        }

        /// <summary>
        /// The rules are left as they are; the next open message replaces them anyway.
        /// </summary>
        void CloseResupply()
        {
            _resupOpen = false;
        }

        void DragResupply(WindowDrag drag, Vector2 at)
        {
            // Serial 6 is the one DrawResupplyLayer passes to LatchDrag.
            drag.Apply(6, ref _resupRect, at);
        }

        void SetResupplyStatus(string text, bool ok)
        {
            _resupStatus = text;
            _resupStatusOk = ok;
        }

        // The catalogue's own name for a graphic, or a bare id when the art is missing.
        static string CatalogueName(ushort graphic)
        {
            // Returns the map's name for the graphic, or "item 0x" followed by four hex digits
            // when the map is missing or has no name, for example "item 0x0010" for graphic 16.
            string name = MapRenderer.Instance != null ? MapRenderer.Instance.StaticName(graphic) : "";
            return string.IsNullOrEmpty(name) ? $"item 0x{graphic:X4}" : name;
        }

        /// <summary>
        /// Sends every rule as it stands, so the server's sheet is replaced with exactly this list;
        /// an empty list sends zero rows.
        /// </summary>
        void SendResupplyApply()
        {
            var rows = new List<AdminResupplyRow>();
            foreach (var rule in _resupRules)
            {
                // A blank amount means 1; amounts are clamped to 1..60000.
                int amount = int.TryParse(rule.QtyText, out var typed) ? typed : 1;
                rows.Add(new AdminResupplyRow
                {
                    graphic = rule.Graphic,
                    amount = (ushort)Mathf.Clamp(amount, 1, 60000)
                });
            }
            // Bound first so the result coming back through OnResult has a handler.
            EnsureHandlers();
            NetworkClient.Send(new AdminResupplySaveMsg
            {
                containerSerial = _resupContainer,
                rows = rows.ToArray()
            });
        }

        // Recomputed when the filter changes or the catalogue (re)builds -- not per repaint.
        void RebuildResupMatches()
        {
            // Unlike the items list there is no tab or favorites key here, and any rebuild,
            // including the catalogue arriving, returns the list to its top.
            var catalogue = Catalogue();
            if (_resupMatchedFor == _resupFilter && _resupMatchCount == catalogue.Length) return;
            _resupMatchedFor = _resupFilter;
            _resupMatchCount = catalogue.Length;
            _resupMatches.Clear();
            string needle = _resupFilter.Trim().ToLowerInvariant();
            foreach (var e in catalogue)
            {
                if (needle.Length != 0 && e.Lower.IndexOf(needle, StringComparison.Ordinal) < 0) continue;
                _resupMatches.Add(e);
            }
            _resupListScroll = Vector2.zero;   // a new search starts at its top
        }

        /// <summary>
        /// No name field and no dropdown, so there is no overlap gate in this window.
        /// </summary>
        void DrawResupplyLayer()
        {
            if (GuiWindows.SkipRepeatedDrag(ref _resupDragFrame)) return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("adminResupply", Event.current);
            if (!_resupOpen) return;
            EnsureStyles();
            var e = Event.current;

            if (!_resupPlaced)
            {
                _resupPlaced = true;
                // Default spot 60, 70, used on first draw and after a drag that ends out of reach.
                _resupRect.position = new Vector2(60, 70);
            }
            if (GuiWindows.DraggedHome(_resupRect))
                _resupRect.position = new Vector2(60, 70);
            GuiWindows.ClampToScreen(ref _resupRect);

            if (AdminUI.TitleBarWithClose(_resupRect, "Auto-resupply", _title, _button))
            {
                CloseResupply();
                return;
            }

            float x = _resupRect.x + 10, w = _resupRect.width - 20;
            float y = _resupRect.y + 20 + 6;

            GUI.Label(new Rect(x, y, w, 14), "Container: " + _resupContainerName, _small);
            y += 15;

            GUI.Label(new Rect(x, y, w, 14), "KEEP STOCKED", _head);
            y += 15;
            // The sheet's area is 5 rows of 24; y then moves 6 past it.
            DrawResupRules(e, new Rect(x, y, w, ResupRuleRows * ResupRuleRowH));
            y += ResupRuleRows * ResupRuleRowH + 6;

            GUI.Label(new Rect(x, y, w, 14), "ADD ITEM", _head);
            y += 15;
            GUI.SetNextControlName("adminResupFilter");
            string filter = GUI.TextField(new Rect(x, y, w, 18), _resupFilter, 32, _field);
            // The new filter is only stored here; RebuildResupMatches below notices the change.
            if (filter != _resupFilter) _resupFilter = filter;
            y += 20;

            RebuildResupMatches();
            int matches = _resupMatches.Count;
            GUI.Label(new Rect(x, y, w, 14),
                matches == 0
                    ? (Catalogue().Length == 0 ? "art not loaded yet" : "nothing matches")
                    : $"{matches} item{(matches == 1 ? "" : "s")} - click one to add it",
                _small);
            y += 15;
            // Then 6 rows of 34 for the catalogue, with the Apply button 6 below.
            DrawResupCatalogue(e, new Rect(x, y, w, ResupListRows * ItemRowH));
            y += ResupListRows * ItemRowH + 6;

            // With no rules the button warns that applying will clear the container's sheet.
            if (GuiWindows.Button(new Rect(x, y, w, 20),
                                  _resupRules.Count == 0 ? "Apply (clears all rules)" : "Apply", _button))
                SendResupplyApply();
            y += 24;

            AdminUI.Status(new Rect(x, y, w, 26), _resupStatus, _resupStatusOk, _small);

            LatchDrag(e, _resupRect, 6);
            SampleCapturing();
        }

        // The rule sheet: what is kept stocked and how many, each row removable.
        void DrawResupRules(Event e, Rect area)
        {
            // An empty sheet shows a hint instead of a scroll view.
            GuiWindows.Panel(area, new Color(0.09f, 0.09f, 0.11f), AdminUI.Border);
            if (_resupRules.Count == 0)
            {
                GUI.Label(new Rect(area.x + 6, area.y + 4, area.width - 12, RowH),
                          "No rules yet - click items below.", _small);
                return;
            }
            var view = new Rect(area.x + 2, area.y + 2, area.width - 4, area.height - 4);
            float inner = view.width - (_resupRules.Count * ResupRuleRowH > view.height ? RowH : 0);
            _resupRuleScroll = GUI.BeginScrollView(view, _resupRuleScroll,
                                                   new Rect(0, 0, inner, _resupRules.Count * ResupRuleRowH));
            // A removal is held until the loop ends, so the list is not changed while it is being
            // walked; at most one row goes per event.
            int removeAt = -1;
            for (int i = 0; i < _resupRules.Count; i++)
            {
                var rule = _resupRules[i];
                var row = new Rect(0, i * ResupRuleRowH, inner, 22);
                DrawItemIcon(new Rect(row.x + 2, row.y + 1, 20, 20), rule.Graphic);
                GUI.Label(new Rect(row.x + 26, row.y + 2, row.width - 116, 18), rule.Name, ItemNameStyle());
                // Control names follow the row index, so after a removal the rows below take on
                // new names.
                GUI.SetNextControlName("adminResupQty" + i);
                // Digits only, five at most; SendResupplyApply turns a blank into 1 and clamps the
                // rest.
                rule.QtyText = AdminUI.DigitsOnly(GUI.TextField(
                    new Rect(row.xMax - 88, row.y + 2, 60, 18), rule.QtyText, 5, _field));
                if (GuiWindows.Button(new Rect(row.xMax - 22, row.y + 2, 18, 18), "x", _row)) removeAt = i;
            }
            GUI.EndScrollView();
            if (removeAt >= 0) _resupRules.RemoveAt(removeAt);
        }

        // The filtered catalogue: icon, name, graphic; a click adds the rule.
        void DrawResupCatalogue(Event e, Rect area)
        {
            // The same partial drawing as the item list: from one row above the first visible
            // through ResupListRows + 2 more, capped at the last match.
            GuiWindows.Panel(area, new Color(0.09f, 0.09f, 0.11f), AdminUI.Border);
            int count = _resupMatches.Count;
            var view = new Rect(area.x + 2, area.y + 2, area.width - 4, area.height - 4);
            float inner = view.width - (count * ItemRowH > view.height ? RowH : 0);
            _resupListScroll = GUI.BeginScrollView(view, _resupListScroll,
                                                   new Rect(0, 0, inner, count * ItemRowH));
            int start = Mathf.Max(0, Mathf.FloorToInt(_resupListScroll.y / ItemRowH) - 1);
            int end = Mathf.Min(count - 1, start + ResupListRows + 2);
            for (int i = start; i <= end; i++)
            {
                var entry = _resupMatches[i];
                var row = new Rect(0, i * ItemRowH, inner, 33);
                // This list only adds rules, so it has a hover fill and no chosen-row highlight.
                if (row.Contains(e.mousePosition)) GuiWindows.Fill(row, new Color(0.18f, 0.17f, 0.21f));
                DrawItemIcon(new Rect(row.x + 2, row.y + 1, 30, 30), entry.Graphic);
                GUI.Label(new Rect(row.x + ItemRowH + 2, row.y, row.width - ItemRowH - 50, 18),
                          entry.Name, ItemNameStyle());
                GUI.Label(new Rect(row.xMax - 50, row.y + 15, 48, 14),
                          $"0x{entry.Graphic:X4}", _small);
                // A click adds the item and drops keyboard focus from the filter box.
                if (e.type == EventType.MouseDown && e.button == 0 && row.Contains(e.mousePosition))
                {
                    AddResupRule(entry);
                    GUI.FocusControl(null);
                    e.Use();
                }
            }
            GUI.EndScrollView();
        }

        // A graphic already listed is not added twice -- the server would only take the
        // first row for it anyway, which looked like the click had done nothing at all.
        void AddResupRule(ItemEntry entry)
        {
            // A graphic already on the sheet only sets a red status line; anything else is
            // appended with the default amount of 1.
            foreach (var rule in _resupRules)
                if (rule.Graphic == entry.Graphic)
                {
                    SetResupplyStatus($"{entry.Name} is already on the sheet.", false);
                    return;
                }
            _resupRules.Add(new ResupRule { Graphic = entry.Graphic, Name = entry.Name });
            SetResupplyStatus("", true);
        }

        // ==================================================================
        //  Summon
        //
        // Pull a player to where the admin is standing, one by name or every one
        // online, optionally with their pets.
        // ==================================================================

        const float SummonWidth = 268;

        /// <summary>
        /// Placed at 40, 360 on first draw; the height fits the player row, the pets box, two
        /// buttons and the status line.
        /// </summary>
        Rect _summonRect = new Rect(-1, 90, SummonWidth, 196);
        bool _summonOpen, _summonPlaced;
        int _summonDragFrame = -1;
        readonly AdminUI.NameField _summonPlayer = new AdminUI.NameField("adminSummonPlayer");
        bool _summonOnlineOnly = true;
        /// <summary>
        /// The pets choice goes with both the single summon and the summon-all, as the request's
        /// flag.
        /// </summary>
        bool _summonPets = true;
        /// <summary>
        /// Armed by the first click on summon-all; reopening or closing the window disarms it.
        /// </summary>
        bool _confirmSummonAll;
        string _summonStatus = "";
        bool _summonStatusOk = true;

        void RegisterSummonLayer()
        {
            GuiWindows.RegisterLayer("adminSummon", SummonCovers, DrawSummonLayer);
        }

        bool SummonCovers(Vector2 guiPoint)
        {
            if (!_summonOpen) return false;
            return _summonRect.Contains(guiPoint) || _summonPlayer.SuggestionRect.Contains(guiPoint);
        }

        /// <summary>
        /// Opening clears any armed summon-all and asks for fresh names for the suggestions.
        /// </summary>
        void OpenSummon()
        {
            _summonOpen = true;
            _confirmSummonAll = false;
            GuiWindows.BringToFront("adminSummon");
            RequestCharList();
        }

        void CloseSummon()
        {
            _summonOpen = false;
            _summonPlayer.Open = false;
            _confirmSummonAll = false;
        }

        void DragSummon(WindowDrag drag, Vector2 at)
        {
            drag.Apply(4, ref _summonRect, at);
        }

        void SetSummonStatus(string text, bool ok)
        {
            _summonStatus = text;
            _summonStatusOk = ok;
        }

        /// <summary>
        /// A null or blank name only sets the status line; otherwise the trimmed name goes with the
        /// pets flag.
        /// </summary>
        void SendSummon(string name)
        {
            string target = (name ?? "").Trim();
            if (target.Length == 0) { SetSummonStatus("Type a player's name first.", false); return; }
            Send(AdminOp.SummonPlayer, target, flag: _summonPets);
        }

        void DrawSummonLayer()
        {
            if (GuiWindows.SkipRepeatedDrag(ref _summonDragFrame)) return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("adminSummon", Event.current);
            if (!_summonOpen) return;
            EnsureStyles();
            var e = Event.current;

            // Both the first draw and a drag that ends out of reach put it at 40, 360.
            if (!_summonPlaced) { _summonPlaced = true; _summonRect.position = new Vector2(40, 360); }
            if (GuiWindows.DraggedHome(_summonRect)) _summonRect.position = new Vector2(40, 360);
            GuiWindows.ClampToScreen(ref _summonRect);

            // Keys before the title bar, so Enter in the name is taken by its list
            // rather than by the window.
            _summonPlayer.HandleKeys(e, out _);

            if (AdminUI.TitleBarWithClose(_summonRect, "Summon", _title, _button))
            {
                CloseSummon();
                return;
            }

            var type = e.type;
            // Only the name field has a list here, so it is the only rect that can gate mouse
            // events.
            bool gate = AdminUI.IsMouseEvent(type) && _summonPlayer.SuggestionRect != Rect.zero
                && _summonPlayer.SuggestionRect.Contains(e.mousePosition);
            if (gate) e.type = EventType.Ignore;

            float x = _summonRect.x + 10, w = _summonRect.width - 20;
            float y = _summonRect.y + 20 + 6;

            GUI.Label(new Rect(x, y, w, 14), "PLAYER", _head);
            y += 15;
            // The field is w - 86 wide, leaving room for the Online checkbox on the same row.
            _summonPlayer.DrawField(new Rect(x, y, w - 86, 18), e, OnlineFilteredCandidates(_summonOnlineOnly), _field);
            _summonOnlineOnly = AdminUI.Checkbox(
                new Rect(x + w - 82, y, 82, 18), _summonOnlineOnly, "Online", e, _label);
            y += 22;

            _summonPets = AdminUI.Checkbox(new Rect(x, y, w, 18), _summonPets, "Bring their pets", e, _label);
            y += 22;

            // Sends the field's text as typed; the server resolves the name.
            if (GuiWindows.Button(new Rect(x, y, w, 20), "Bring player here", _button))
                SendSummon(_summonPlayer.Text);
            y += 26;

            GUI.Label(new Rect(x, y, w, 14), "EVERYONE", _head);
            y += 15;
            var prev = GUI.backgroundColor;
            // An orange tint marks the button that moves every online player; the old colour is
            // restored afterwards.
            GUI.backgroundColor = new Color(1f, 0.72f, 0.40f);
            if (GuiWindows.Button(new Rect(x, y, w, 20),
                                  _confirmSummonAll ? "Really summon everyone?" : "Summon all online", _button))
            {
                // The second click sends and disarms; the first only changes the label.
                if (_confirmSummonAll) { Send(AdminOp.SummonAll, flag: _summonPets); _confirmSummonAll = false; }
                else _confirmSummonAll = true;
            }
            GUI.backgroundColor = prev;
            y += 24;

            AdminUI.Status(new Rect(x, y, w, 26), _summonStatus, _summonStatusOk, _small);

            if (gate) e.type = type;
            // Picking a suggestion only fills the field; nothing is sent until the button is
            // pressed.
            _summonPlayer.DrawSuggestions(e, _row);
            LatchDrag(e, _summonRect, 4);
            SampleCapturing();
        }

        // ==================================================================
        //  Teleport
        //
        // Three ways to move, one window: straight to a coordinate, to a place
        // saved by name, or to a player. The named places live on the server,
        // shared by every admin.
        // ==================================================================

        const float TeleWidth = 268;

        /// <summary>
        /// Placed at 40, 70 on first draw, the same spot as the character editor.
        /// </summary>
        Rect _teleRect = new Rect(-1, 90, TeleWidth, 268);
        bool _teleOpen, _telePlaced;
        int _teleDragFrame = -1;
        /// <summary>
        /// Kept as text so the boxes can be blank or half-typed; they are parsed only when Go is
        /// pressed.
        /// </summary>
        string _teleX = "", _teleY = "", _teleZ = "";
        string _areaName = "";
        /// <summary>
        /// _areas and _areaNames are filled together in OnAreaList, so an index picked from the
        /// name list points to the same row in _areas.
        /// </summary>
        readonly List<AdminAreaRow> _areas = new List<AdminAreaRow>();
        readonly List<string> _areaNames = new List<string>();
        readonly AdminUI.Dropdown _areaDrop = new AdminUI.Dropdown();
        readonly AdminUI.NameField _telePlayer = new AdminUI.NameField("adminTelePlayer");
        /// <summary>
        /// Online-only is on by default for teleport candidates.
        /// </summary>
        bool _teleOnlineOnly = true;
        string _teleStatus = "";
        bool _teleStatusOk = true;

        void RegisterTeleportLayer()
        {
            GuiWindows.RegisterLayer("adminTele", TeleportCovers, DrawTeleportLayer);
        }

        // Covers where a visible suggestion list is -- like the paperdolls', those
        // lists are part of this window rather than of the field under them.
        bool TeleportCovers(Vector2 guiPoint)
        {
            if (!_teleOpen) return false;
            return _teleRect.Contains(guiPoint)
                || _telePlayer.SuggestionRect.Contains(guiPoint)
                || (_areaDrop.Open && _areaDrop.ListRect.Contains(guiPoint));
        }

        /// <summary>
        /// Opening asks for both the saved places and the player names; both arrive later through
        /// their handlers.
        /// </summary>
        void OpenTeleport()
        {
            _teleOpen = true;
            GuiWindows.BringToFront("adminTele");
            Send(AdminOp.AreaList);
            RequestCharList();
        }

        void CloseTeleport()
        {
            _teleOpen = false;
            _areaDrop.Open = false;
            _telePlayer.Open = false;
        }

        void DragTeleport(WindowDrag drag, Vector2 at)
        {
            drag.Apply(3, ref _teleRect, at);
        }

        /// <summary>
        /// A null rows array leaves both lists empty, and the button then reads "no places saved".
        /// </summary>
        void OnAreaList(AdminAreaListMsg msg)
        {
            _areas.Clear();
            _areaNames.Clear();
            foreach (var r in msg.rows ?? Array.Empty<AdminAreaRow>())
            {
                _areas.Add(r);
                _areaNames.Add(r.name);
            }
        }

        void SetTeleportStatus(string text, bool ok)
        {
            _teleStatus = text;
            _teleStatusOk = ok;
        }

        /// <summary>
        /// Called on each draw, so toggling Online changes the suggestions at once.
        /// </summary>
        IReadOnlyList<string> TeleportCandidates() => OnlineFilteredCandidates(_teleOnlineOnly);

        void DrawTeleportLayer()
        {
            if (GuiWindows.SkipRepeatedDrag(ref _teleDragFrame)) return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("adminTele", Event.current);
            if (!_teleOpen) return;
            EnsureStyles();
            var e = Event.current;

            if (!_telePlaced) { _telePlaced = true; _teleRect.position = new Vector2(40, 70); }
            if (GuiWindows.DraggedHome(_teleRect)) _teleRect.position = new Vector2(40, 70);
            GuiWindows.ClampToScreen(ref _teleRect);

            // Enter in the name takes the list's line -- the character editor's convention.
            if (_telePlayer.HandleKeys(e, out var typedName) && typedName != null)
                Send(AdminOp.TeleportPlayer, typedName);

            if (AdminUI.TitleBarWithClose(_teleRect, "Teleport", _title, _button))
            {
                CloseTeleport();
                return;
            }

            var type = e.type;
            bool gate = AdminUI.IsMouseEvent(type) && (
                (_telePlayer.SuggestionRect != Rect.zero && _telePlayer.SuggestionRect.Contains(e.mousePosition))
                || (_areaDrop.Open && _areaDrop.ListRect.Contains(e.mousePosition)));
            // The real type is restored after the status line, before the suggestion list and the
            // place list draw.
            if (gate) e.type = EventType.Ignore;  // a visible dropdown owns this point; its rows catch the click

            float x = _teleRect.x + 10, w = _teleRect.width - 20;
            float y = _teleRect.y + 20 + 6;

            GUI.Label(new Rect(x, y, w, 14), "COORDINATES", _head);
            y += 15;
            // X and Y take five digits apiece, Z four.
            float coord = 46;
            GUI.Label(new Rect(x, y, 14, 18), "X", _label);
            GUI.SetNextControlName("adminTeleX");
            // DigitsOnly keeps a minus sign out, so only non-negative coordinates can be typed.
            _teleX = AdminUI.DigitsOnly(GUI.TextField(new Rect(x + 14, y, coord, 18), _teleX, 5, _field));
            GUI.Label(new Rect(x + 14 + coord + 8, y, 14, 18), "Y", _label);
            GUI.SetNextControlName("adminTeleY");
            _teleY = AdminUI.DigitsOnly(GUI.TextField(new Rect(x + 28 + coord + 8, y, coord, 18), _teleY, 5, _field));
            GUI.Label(new Rect(x + 28 + coord * 2 + 16, y, 14, 18), "Z", _label);
            GUI.SetNextControlName("adminTeleZ");
            // Z takes four digits in a 36-wide box.
            _teleZ = AdminUI.DigitsOnly(GUI.TextField(new Rect(x + 42 + coord * 2 + 16, y, 36, 18), _teleZ, 4, _field));
            y += 21;
            // X and Y must both parse; a blank or unparseable Z goes as 0. X "1500" with Y blank
            // only sets the status line.
            if (GuiWindows.Button(new Rect(x, y, w, 20), "Go to coordinates", _button))
            {
                if (int.TryParse(_teleX, out var cx) && int.TryParse(_teleY, out var cy))
                    Send(AdminOp.TeleportTo, x: cx, y: cy,
                        z: int.TryParse(_teleZ, out var cz) ? cz : 0);
                else SetTeleportStatus("X and Y have to be numbers.", false);
            }
            y += 26;

            GUI.Label(new Rect(x, y, w, 14), "PLACES", _head);
            y += 15;
            // Kept so the place list can draw directly under this button later in the call.
            var dropRect = new Rect(x, y, w, 18);
            bool dropWas = _areaDrop.Open;
            _areaDrop.DrawButton(dropRect,
                                 _areaNames.Count == 0 ? "no places saved" : "choose a place…",
                                 _label, _button);
            // A newly opened place list closes the player suggestions, since both would cover the
            // same area.
            if (_areaDrop.Open && !dropWas) _telePlayer.Open = false;  // same overlap rule as the sheets
            y += 22;
            GUI.SetNextControlName("adminAreaName");
            // Place names are capped at 24 characters.
            _areaName = GUI.TextField(new Rect(x, y, w - 96, 18), _areaName ?? "", 24, _field);
            // Only the trimmed name is sent; the coordinate boxes are not part of the request.
            if (GuiWindows.Button(new Rect(x + w - 92, y, 92, 18), "Save here", _button))
            {
                if (_areaName.Trim().Length == 0) SetTeleportStatus("Name the place first.", false);
                else Send(AdminOp.AreaSave, _areaName.Trim());
            }
            y += 22;

            GUI.Label(new Rect(x, y, w, 14), "PLAYER", _head);
            y += 15;
            string before = _telePlayer.Text;
            _telePlayer.DrawField(new Rect(x, y, w - 86, 18), e, TeleportCandidates(), _field);
            // Any typing in the player field closes the place list.
            if (_telePlayer.Text != before) _areaDrop.Open = false;
            _teleOnlineOnly = AdminUI.Checkbox(
                new Rect(x + w - 82, y, 82, 18), _teleOnlineOnly, "Online", e, _label);
            y += 22;
            if (GuiWindows.Button(new Rect(x, y, w, 20), "Go to player", _button))
            {
                // The server does the matching, so this button -- like Load in the
                // character editor -- just sends what was typed.
                string name = _telePlayer.Text.Trim();
                if (name.Length == 0) SetTeleportStatus("Type a player's name first.", false);
                else Send(AdminOp.TeleportPlayer, name);
            }
            y += 24;

            AdminUI.Status(new Rect(x, y, w, 26), _teleStatus, _teleStatusOk, _small);

            // The real event type comes back before the lists draw, so their rows can take the
            // click.
            if (gate) e.type = type;
            // A suggestion picked by click moves the admin to that player at once, as Enter does.
            string suggested = _telePlayer.DrawSuggestions(e, _row);
            if (suggested != null) Send(AdminOp.TeleportPlayer, suggested);

            // Picking a place fills the boxes with it and goes there.
            if (_areaDrop.Open)
            {
                // The list hangs from the drop button, 17 per place plus 4, at most 120: five
                // places give 89.
                var listRect = new Rect(x, dropRect.yMax, w,
                    Mathf.Min(Mathf.Max(_areaNames.Count, 1) * 17f + 4f, 120f));
                int picked = _areaDrop.DrawList(listRect, _areaNames, _row);
                // The index is checked against _areas as well, in case the two lists differ in
                // length.
                if (picked >= 0 && picked < _areas.Count)
                {
                    var area = _areas[picked];
                    // The boxes and the name field are filled with the place first, so they show
                    // where the admin went and the place can be saved again under a new name.
                    _teleX = area.x.ToString(CultureInfo.InvariantCulture);
                    _teleY = area.y.ToString(CultureInfo.InvariantCulture);
                    _teleZ = area.z.ToString(CultureInfo.InvariantCulture);
                    _areaName = area.name;
                    Send(AdminOp.TeleportArea, area.name);
                }
            }

            // Serial 3 is the one DragTeleport applies.
            LatchDrag(e, _teleRect, 3);
            SampleCapturing();
        }
    }
}

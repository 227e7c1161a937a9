/*
 * Runs the client side of the staff spawner tools. Open or Toggle creates the single instance, and
 * Awake hooks its drawing into the shared GUI layer system. Update binds the reply handler, wipes
 * view state when the connection drops, turns targeting clicks into ResolvePick calls, and moves
 * the pooled world markers. DrawLayer draws the overlay labels, the panel and the dialog in that
 * order. OnList stores the server's rows and their arrival time, and both the markers and the
 * countdown labels read them. ConfirmDialog checks the dialog's text fields and sends one op
 * message.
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
    /// <summary>
    /// Staff-only panel: spawner management. "Spawner debug view" turns on the
    /// server's debug view — every spawner draws as an orange tile with its
    /// template/id, alive-or-countdown, and respawn fields above it, plus a hover
    /// cursor marker while adding. Add: pick a tile in the world (left click) to
    /// build a template/x/y/z/respawn dialog there. Edit: pick an existing spawner
    /// marker, same dialog with Confirm / Delete. Mutations go through
    /// AdminSpawnerOpMsg; the server answers with a fresh AdminSpawnerListMsg.
    /// GUI layer so clicks that land on the panel don't move the character.
    /// </summary>
    public sealed class AdminWindow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object; Open,
        /// Toggle, Picking and IsOpen all reach the window through it.
        /// </summary>
        public static AdminWindow Instance { get; private set; }

        const float Width = 250f;
        const float TitleHeight = 20f;
        const float RowH = 24f;
        const float DialogWidth = 260f;
        /// <summary>
        /// Screen pixels the pointer may move between press and release and still count as a
        /// targeting click rather than a drag.
        /// </summary>
        const float DragThreshold = 6f;
        static readonly Color MarkerOrange = new Color(1f, 0.6f, 0.1f, 0.9f);
        static readonly Color CursorOrange = new Color(1f, 0.78f, 0.25f, 1f);
        // Cyan: the location of a spawner not yet added — brighter than the cursor
        // marker's gold-orange so it never reads as a hover artifact.
        static readonly Color PendingCyan = new Color(0.35f, 0.95f, 1f, 1f);

        /// <summary>
        /// Pool of spawner outlines reused every frame: entries below _markersUsed are in use, and
        /// the rest are hidden rather than destroyed.
        /// </summary>
        readonly List<SpriteRenderer> _markers = new List<SpriteRenderer>();

        // ---- world targeting (add/edit picks a tile or marker from the world) ----
        enum Pick { None, Add, Edit }
        /// <summary>
        /// Compared against the larger of the x and y differences, so a marker at (10,10) is hit by
        /// a click on (12,11) at distance 2 but not by (13,10) at distance 3.
        /// </summary>
        const int PickTiles = 2;            // click-to-marker tolerance, tiles

        /// <summary>
        /// True while a GUI control whose name starts with "admin" has keyboard focus; it is
        /// recomputed on each DrawLayer and cleared on disconnect and in OnDestroy, and being
        /// static it can be read with no instance.
        /// </summary>
        static bool _capturing;
        public static bool Capturing => _capturing;
        public static bool Picking => Instance != null && Instance._pick != Pick.None;

        public bool Visible { get; private set; }

        /// <summary>
        /// False until DrawWindow's first run puts the panel at its default right-edge spot;
        /// ResetPosition clears it and the dialog flag so both return home on the next draw.
        /// </summary>
        bool _placed;
        public void ResetPosition() { _placed = false; _dialogPlaced = false; }

        /// <summary>
        /// Written while drawing and read by PointerOverWindow and the event swallowing in
        /// DrawLayer, so they always describe the last drawn frame.
        /// </summary>
        Rect _dialogRect, _dropRect;
        Vector2 _dialogPos;                // top-left (survives visibility toggles)
        bool _dialogPlaced;
        GUIStyle _title, _row, _hint, _label, _field, _markerText, _dropRow;
        string _tooltip;
        bool _handlersBound, _viewOn;
        /// <summary>
        /// _rows is the last spawner list from the server, null before any arrives; _rowsAt is the
        /// realtime it arrived, the baseline for the respawn countdowns.
        /// </summary>
        AdminSpawnerData[] _rows;
        float _rowsAt;
        readonly WindowDrag _drag = new WindowDrag();
        readonly WindowDrag _dialogDrag = new WindowDrag();
        int _markersUsed;
        /// <summary>
        /// The x here is overwritten on the first DrawWindow because _placed starts false; the
        /// height of 172 is never changed.
        /// </summary>
        Rect _rect = new Rect(-1, 120, Width, 172);
        SpriteRenderer _cursorMarker, _pendingMarker;
        Pick _pick;
        /// <summary>
        /// The press is remembered so a release only resolves a pick when the press also happened
        /// while targeting was armed.
        /// </summary>
        bool _pressed;
        Vector2 _pressPoint;

        /// <summary>
        /// Dialog inputs are kept as strings so half-typed text survives between frames; they are
        /// parsed only by ConfirmDialog and by the pending-marker check.
        /// </summary>
        string _dTemplate = "rat", _dX = "0", _dY = "0", _dZ = "0", _dRespawn = "60";
        bool _dialogOpen;
        byte _dialogOp;                    // 1 add, 2 edit
        long _dialogId;
        int _guiDragFrame = -1;
        bool _dOnce;                       // "one-time spawn" checkbox state (add only)

        // The dialog's template dropdown — the admin template catalog,
        // case-insensitively filtered by what's typed.
        bool _dropOpen;
        Vector2 _dropScroll;
        readonly List<(string Name, string Tip)> _dropMatches = new List<(string, string)>();
        /// <summary>
        /// Match count of the last rebuild; starting at -1 makes the first rebuild always reset the
        /// scroll.
        /// </summary>
        int _dropShown = -1;

        public static bool IsOpen => Instance != null && Instance.Visible;

        /// <summary>
        /// Adding the component runs Awake at once, which sets Instance, so the next line can use
        /// it; calling this when the panel is already showing only brings it to the front.
        /// </summary>
        public static void Open()
        {
            if (!PaperdollWindow.LocalIsStaff) return;
            if (Instance == null) new GameObject("AdminWindow").AddComponent<AdminWindow>();
            if (!Instance.Visible) Instance.Visible = true;
            GuiWindows.BringToFront("admin");
        }

        /// <summary>
        /// Hiding also cancels targeting, but an open dialog stays open and drawn.
        /// </summary>
        public static void Toggle()
        {
            if (!PaperdollWindow.LocalIsStaff) return;
            if (Instance == null) new GameObject("AdminWindow").AddComponent<AdminWindow>();
            Instance.Visible = !Instance.Visible;
            if (Instance.Visible) GuiWindows.BringToFront("admin");
            else Instance._pick = Pick.None;
        }

        /// <summary>
        /// No GUILayout call is made here, since every control is placed with an explicit Rect. The
        /// Esc closer undoes one level per press, first targeting, then the dialog, then the panel,
        /// and returns true only when it closed something.
        /// </summary>
        void Awake()
        {
            Instance = this;
            useGUILayout = false;
            GuiWindows.RegisterLayer("admin", PointerOverWindow, DrawLayer);
            GuiWindows.SetEscCloser("admin", () =>
            {
                if (_pick != Pick.None) { _pick = Pick.None; return true; }
                if (_dialogOpen) { _dialogOpen = false; return true; }
                if (!Visible) return false;
                Visible = false;
                return true;
            });
        }

        /// <summary>
        /// Clears the static capture flag so a true value is not left behind once the window is
        /// gone; the Instance check leaves a newer instance alone.
        /// </summary>
        void OnDestroy()
        {
            GuiWindows.UnregisterLayer("admin");
            _capturing = false;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The dialog and the open dropdown count even when the panel is hidden, because the dialog
        /// can outlive the panel; _dropRect is checked only while open since it keeps its last
        /// value.
        /// </summary>
        public bool PointerOverWindow(Vector2 guiPoint)
            => (Visible && _rect.Contains(guiPoint))
               || (_dialogOpen && (_dialogRect.Contains(guiPoint)
                                   || (_dropOpen && _dropRect.Contains(guiPoint))));

        // ---- networking ----

        void EnsureHandlers()
        {
            // Returns early with no connection, so Update tries again every frame until the client
            // is active.
            if (!NetworkClient.active || _handlersBound) return;
            // ReplaceHandler lets a new instance or a reconnect rebind without error. _handlersBound
            // keeps this to once per connection.
            NetworkClient.ReplaceHandler<AdminSpawnerListMsg>(OnList, true);
            _handlersBound = true;
        }

        /// <summary>
        /// Drops the message when no connection exists, and binds the list handler first so the
        /// server's reply is received even if Update has not bound it yet.
        /// </summary>
        void SendAdmin<T>(T message) where T : struct, NetworkMessage
        {
            if (!NetworkClient.active) return;
            EnsureHandlers();
            NetworkClient.Send(message);
        }

        void Update()
        {
            // Binds on the first active frame; the disconnect branch runs once per drop because it
            // clears _handlersBound, and hiding everything here means the next connection starts
            // from an empty view.
            if (NetworkClient.active && !_handlersBound) EnsureHandlers();
            else if (!NetworkClient.active && _handlersBound)
            {
                // Dead connection: drop the view state so a reconnect re-syncs.
                _handlersBound = false;
                _viewOn = false;
                _rows = null;
                _pick = Pick.None;
                _dialogOpen = false;
                Visible = false;
                _capturing = false;
            }

            UpdateWorldMarkers();

            var mouse = Mouse.current;

            // Right-click or Esc cancels targeting and marks the input consumed so other handlers
            // do not also act on it.
            if (_pick != Pick.None)
            {
                bool escape = Keyboard.current != null
                              && Keyboard.current.escapeKey.wasPressedThisFrame;
                if ((mouse != null && mouse.rightButton.wasPressedThisFrame) || escape)
                {
                    _pick = Pick.None;
                    GuiWindows.MarkRightClickConsumed();
                    if (escape) GuiWindows.MarkEscapeConsumed();
                    NetHotkeys.Flash("Admin targeting cancelled.");
                }
                else if (mouse != null && Camera.main != null)
                {
                    // A pick fires on release, not on press. Press at (100,100) and release at
                    // (103,104) is 5 pixels, below 6, so it resolves; a release at (106,100) is
                    // exactly 6 and is ignored, as is any release over a window.
                    if (mouse.leftButton.wasPressedThisFrame)
                    {
                        _pressed = true;
                        _pressPoint = mouse.position.ReadValue();
                    }
                    else if (mouse.leftButton.wasReleasedThisFrame && _pressed)
                    {
                        _pressed = false;
                        Vector2 screen = mouse.position.ReadValue();
                        if (Vector2.Distance(screen, _pressPoint) < DragThreshold
                            && !SpellTargetCursor.PointerOverAnyWindow(UISettings.ToGui(screen)))
                            ResolvePick(screen);
                    }
                }
            }

            // The panel drag ends as soon as the button is up or there is no mouse; otherwise
            // Apply gets the cursor in GUI coordinates with _rect passed by ref.
            if (_drag.Active)
            {
                if (mouse == null || !mouse.leftButton.isPressed) _drag.End();
                else _drag.Apply(0, ref _rect, UISettings.ToGui(mouse.position.ReadValue()));
            }

            if (_dialogDrag.Active)
            {
                if (mouse == null || !mouse.leftButton.isPressed) _dialogDrag.End();
                else
                {
                    // A temporary rect with a fixed height of 100 stands for the dialog here, and
                    // its position is copied back only when Apply returns true.
                    Rect r = new Rect(_dialogPos, new Vector2(DialogWidth, 100f));
                    if (_dialogDrag.Apply(1, ref r, UISettings.ToGui(mouse.position.ReadValue())))
                        _dialogPos = r.position;
                }
            }
        }

        /// <summary>Orange tile outline per spawner while the debug view is on,
        /// one cursor-following outline while targeting, pooled so nothing
        /// allocates per frame.</summary>
        void UpdateWorldMarkers()
        {
            // Markers are shown only with the view on, rows known, a live connection and a built
            // map; because _markersUsed restarts at 0, a false condition hides the whole pool in
            // the loop below.
            var map = MapRenderer.Instance;
            bool show = _viewOn && _rows != null && NetworkClient.active
                        && map != null && map.Built;
            _markersUsed = 0;
            if (show)
                foreach (var s in _rows)
                {
                    SpriteRenderer m;
                    if (_markersUsed < _markers.Count)
                    {
                        m = _markers[_markersUsed];
                        // A pooled entry whose object was destroyed compares equal to null under
                        // Unity's equality, so it is recreated in the same slot to keep the
                        // indices in line.
                        if (m == null) _markers[_markersUsed] = m = RoofFade.NewTileOutline(transform, MarkerOrange, "spawner_tile");
                    }
                    else
                    {
                        m = RoofFade.NewTileOutline(transform, MarkerOrange, "spawner_tile");
                        _markers.Add(m);
                    }
                    _markersUsed++;
                    m.transform.position = RoofFade.TileOutlinePos(map, s.x, s.y, s.z);
                    if (!m.gameObject.activeSelf) m.gameObject.SetActive(true);
                }
            // Hides every pooled marker beyond the rows drawn this frame, touching SetActive only
            // when the state actually changes.
            for (int i = _markersUsed; i < _markers.Count; i++)
                if (_markers[i] != null && _markers[i].gameObject.activeSelf)
                    _markers[i].gameObject.SetActive(false);

            bool cursorShown = false;
            // The hover outline appears only in Add mode and only over world space. The tile is
            // computed at the local player's z, matching the z that ResolvePick gives a new
            // spawner.
            if (_pick == Pick.Add && NetworkClient.active && map != null && map.Built
                && Mouse.current != null && Camera.main != null)
            {
                var localMob = NetworkClient.localPlayer != null
                    ? NetworkClient.localPlayer.GetComponent<NetworkMobile>() : null;
                Vector2 sp = Mouse.current.position.ReadValue();
                if (localMob != null && !SpellTargetCursor.PointerOverAnyWindow(UISettings.ToGui(sp)))
                {
                    Vector2 w = Camera.main.ScreenToWorldPoint(new Vector3(sp.x, sp.y, 0f));
                    Vector2Int tile = MapRenderer.TileAt(w, localMob.tile.z);
                    if (_cursorMarker == null)
                        _cursorMarker = RoofFade.NewTileOutline(transform, CursorOrange, "spawner_cursor");
                    _cursorMarker.transform.position =
                        RoofFade.TileOutlinePos(map, tile.x, tile.y, localMob.tile.z);
                    if (!_cursorMarker.gameObject.activeSelf) _cursorMarker.gameObject.SetActive(true);
                    cursorShown = true;
                }
            }
            if (!cursorShown && _cursorMarker != null && _cursorMarker.gameObject.activeSelf)
                _cursorMarker.gameObject.SetActive(false);

            // The open add/edit dialog's own coordinates, marked continuously —
            // so a picked location stays visible while the window is over it,
            // without re-arming the view.
            bool pendingShown = false;
            // All three coordinate fields must parse as integers, so while one is empty or holds
            // only "-" mid-edit, the cyan marker is hidden.
            if (_dialogOpen && NetworkClient.active && map != null && map.Built
                && int.TryParse(_dX, out int px) && int.TryParse(_dY, out int py)
                && int.TryParse(_dZ, out int pz))
            {
                if (_pendingMarker == null)
                    _pendingMarker = RoofFade.NewTileOutline(transform, PendingCyan, "spawner_pending");
                _pendingMarker.transform.position = RoofFade.TileOutlinePos(map, px, py, pz);
                // Blinks entirely on its own clock, and always sits at the
                // dialog's current coordinates.
                bool lit = Mathf.Repeat(Time.realtimeSinceStartup, 0.7f) < 0.45f;
                if (_pendingMarker.gameObject.activeSelf != lit)
                    _pendingMarker.gameObject.SetActive(lit);
                pendingShown = true;
            }
            if (!pendingShown && _pendingMarker != null && _pendingMarker.gameObject.activeSelf)
                _pendingMarker.gameObject.SetActive(false);
        }

        /// <summary>Screen click resolves against the loaded rows only — picking is
        /// about what the admin sees, no server round-trip needed.</summary>
        void ResolvePick(Vector2 screen)
        {
            // Converts the click to a tile at the local player's z. With no local player it
            // returns and keeps targeting armed.
            var localMob = NetworkClient.localPlayer != null
                ? NetworkClient.localPlayer.GetComponent<NetworkMobile>() : null;
            if (localMob == null) return;
            Vector2 w = Camera.main.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 0f));
            Vector2Int tile = MapRenderer.TileAt(w, localMob.tile.z);
            if (_pick == Pick.Add)
            {
                // The new dialog keeps the last template typed; the 60 passed here is ignored,
                // since OpenDialog always sets "60" for op 1.
                OpenDialog(1, 0, _dTemplate, tile.x, tile.y, localMob.tile.z, 60f);
                _pick = Pick.None;
                return;
            }
            // Pick the nearest marker within tolerance.
            if (_rows == null || _rows.Length == 0)
            {
                NetHotkeys.Flash("No spawners known here.");
                _pick = Pick.None;
                return;
            }
            // Only x and y are compared, with z ignored; the strict less-than keeps the earliest
            // row on a tie.
            int best = -1, bestDist = int.MaxValue;
            for (int i = 0; i < _rows.Length; i++)
            {
                int d = Mathf.Max(Mathf.Abs(_rows[i].x - tile.x), Mathf.Abs(_rows[i].y - tile.y));
                if (d < bestDist) { bestDist = d; best = i; }
            }
            if (best < 0 || bestDist > PickTiles)
            {
                NetHotkeys.Flash("No spawner there — click a marker.");
                return;
            }
            var row = _rows[best];
            OpenDialog(2, row.id, row.template, row.x, row.y, row.z, row.respawnSeconds);
            _pick = Pick.None;
        }

        /// <summary>
        /// Loads every dialog field from the arguments. For edits the respawn is formatted with
        /// invariant culture, so 90.25 becomes "90.3" and 60 becomes "60"; the one-time box and the
        /// dropdown are always reset.
        /// </summary>
        void OpenDialog(byte op, long id, string template, int x, int y, int z, float respawn)
        {
            _dialogOp = op;
            _dialogId = id;
            _dTemplate = template;
            _dX = x.ToString();
            _dY = y.ToString();
            _dZ = z.ToString();
            _dRespawn = op == 1 ? "60" : respawn.ToString("0.#", CultureInfo.InvariantCulture);
            _dOnce = false;
            _dialogOpen = true;
            _dropOpen = false;
            // Every open starts the dialog at its default spot.
            _dialogPlaced = false;
            GuiWindows.BringToFront("admin");
        }

        /// <summary>
        /// A null spawner array becomes an empty one, so the panel reports "0 spawners" and pick
        /// reports none known; the new timestamp restarts every countdown from the server's values.
        /// </summary>
        void OnList(AdminSpawnerListMsg msg)
        {
            _viewOn = msg.viewOn;
            _rows = msg.spawners ?? Array.Empty<AdminSpawnerData>();
            _rowsAt = Time.realtimeSinceStartup;
            if (!string.IsNullOrEmpty(msg.result)) NetHotkeys.Flash(msg.result);
        }

        /// <summary>
        /// Overlay labels are drawn first so the panels sit over them. While a mouse event lands on
        /// the open dialog or dropdown, its type is set to Ignore while the panel draws, so panel
        /// buttons underneath do not react, and it is restored before the dialog draws.
        /// </summary>
        public void DrawLayer()
        {
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame)) return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("admin", Event.current);
            EnsureStyles();
            Event e = Event.current;
            _tooltip = null;

            if (_viewOn && _rows != null && NetworkClient.active && Camera.main != null)
                DrawOverlayLabels();

            if (_pick != Pick.None)
            {
                string what = _pick == Pick.Add ? "choose a tile for the new spawner"
                                                : "click a spawner marker to edit";
                GUI.Label(new Rect(0, UISettings.ScaledScreen.y * 0.28f, UISettings.ScaledScreen.x, RowH),
                          "Admin: " + what + "  —  right-click or Esc to cancel", _title);
            }

            bool mouseOnAdmin = _dialogOpen
                && (e.type == EventType.MouseDown || e.type == EventType.MouseUp
                    || e.type == EventType.MouseDrag)
                && (_dialogRect.Contains(e.mousePosition)
                    || (_dropOpen && _dropRect.Contains(e.mousePosition)));
            EventType eatenType = e.type;
            if (mouseOnAdmin) e.type = EventType.Ignore;
            if (Visible) DrawWindow(e);
            if (mouseOnAdmin) e.type = eatenType;
            if (_dialogOpen) DrawDialog(e);
            // The dialog's fields are named "adminTemplate", "adminX", "adminY", "adminZ" and
            // "adminRespawn", so any of them holding focus sets the capture flag.
            _capturing = GUI.GetNameOfFocusedControl().StartsWith("admin", StringComparison.Ordinal);
            GuiTooltip.Draw(_tooltip, e.mousePosition);

            // Title-bar drags are checked after the controls have drawn, and the dialog before the
            // panel, so a click where the two titles overlap drags the dialog; e.Use stops it from
            // reaching the panel check.
            if (_dialogOpen && e.type == EventType.MouseDown && e.button == 0)
            {
                var title = new Rect(_dialogRect.x, _dialogRect.y, _dialogRect.width, TitleHeight);
                if (title.Contains(e.mousePosition))
                {
                    _dialogDrag.Begin(1, e.mousePosition, _dialogPos);
                    e.Use();
                }
            }
            if (Visible && e.type == EventType.MouseDown && e.button == 0)
            {
                var title = new Rect(_rect.x, _rect.y, _rect.width, TitleHeight);
                if (title.Contains(e.mousePosition))
                {
                    _drag.Begin(0, e.mousePosition, _rect.position);
                    e.Use();
                }
            }
        }

        /// <summary>
        /// Styles are built lazily from GUI.skin, which Unity only provides during a GUI pass, so
        /// this runs inside DrawLayer rather than Awake.
        /// </summary>
        void EnsureStyles()
        {
            if (_title == null) _title = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            if (_row == null) _row = new GUIStyle(GUI.skin.button) { fontSize = 11, alignment = TextAnchor.MiddleCenter };
            if (_hint == null) _hint = new GUIStyle(GUI.skin.label) { fontSize = 10, alignment = TextAnchor.MiddleCenter };
            if (_label == null) _label = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
            if (_field == null) _field = new GUIStyle(GUI.skin.textField) { fontSize = 11, alignment = TextAnchor.MiddleLeft,
                                                                            padding = new RectOffset(3, 3, 0, 0) };
            if (_markerText == null) _markerText = new GUIStyle(GUI.skin.label) { fontSize = 10,
                                                                     alignment = TextAnchor.UpperCenter,
                                                                     fontStyle = FontStyle.Bold };
            if (_dropRow == null) _dropRow = new GUIStyle(GUI.skin.button) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
        }

        /// <summary>Template/id label above each spawner, plus its relative
        /// state: alive, or the seconds left on its respawn timer while a
        /// mobile is out.</summary>
        void DrawOverlayLabels()
        {
            // A countdown is respawnIn minus the seconds since the list arrived, floored at 0:
            // respawnIn 30 with a list 12 s old shows "18s". Labels behind the camera or more than
            // 60 units off screen are skipped.
            Vector2 screen = UISettings.ScaledScreen;
            float elapsed = Time.realtimeSinceStartup - _rowsAt;
            foreach (var s in _rows)
            {
                // Point3D takes z as an sbyte, so the row's z is cast.
                Vector3 world = UONetworkManager.IsoPosition(new Point3D(s.x, s.y, (sbyte)s.z));
                // The label floats just below the spawn tile's screen point.
                Vector3 screenPoint = Camera.main.WorldToScreenPoint(world);
                if (screenPoint.z < 0f) continue;
                Vector2 guiPos = UISettings.ToGui(new Vector2(screenPoint.x, screenPoint.y));
                if (guiPos.x < -60 || guiPos.x > screen.x + 60
                    || guiPos.y < -60 || guiPos.y > screen.y + 60) continue;
                float readyIn = s.alive ? 0f : Mathf.Max(0f, s.respawnIn - elapsed);
                Color state = s.alive ? new Color(0.4f, 0.9f, 0.45f) : new Color(0.95f, 0.8f, 0.3f);
                string text = s.template + " #" + s.id + "\n"
                              + (s.alive ? "alive" : readyIn.ToString("0") + "s")
                              + " / " + s.respawnSeconds.ToString("0") + "s";
                var r = new Rect(guiPos.x - 70, guiPos.y + 6, 140, 30);
                // A drop shadow: the text is drawn in black one pixel down and right, then in the
                // state colour, and the style's colour is restored afterwards because the style is
                // shared.
                Color oldText = _markerText.normal.textColor;
                _markerText.normal.textColor = UISettings.TextColor(Color.black);
                GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, _markerText);
                _markerText.normal.textColor = UISettings.TextColor(state);
                GUI.Label(r, text, _markerText);
                _markerText.normal.textColor = oldText;
            }
        }

        /// <summary>
        /// The default spot is 12 px from the right edge at y 120, reapplied when DraggedHome
        /// reports true. A right-click on the panel hides it and skips the rest of this frame's
        /// drawing.
        /// </summary>
        void DrawWindow(Event e)
        {
            if (!_placed)
            {
                _placed = true;
                _rect.position = new Vector2(UISettings.ScaledScreen.x - Width - 12, 120);
            }
            if (GuiWindows.DraggedHome(_rect))
                _rect.position = new Vector2(UISettings.ScaledScreen.x - Width - 12, 120);
            GuiWindows.ClampToScreen(ref _rect);

            if (GuiWindows.ConsumeRightClick(_rect))
            {
                Visible = false;
                return;
            }
            GuiWindows.Panel(_rect, new Color(0.12f, 0.12f, 0.14f), new Color(0.55f, 0.45f, 0.65f));
            GuiWindows.Fill(new Rect(_rect.x + 1, _rect.y + 1, _rect.width - 2, TitleHeight),
                            new Color(0.25f, 0.2f, 0.3f));
            GUI.Label(new Rect(_rect.x, _rect.y + 1, _rect.width, TitleHeight), "Admin", _title);

            float y = _rect.y + TitleHeight + 6;
            GUI.Label(new Rect(_rect.x + 8, y, _rect.width - 16, 16), "Spawners", _label);
            y += 18;
            string viewLabel = _viewOn ? "Spawner debug view: ON" : "Spawner debug view: OFF";
            // The button only sends a request; _viewOn and the label change when the server's next
            // list arrives.
            if (GuiWindows.Button(new Rect(_rect.x + 8, y, _rect.width - 16, TitleHeight), viewLabel, _row)
                && NetworkClient.active)
                SendAdmin(new AdminSpawnerViewMsg { on = !_viewOn });
            y += RowH;
            // Two buttons share the width left after 8 px margins and a 4 px gap: a 250 px panel
            // gives 115 px each.
            float half = (_rect.width - 16 - 4) / 2f;
            if (GuiWindows.Button(new Rect(_rect.x + 8, y, half, TitleHeight), "Add", _row))
                ArmPick(Pick.Add);
            if (GuiWindows.Button(new Rect(_rect.x + 12 + half, y, half, TitleHeight), "Edit", _row))
                ArmPick(Pick.Edit);
            y += RowH;
            int n = _rows?.Length ?? 0;
            GUI.Label(new Rect(_rect.x + 8, y, _rect.width - 16, 16),
                      _viewOn ? n + " spawners in the world" : "debug view off", _hint);
            y += 18;
            GUI.Label(new Rect(_rect.x + 8, y, _rect.width - 16, 30),
                      "Add picks a tile; Edit picks a marker\n(deleting lives inside Edit). Right-click closes.", _hint);
        }

        /// <summary>
        /// Arming targeting closes any open dialog, and without a connection nothing changes.
        /// </summary>
        void ArmPick(Pick mode)
        {
            if (!NetworkClient.active) return;
            _pick = mode;
            _dialogOpen = false;
            // Arming add/edit needs the debug view on — it's for *seeing* the
            // spawners to place/pick.
            if (!_viewOn) SendAdmin(new AdminSpawnerViewMsg { on = true });
        }

        /// <summary>
        /// The edit dialog is 218 px tall and the add dialog 210 px. On first placement it sits 8
        /// px right of the panel, pulled in so it fits on screen: a panel ending at 1238 on a
        /// 1280-wide screen gives x = min(1246, 1016) = 1016.
        /// </summary>
        void DrawDialog(Event e)
        {
            bool edit = _dialogOp == 2;
            float h = edit ? 218f : 210f;
            Vector2 screen = UISettings.ScaledScreen;
            if (!_dialogPlaced)
            {
                _dialogPlaced = true;
                _dialogPos = new Vector2(Mathf.Min(_rect.xMax + 8, screen.x - DialogWidth - 4),
                                         Mathf.Clamp(_rect.y, 0, Mathf.Max(0f, screen.y - h - 4)));
            }
            // After clamping, the position is written back into _dialogPos so later drags start
            // from the on-screen spot.
            _dialogRect = new Rect(_dialogPos.x, _dialogPos.y, DialogWidth, h);
            if (GuiWindows.DraggedHome(_dialogRect)) _dialogPlaced = false;
            GuiWindows.ClampToScreen(ref _dialogRect);
            _dialogPos = _dialogRect.position;
            GuiWindows.Panel(_dialogRect, new Color(0.14f, 0.13f, 0.12f), new Color(0.65f, 0.55f, 0.4f));
            GuiWindows.Fill(new Rect(_dialogRect.x + 1, _dialogRect.y + 1, _dialogRect.width - 2, TitleHeight),
                            new Color(0.28f, 0.24f, 0.18f));
            GUI.Label(new Rect(_dialogRect.x, _dialogRect.y + 3, _dialogRect.width, 18),
                      edit ? "Edit spawner #" + _dialogId : "New spawner", _title);

            float x = _dialogRect.x + 10;
            float ty = _dialogRect.y + 26;
            GUI.Label(new Rect(x, ty, 70, 18), "template", _label);
            // The text field with a dropdown arrow to its right: type to
            // filter (or type a name the console accepts anyway), or open the
            // list and click one.
            GUI.SetNextControlName("adminTemplate");
            // Field limits are 24 characters for the template, 6 for x and y, 4 for z and 7 for
            // respawn.
            _dTemplate = GUI.TextField(new Rect(x + 74, ty, 128, 18), _dTemplate, 24, _field);
            if (GuiWindows.Button(new Rect(x + 74 + 128 + 4, ty, 22, 18), "v", _row))
                _dropOpen = !_dropOpen;
            float ddTop = ty;
            ty += 22;
            GUI.Label(new Rect(x, ty, _dialogRect.width - 20, 16),
                      "pick from the list, or type a console name", _hint);
            ty += 20;
            // While the dropdown is open it takes the place of the coordinate rows and buttons, so
            // Confirm, Cancel and Delete cannot be clicked until it closes.
            if (_dropOpen)
            {
                // The list starts 20 px below the template field's top, just under the 18 px
                // field.
                DrawDropdown(e, x, ddTop + TitleHeight);
            }
            else
            {
                GUI.Label(new Rect(x, ty, 16, 18), "x", _label);
                GUI.Label(new Rect(x + 78, ty, 16, 18), "y", _label);
                GUI.Label(new Rect(x + 156, ty, 16, 18), "z", _label);
                GUI.SetNextControlName("adminX");
                _dX = GUI.TextField(new Rect(x + 14, ty, 60, 18), _dX, 6, _field);
                GUI.SetNextControlName("adminY");
                _dY = GUI.TextField(new Rect(x + 92, ty, 60, 18), _dY, 6, _field);
                GUI.SetNextControlName("adminZ");
                _dZ = GUI.TextField(new Rect(x + 170, ty, 50, 18), _dZ, 4, _field);
                ty += RowH;
                // With one-time on, the respawn label switches to the dimmer hint style and is
                // marked unused, matching ConfirmDialog, which then sends 0.
                GUI.Label(new Rect(x, ty, 90, 18), "respawn (s)", _dOnce ? _hint : _label);
                GUI.SetNextControlName("adminRespawn");
                _dRespawn = GUI.TextField(new Rect(x + 94, ty, 80, 18), _dRespawn, 7, _field);
                if (_dOnce) GUI.Label(new Rect(x + 178, ty, 90, 18), "(unused)", _hint);
                ty += 22;
                // The one-time box appears only for adds, so an edit never sends op 4.
                if (!edit)
                {
                    _dOnce = AdminUI.Checkbox(new Rect(x, ty, _dialogRect.width - 20, 18), _dOnce,
                                              "one-time spawn (no spawner, no database row)", e, _hint);
                    ty += 22;
                }
                float half = (_dialogRect.width - 28) / 2f;
                if (GuiWindows.Button(new Rect(x, ty, half, 22), "Confirm", _row))
                    ConfirmDialog();
                if (GuiWindows.Button(new Rect(x + half + 8, ty, half, 22), "Cancel", _row))
                    _dialogOpen = false;
                ty += 28;
                if (edit)
                {
                    var prev = GUI.backgroundColor;
                    GUI.backgroundColor = new Color(1f, 0.4f, 0.35f);
                    if (GuiWindows.Button(new Rect(x, ty, _dialogRect.width - 20, RowH), "Delete spawner", _row))
                    {
                        // Delete sends op 3 with only the id, and closes the dialog without
                        // waiting for the reply.
                        SendAdmin(new AdminSpawnerOpMsg { op = 3, id = _dialogId });
                        _dialogOpen = false;
                    }
                    GUI.backgroundColor = prev;
                }
            }
            // A right-click inside the dialog closes it after the controls have drawn.
            if (GuiWindows.ConsumeRightClick(_dialogRect)) _dialogOpen = false;
        }

        /// <summary>
        /// Runs every frame the dropdown is drawn. An empty filter lists the whole catalog, and
        /// otherwise any name containing the typed text, in any case, matches.
        /// </summary>
        void RebuildDropMatches()
        {
            _dropMatches.Clear();
            string typed = (_dTemplate ?? "").Trim();
            foreach ((string Name, string Tip) entry in NpcCatalog.AdminTemplates)
                if (typed.Length == 0
                    || entry.Name.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0)
                    _dropMatches.Add(entry);
            // A new filter result starts at the top; a same-count rebuild keeps
            // the scroll position.
            if (_dropMatches.Count != _dropShown)
            {
                _dropShown = _dropMatches.Count;
                _dropScroll = Vector2.zero;
            }
        }

        /// <summary>
        /// Rows shown before the list scrolls.
        /// </summary>
        const int DropRows = 7;

        /// <summary>The dialog's template list: filtered by what's typed, each
        /// row's tooltip on hover, click a row to fill the field.</summary>
        void DrawDropdown(Event e, float x, float top)
        {
            RebuildDropMatches();
            int count = _dropMatches.Count;
            float rowH = 18f;
            // At least one row is kept for the no-match message: 3 matches give 54 px, and 20
            // matches give 126 px plus a 16 px scrollbar allowance in the width.
            float visible = Mathf.Max(1, Mathf.Min(count, DropRows)) * rowH;
            _dropRect = new Rect(x, top, _dialogRect.width - 20, visible + 4);
            GuiWindows.Panel(_dropRect, new Color(0.1f, 0.1f, 0.09f), new Color(0.65f, 0.55f, 0.4f));
            var area = new Rect(_dropRect.x + 2, _dropRect.y + 2, _dropRect.width - 4, visible);
            if (count == 0)
            {
                GUI.Label(area, "  no template matches \"" + _dTemplate + "\"", _hint);
                return;
            }
            float innerW = area.width - (count > DropRows ? 16 : 0);
            _dropScroll = GUI.BeginScrollView(area, _dropScroll,
                                              new Rect(0, 0, innerW, count * rowH));
            for (int i = 0; i < count; i++)
            {
                var row = new Rect(0, i * rowH, innerW, rowH - 1);
                if (GuiWindows.Button(row, _dropMatches[i].Name, _dropRow))
                {
                    _dTemplate = _dropMatches[i].Name;
                    _dropOpen = false;
                    GUI.FocusControl(null);   // close the field's edit focus too
                }
                // Inside the scroll view the mouse position is in content coordinates, the same
                // space as row; the tooltip is only stored here and drawn later by DrawLayer.
                if (row.Contains(e.mousePosition)) _tooltip = _dropMatches[i].Tip;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Bad input flashes a message and leaves the dialog open for correction, while a lost
        /// connection just closes it.
        /// </summary>
        void ConfirmDialog()
        {
            if (!NetworkClient.active) { _dialogOpen = false; return; }
            if (!int.TryParse(_dX, out int x) || !int.TryParse(_dY, out int y)
                || !int.TryParse(_dZ, out int z))
            {
                NetHotkeys.Flash("Coordinates must be whole numbers.");
                return;
            }
            // One-time spawns persist nothing, so the respawn field is ignored
            // (sent 0 — a real spawner's seconds would just confuse the row).
            bool oneTimeAdd = _dOnce && _dialogOp == 1;
            float respawn = 0f;
            // Respawn is parsed with invariant culture, so "90.5" passes while "90,5", "0" and
            // negative values are refused.
            if (!oneTimeAdd
                && (!float.TryParse(_dRespawn, NumberStyles.Float, CultureInfo.InvariantCulture, out respawn)
                    || respawn <= 0f))
            {
                NetHotkeys.Flash("Respawn must be a positive number of seconds.");
                return;
            }
            // A one-time add is sent as op 4 with respawn 0. The template is trimmed and
            // lower-cased, so " Rat " goes out as "rat", and adds carry id 0 from OpenDialog.
            SendAdmin(new AdminSpawnerOpMsg
            {
                op = oneTimeAdd ? (byte)4 : _dialogOp,
                id = _dialogId,
                x = x,
                y = y,
                z = z,
                template = (_dTemplate ?? "").Trim().ToLowerInvariant(),
                respawnSeconds = respawn
            });
            _dialogOpen = false;
        }

        /// <summary>
        /// Reports rows as -1 until the first list arrives, and the dialog's op number while it is
        /// open.
        /// </summary>
        public string DebugState()
            => "visible:" + Visible + " viewOn:" + _viewOn
               + " rows:" + (_rows?.Length ?? -1) + " pick:" + _pick
               + " dialog:" + (_dialogOpen ? _dialogOp.ToString() : "closed")
               + " markers:" + _markersUsed;
        public void DebugSetView(bool on) => SendAdmin(new AdminSpawnerViewMsg { on = on });
        /// <summary>
        /// Sends the given values exactly as passed: no field checks and no trimming or
        /// lower-casing of the template.
        /// </summary>
        public void DebugSendOp(byte op, long id, int x, int y, int z, string template, float respawn)
            => SendAdmin(new AdminSpawnerOpMsg
            {
                op = op, id = id, x = x, y = y, z = z, template = template, respawnSeconds = respawn
            });
    }
}

/*
 * Shows the player's open containers (backpack, bags, corpses) as movable windows, and turns mouse
 * and keyboard input on them into server messages. The server's contents messages create or
 * refresh a window. Closing one sends a close message for it and for every open descendant
 * container. The GUI layer draws each frame. A left press on an item is recorded first and becomes
 * a drag only once the cursor moves past a small threshold. On release, the drop goes to the first
 * matching target: the paperdoll, the trade or shop window, the player's own body, a container
 * window, or the world. Popups for splitting a stack and for per-item actions are drawn over the
 * windows and take input before them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mirror;
using UOClone.Server;
using UOClone.Shared;
using UnityEngine;

namespace UOClone.Client
{
public sealed class ContainerWindows : MonoBehaviour
{
    /// <summary>
    /// Height of the drawn title strip, used only when a window has no gump art and for the split
    /// prompt header.
    /// </summary>
    const float TitleHeight = 22f;
    /// <summary>
    /// Two left clicks on the same item count as a double click when they are less than this many
    /// unscaled seconds apart.
    /// </summary>
    const float DoubleClickSeconds = 0.40f;
    /// <summary>
    /// Fallback icon size, and the offset used to centre a dropped item on the cursor.
    /// </summary>
    const int IconCell = 34;
    /// <summary>
    /// A press turns into a drag only after the pointer has moved at least this many GUI units from
    /// where it went down.
    /// </summary>
    const float DragThreshold = 5f;

    /// <summary>
    /// Windows in back-to-front order: the last entry is drawn last and is the first one
    /// hit-tested, so reordering this list changes both stacking and input.
    /// </summary>
    readonly List<Window> _windows = new List<Window>();
    /// <summary>
    /// Last rectangle of each closed container, keyed by serial, so reopening it puts it back where
    /// the player left it; it is cleared only by ResetPositions.
    /// </summary>
    readonly Dictionary<uint, Rect> _rememberedRects = new Dictionary<uint, Rect>();
    /// <summary>
    /// Child container serial to parent container serial, filled from contents messages; Close
    /// walks it to find the nested windows it must close too.
    /// </summary>
    readonly Dictionary<uint, uint> _parentOf = new Dictionary<uint, uint>();
    readonly WindowDrag _windowDrag = new WindowDrag();
    /// <summary>
    /// Text shown in the split prompt's amount field; it is kept to digits and synchronised with
    /// _splitAmount every draw.
    /// </summary>
    string _splitField = "";
    /// <summary>
    /// Reused buffer for Close, so windows can be collected before _windows is changed.
    /// </summary>
    readonly List<uint> _closing = new List<uint>();
    int _guiDragFrame = -1;
    bool _handlersBound;
    GUIStyle _amountStyle;
    GUIStyle _titleStyle;

    /// <summary>
    /// Serial of the item whose action menu is open; zero means no menu is open.
    /// </summary>
    uint _stackMenuSerial;
    Vector2 _stackMenuAt;
    /// <summary>
    /// Frame the menu opened on, so the same frame's input does not close it straight away.
    /// </summary>
    int _stackMenuOpenedFrame;
    const float StackMenuRowH = 19f;
    const float StackMenuPad = 3f;
    const float StackMenuW = 100f;
    /// <summary>
    /// These three flags pick which rows the menu shows; StackMenuLabel and StackMenuAct must use
    /// them in the same order.
    /// </summary>
    bool _stackMenuStackable;
    bool _stackMenuEquip;
    bool _stackMenuTrade;
    GUIStyle _stackMenuStyle;

    /// <summary>
    /// Item under a left press that has not yet moved far enough to become a drag; the _press
    /// fields are copied into the _drag fields when it does.
    /// </summary>
    uint _pressSerial;
    ushort _pressGraphic;
    ushort _pressAmount;
    ushort _pressHue;
    Vector2 _pressPoint;
    /// <summary>
    /// Item currently being dragged; zero means no drag, and Dragging and HoldingItem are both
    /// derived from it.
    /// </summary>
    uint _dragSerial;
    ushort _dragGraphic;
    ushort _dragAmount;
    ushort _dragHue;
    string _dragLabel;
    /// <summary>
    /// Serial and unscaled time of the last single click, used to detect a double click.
    /// </summary>
    uint _lastClickSerial;
    float _lastClickTime;
    /// <summary>
    /// Hover label set by DrawWindowVisual during this frame's draw and shown after all windows are
    /// drawn.
    /// </summary>
    string _tooltip;

    bool _splitOpen;
    uint _splitSerial;
    ushort _splitGraphic;
    ushort _splitHue;
    string _splitName = "";
    /// <summary>
    /// Largest amount the split prompt allows, which is the full stack size.
    /// </summary>
    int _splitMax;
    int _splitAmount;
    Rect _splitRect;
    bool _splitFocusPending;
    bool _splitSelectPending;
    bool _splitSliderHeld;
    int _splitOpenedFrame;
    /// <summary>
    /// Player tile at the moment the split prompt opened; Update closes the prompt once the player
    /// moves off it.
    /// </summary>
    Vector3Int _splitAnchorTile;

    /// <summary>
    /// Amount taken through the split prompt, or zero for an ordinary drag; it is sent as the
    /// amount of the move, drop, stow or sell.
    /// </summary>
    int _dragSplitAmount;
    /// <summary>
    /// Paperdoll layer the dragged item was worn on, or zero; drops that leave it worn clear this,
    /// and other drop targets send an unequip for it first.
    /// </summary>
    Layer _dragWornLayer;
    Layer _pressWornLayer;

    /// <summary>
    /// Container highlighted by MarkContainer; it stays lit only while the frame count is at most
    /// one frame past _markedFrame.
    /// </summary>
    uint _markedSerial;
    int _markedFrame = -1;
    static readonly Color DepositRing = new Color(0.36f, 0.84f, 0.55f);

    /// <summary>
    /// Client-side state of one open container as last reported by the server; Rect is changed in
    /// place by dragging, clamping and gump sizing.
    /// </summary>
    sealed class Window
    {
        public uint Serial;
        public string Title;
        public bool IsCorpse;
        public bool HasLootRights;
        public bool IsOwn;
        public Rect Rect;
        public ushort Graphic;
        /// <summary>
        /// Set when a double click asks for a window that is already open; it draws a gold outline
        /// until the next mouse down, key press or scroll.
        /// </summary>
        public bool Flagged;
        public ContainerItemData[] Items = Array.Empty<ContainerItemData>();
    }

    /// <summary>
    /// The last instance to wake; static helpers such as SplitCapturing and LabelForDragged read
    /// it.
    /// </summary>
    public static ContainerWindows Instance { get; private set; }

    /// <summary>
    /// Serial of the player's backpack, taken from the first contents message after connecting and
    /// reset to zero on disconnect.
    /// </summary>
    public uint BackpackSerial { get; private set; }

    public bool Dragging => _dragSerial != 0;

    public uint DraggedSerial => _dragSerial;

    /// <summary>
    /// Tells the GUI layer system whether a point belongs to this layer: the split prompt, the
    /// action menu, or the painted part of any window.
    /// </summary>
    public bool PointerOverWindow(Vector2 guiPoint)
    {
        if (_splitOpen && _splitRect.Contains(guiPoint)) return true;
        if (_stackMenuSerial != 0 && StackMenuRect().Contains(guiPoint)) return true;
        foreach (var w in _windows)
            if (Covers(w, guiPoint)) return true;
        return false;
    }

    /// <summary>
    /// Hit-tests a window against its gump art instead of its whole rectangle, so clicks on
    /// transparent corners go through. Item cells always count. Texture rows start at the bottom,
    /// so the GUI y is flipped. Example: window at y 60 with a gump 190 high, point at y 70, gives
    /// ly = 189 - 10 = 179. A point counts as covered when that pixel's alpha is above 0.05.
    /// Without art the whole rectangle counts.
    /// </summary>
    static bool Covers(Window w, Vector2 point)
    {
        if (!w.Rect.Contains(point)) return false;
        var gump = GumpFor(w, out _);
        if (gump == null) return true;
        foreach (var item in w.Items)
        {
            if (CellRect(w, item).Contains(point)) return true;
        }
        int lx = Mathf.FloorToInt(point.x - w.Rect.x);
        int ly = gump.height - 1 - Mathf.FloorToInt(point.y - w.Rect.y);
        if (lx < 0 || ly < 0 || lx >= gump.width || ly >= gump.height) return false;
        return gump.GetPixel(lx, ly).a > 0.05f;
    }

    /// <summary>
    /// Forgets all remembered positions and cascades the open windows again. Each window is offset
    /// 28 right and 24 down per list index, so index 2 starts at (116, 108). The backpack goes back
    /// to its corner slot.
    /// </summary>
    public void ResetPositions()
    {
        _rememberedRects.Clear();
        for (int i = 0; i < _windows.Count; i++)
            _windows[i].Rect = _windows[i].Serial == BackpackSerial
                ? BackpackDefaultRect()
                : new Rect(60f + i * 28f, 60f + i * 24f, 220f, 190f);
    }

    /// <summary>
    /// New windows cascade by the current window count, so the third window opened lands at (116,
    /// 108) when none have closed.
    /// </summary>
    Rect NextWindowRect() => new Rect(60f + _windows.Count * 28f, 60f + _windows.Count * 24f, 220f, 190f);

    /// <summary>
    /// Puts the backpack near the bottom right of the scaled screen, leaving a margin to its right.
    /// On a 1920 by 1080 view that is x = 1920 - 502 = 1418 and y = 1080 - 202 = 878. Neither
    /// coordinate goes below 4.
    /// </summary>
    static Rect BackpackDefaultRect()
    {
        var view = UISettings.ScaledScreen;
        return new Rect(Mathf.Max(4f, view.x - 262f - 12f - 220f - 8f), Mathf.Max(4f, view.y - 190f - 12f), 220f, 190f);
    }

    /// <summary>
    /// A nested container opens 26 right and 30 down from its parent's window, clamped to the
    /// screen. If the parent is not open, it uses the normal cascade.
    /// </summary>
    Rect RectNear(uint parentSerial)
    {
        var parent = parentSerial != 0 ? FindWindow(parentSerial) : null;
        if (parent == null) return NextWindowRect();
        var r = new Rect(parent.Rect.x + 26f, parent.Rect.y + 30f, 220f, 190f);
        GuiWindows.ClampToScreen(ref r);
        return r;
    }

    Window FindWindow(uint serial)
    {
        foreach (var w in _windows)
            if (w.Serial == serial) return w;
        return null;
    }

    /// <summary>
    /// Stores the rectangle before removing the window so a later reopen restores it; this does not
    /// tell the server anything.
    /// </summary>
    void RemoveWindow(uint serial)
    {
        var w = FindWindow(serial);
        if (w == null) return;
        _rememberedRects[serial] = w.Rect;
        _windows.Remove(w);
    }

    /// <summary>
    /// Collects every open descendant first, because CloseOne changes _windows and cannot run while
    /// that list is being enumerated. Descendants close before the container itself, and each
    /// closed window sends its own close message.
    /// </summary>
    void Close(uint serial)
    {
        _closing.Clear();
        foreach (var w in _windows)
            if (w.Serial != serial && DescendsFrom(w.Serial, serial)) _closing.Add(w.Serial);

        foreach (var s in _closing) CloseOne(s);
        CloseOne(serial);
    }

    /// <summary>
    /// Used for closes the client starts; windows the server closes go through OnServerClosed,
    /// which only removes the window.
    /// </summary>
    void CloseOne(uint serial)
    {
        RemoveWindow(serial);
        if (NetworkClient.active)
            NetworkClient.Send(new CloseContainerMsg { serial = serial });
    }

    /// <summary>
    /// Follows parent links up at most 16 levels and stops at a missing or zero parent. A cycle in
    /// _parentOf therefore ends as false instead of looping forever.
    /// </summary>
    bool DescendsFrom(uint serial, uint ancestor)
    {
        for (int hop = 0; hop < 16; hop++)
        {
            if (!_parentOf.TryGetValue(serial, out var parent) || parent == 0) return false;
            if (parent == ancestor) return true;
            serial = parent;
        }
        return false;
    }

    /// <summary>
    /// Registers the layer's hit test and draw callback with the shared GUI layer system; OnDestroy
    /// removes both under the same layer name.
    /// </summary>
    void Awake()
    {
        Instance = this;
        useGUILayout = false;
        GuiWindows.RegisterLayer("containers", PointerOverWindow, DrawLayer);
    }

    void OnDestroy()
    {
        GuiWindows.UnregisterLayer("containers");
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Binds the network handlers once per connection. On disconnect it drops every window, drag,
    /// press, menu and the backpack serial, so a new session starts empty. Remembered positions
    /// survive.
    /// </summary>
    void Update()
    {
        if (NetworkClient.active && !_handlersBound)
        {
            NetworkClient.ReplaceHandler<ContainerContentsMsg>(OnContents, true);
            NetworkClient.ReplaceHandler<CloseContainerMsg>(OnServerClosed, true);
            NetworkClient.ReplaceHandler<ItemActionFailedMsg>(OnActionFailed, true);
            NetworkClient.ReplaceHandler<CashCheckConfirmMsg>(OnCashCheckConfirm, true);
            _handlersBound = true;
        }
        else if (!NetworkClient.active && _handlersBound)
        {
            _handlersBound = false;
            _windows.Clear();
            _parentOf.Clear();
            CancelDrag();
            _pressSerial = 0;
            _stackMenuSerial = 0;
            BackpackSerial = 0;
        }

        // The backpack hotkey works only after the backpack serial is known and while keys are not
        // captured by another control.
        if (NetworkClient.active && BackpackSerial != 0
            && !KeyboardGate.KeysBlocked()
            && KeyBindings.WasPressedThisFrame(GameAction.ToggleBackpack))
            ToggleBackpack();

        // Moving to another tile closes an open split prompt, which keeps the prompt from staying
        // up after the player walks away from the stack.
        if (_splitOpen && NetworkClient.localPlayer != null)
        {
            var local = NetworkClient.localPlayer.GetComponent<NetworkMobile>();
            if (local != null && local.tile != _splitAnchorTile) CloseSplitPrompt();
        }
    }

    /// <summary>
    /// Toggles between closing the open backpack window and asking the server to open it; the
    /// window appears only when contents arrive.
    /// </summary>
    void ToggleBackpack()
    {
        if (FindWindow(BackpackSerial) != null)
            Close(BackpackSerial);
        else
            NetworkClient.Send(new OpenContainerMsg { serial = BackpackSerial });
    }

    /// <summary>
    /// Creates or refreshes the window for a container from the server's contents. An unseen
    /// container is brought to the front before its window is added.
    /// </summary>
    void OnContents(ContainerContentsMsg msg)
    {
        if (BackpackSerial == 0) BackpackSerial = msg.serial;
        var w = FindWindow(msg.serial);
        if (w == null) GuiWindows.BringToFront("containers");
        _parentOf[msg.serial] = msg.parentSerial;

        // A corpse window that had items and now reports none is closed instead of being shown
        // empty.
        if (w != null && w.IsCorpse && w.Items.Length > 0 && (msg.items?.Length ?? 0) == 0)
        {
            Close(msg.serial);
            return;
        }

        if (w == null)
        {
            w = new Window
            {
                Serial = msg.serial,
                Rect = _rememberedRects.TryGetValue(msg.serial, out var remembered) ? remembered
                    : msg.serial == BackpackSerial ? BackpackDefaultRect() : RectNear(msg.parentSerial),
            };
            _windows.Add(w);
        }

        w.Graphic = msg.graphic;
        // An empty or missing name shows as "Container".
        w.Title = string.IsNullOrEmpty(msg.name) ? "Container" : msg.name;
        w.IsCorpse = msg.isCorpse;
        w.HasLootRights = msg.hasLootRights;
        w.IsOwn = msg.isOwn;
        w.Items = msg.items ?? Array.Empty<ContainerItemData>();
        // Any item already known as a container is re-pointed at this container, so nested windows
        // stay linked after a bag is moved into another one.
        foreach (var item in w.Items)
            if (_parentOf.ContainsKey(item.serial)) _parentOf[item.serial] = msg.serial;

        ShopWindow.Instance?.NotifyContainerContents(msg.serial);
    }

    void OnServerClosed(CloseContainerMsg msg)
    {
        RemoveWindow(msg.serial);
    }

    /// <summary>
    /// A failed action drops any drag or press and flashes the matching message to the player.
    /// </summary>
    void OnActionFailed(ItemActionFailedMsg msg)
    {
        CancelDrag();
        _pressSerial = 0;
        NetHotkeys.Flash(FailureText((ItemActionResult)msg.reason));
    }

    /// <summary>
    /// Maps each failure reason to player text; any reason not listed shows a generic refusal.
    /// </summary>
    static string FailureText(ItemActionResult reason) => reason switch
    {
        ItemActionResult.OutOfRange => "That is too far away.",
        ItemActionResult.ContainerFull => "That container is full.",
        ItemActionResult.SlotOccupied => "You are already wearing something there.",
        ItemActionResult.TooHeavyToCarry =>
            "That is too heavy for you to carry. You can still drag it along the ground.",
        ItemActionResult.NotFound => "That is no longer there.",
        ItemActionResult.CantAfford => "You cannot afford that.",
        ItemActionResult.NoInterest => "They have no interest in that.",
        ItemActionResult.AlreadyHaveSpell => "That spell is already in your book.",
        ItemActionResult.NoSpellbook => "You have no spellbook to write it in.",
        ItemActionResult.CursedRefused =>
            "That is blessed — it will not leave your hands.",
        ItemActionResult.OutOfStock =>
            "They are out of stock — come back after their next delivery.",
        ItemActionResult.FollowerLimit =>
            "You have too many followers already.",
        _ => "You cannot do that.",
    };

    /// <summary>
    /// Clears the whole drag state, including the split amount and any worn layer. The world view
    /// is told to stop hiding the item only if a drag was actually active.
    /// </summary>
    void CancelDrag()
    {
        if (_dragSerial != 0) WorldItemsClient.Instance?.SetDragged(0);
        _dragSerial = 0;
        _dragLabel = null;
        _dragSplitAmount = 0;
        _pressWornLayer = 0;
        _dragWornLayer = 0;
    }

    /// <summary>
    /// Used when a worn item is dropped on a target that does not equip it; it sends the unequip
    /// for the item's original layer once.
    /// </summary>
    void UnequipIfWornDrag()
    {
        if (_dragWornLayer == 0) return;
        NetworkClient.Send(new UnequipItemMsg { layer = (byte)_dragWornLayer });
        _dragWornLayer = 0;
    }

    /// <summary>
    /// Entry point for presses that start outside container windows, such as on ground items;
    /// DrawLayer turns the press into a drag after the movement threshold.
    /// </summary>
    public void BeginGroundPress(uint serial, ushort graphic, ushort amount, Vector2 guiPoint, ushort hue = 0)
    {
        _pressSerial = serial;
        _pressGraphic = graphic;
        _pressAmount = amount;
        _pressHue = hue;
        _pressPoint = guiPoint;
    }

    /// <summary>
    /// Same as a ground press, with amount 1, but also records the worn layer so the drop logic
    /// knows the item must be unequipped.
    /// </summary>
    public void BeginEquippedPress(uint serial, ushort graphic, Layer layer, Vector2 guiPoint,
                                   ushort hue = 0)
    {
        _pressSerial = serial;
        _pressGraphic = graphic;
        _pressAmount = 1;
        _pressHue = hue;
        _pressPoint = guiPoint;
        _pressWornLayer = layer;
    }

    /// <summary>
    /// True when the point is over a container item in the topmost window, other than the dragged
    /// item itself; used to highlight the bag a drop would go into.
    /// </summary>
    bool TryDropTargetBag(Vector2 point, out Window window, out ContainerItemData bag)
    {
        bag = default;
        window = TopWindowAt(point);
        return window != null && TryHitItem(window, point, out bag) && bag.isContainer && bag.serial != _dragSerial;
    }

    /// <summary>
    /// Scans from the end of the list, so the frontmost window wins where windows overlap.
    /// </summary>
    Window TopWindowAt(Vector2 point)
    {
        for (int i = _windows.Count - 1; i >= 0; i--)
            if (Covers(_windows[i], point)) return _windows[i];
        return null;
    }

 /// <summary>
 /// Draws the whole layer and resolves its input for one GUI event, in this order: window dragging,
 /// press-to-drag promotion, popup input, window drawing, window input, the dragged icon, popups,
 /// and finally drop handling on left mouse up. Windows are drawn before popups, so popups appear
 /// above them.
 /// </summary>
 public void DrawLayer()
    {
        // The shared layer gate runs before the network check so the layer still takes part in
        // pointer routing while disconnected.
        if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame)) return;
        UISettings.BeginScaledGui();
        GuiWindows.LayerGate("containers", Event.current,
            _windowDrag.Active || _pressSerial != 0 || _dragSerial != 0);

        if (!NetworkClient.active) return;
        // Styles are built lazily here because GUI.skin is only usable inside an OnGUI call.
        if (_amountStyle == null)
        {
            _amountStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.LowerCenter };
            _amountStyle.normal.textColor = UISettings.TextColor(Color.yellow);
            _amountStyle = UISettings.NoHover(_amountStyle);
        }
        if (_titleStyle == null)
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter };

        var e = Event.current;
        _tooltip = null;

        // A window drag ends on mouse up or when its window has gone; otherwise the rectangle
        // follows the pointer.
        if (_windowDrag.Active)
        {
            var dragging = FindWindow(_windowDrag.Serial);
            if (dragging == null || e.type == EventType.MouseUp) _windowDrag.End();
            else _windowDrag.Apply(dragging.Serial, ref dragging.Rect, e.mousePosition);
        }
        // A press becomes a drag once the pointer is 5 or more units from the press point and no
        // window drag is active. Worn-layer state moves over from the press to the drag.
        if (_pressSerial != 0 && _dragSerial == 0 && !_windowDrag.Active
            && Vector2.Distance(e.mousePosition, _pressPoint) >= DragThreshold)
        {
            _dragSerial = _pressSerial;
            _dragGraphic = _pressGraphic;
            _dragAmount = _pressAmount;
            _dragHue = _pressHue;
            _dragLabel = LabelForDragged(_dragSerial, _dragGraphic, _dragAmount);
            _dragWornLayer = _pressWornLayer;
            _pressWornLayer = 0;
            WorldItemsClient.Instance?.SetDragged(_dragSerial);
        }

        // Any new mouse down, key press or scroll clears every double-click flag outline.
        if (e.type == EventType.MouseDown || e.type == EventType.KeyDown || e.type == EventType.ScrollWheel)
            foreach (var w in _windows) w.Flagged = false;

        // The top window is found before any popup handling, and is used for both drawing
        // highlights and routing input this event.
        var top = TopWindowAt(e.mousePosition);

        HandleStackMenuInput(e);
        // A mouse down outside the split prompt closes it, except on the frame it opened, because
        // the click that opened it would otherwise close it again.
        if (_splitOpen && e.type == EventType.MouseDown && !_splitRect.Contains(e.mousePosition)
            && Time.frameCount != _splitOpenedFrame) CloseSplitPrompt();

        for (int i = 0; i < _windows.Count; i++)
            DrawWindowVisual(_windows[i], e, top);

        bool overSplit = _splitOpen && _splitRect.Contains(e.mousePosition);
        bool overStackMenu = _stackMenuSerial != 0 && StackMenuRect().Contains(e.mousePosition);
        // Window input is skipped while the pointer is over either popup, so clicks on a popup
        // never reach a window under it.
        if (top != null && !overSplit && !overStackMenu) HandleWindowInput(top, e);

        if (Dragging)
        {
            DrawItemIcon(new Rect(e.mousePosition.x - IconCell / 2f,
                                  e.mousePosition.y - IconCell / 2f,
                                  IconCell, IconCell),
                         _dragGraphic, _dragAmount, _dragHue);
            GuiTooltip.Draw(_dragLabel, e.mousePosition + new Vector2(0f, IconCell / 2f), false);
            // While dragging, the bag under the cursor is redrawn with its outline to show it as
            // the drop target.
            if (TryDropTargetBag(e.mousePosition, out var dropBag, out var bagItem))
            {
                var cell = CellRect(dropBag, bagItem);
                DrawItemIcon(cell, bagItem.graphic, bagItem.amount, bagItem.hue);
                DrawIconOutline(cell, bagItem.graphic, bagItem.hue, bagItem.amount);
            }
        }
        else GuiTooltip.Draw(_tooltip, e.mousePosition, false);

        if (_splitOpen) DrawSplitPrompt(e);
        if (_stackMenuSerial != 0) DrawStackMenu(e);

        // Drop targets are tried in a fixed order, and each handled case consumes the event and
        // returns. The window drop itself already ran in HandleWindowInput, which also clears the
        // drag. A release with no drag on the same own item that was pressed opens the action menu
        // instead.
        if (e.type == EventType.MouseUp && e.button == 0)
        {
            uint packSerial = Dragging && PaperdollWindow.Instance != null
                ? PaperdollWindow.Instance.BackpackDropTarget(e.mousePosition)
                : 0u;
            if (packSerial != 0)
            {
                // Moving a worn item into the paperdoll's backpack clears the worn layer, so no
                // separate unequip is sent.
                _dragWornLayer = 0;
                NetworkClient.Send(new MoveItemMsg
                {
                    serial = _dragSerial,
                    containerSerial = packSerial,
                    amount = (ushort)_dragSplitAmount,
                    intoContainer = true,
                });
                CancelDrag(); _pressSerial = 0; e.Use();
                return;
            }
            if (Dragging && PaperdollWindow.Instance != null
                && (PaperdollWindow.Instance.TryGetSlotAt(e.mousePosition, out _)
                    || PaperdollWindow.Instance.OverDollArea(e.mousePosition)))
            {
                // Dropping on the paperdoll equips the item, unless it was already worn, in which
                // case the drag just ends.
                if (_dragWornLayer == 0) NetworkClient.Send(new EquipItemMsg { serial = _dragSerial });
                CancelDrag(); _pressSerial = 0; e.Use();
                return;
            }
            if (Dragging && TradeWindow.TryOfferAt(e.mousePosition, _dragSerial))
            {
                UnequipIfWornDrag();
                CancelDrag(); _pressSerial = 0; e.Use();
                return;
            }
            if (Dragging && ShopWindow.Instance != null && ShopWindow.Instance.PointerOverWindow(e.mousePosition))
            {
                UnequipIfWornDrag();
                ShopWindow.Instance.SellDropped(_dragSerial, _dragSplitAmount);
                CancelDrag(); _pressSerial = 0; e.Use();
                return;
            }
            // Releasing over the player's own body unequips a worn item or stows a carried one;
            // this only counts outside any container window.
            if (Dragging && top == null && OverLocalPlayer(e.mousePosition))
            {
                if (_dragWornLayer != 0)
                    UnequipIfWornDrag();
                else
                    NetworkClient.Send(new StowItemMsg
                    {
                        serial = _dragSerial,
                        amount = (ushort)_dragSplitAmount,
                    });
                CancelDrag(); _pressSerial = 0; e.Use();
                return;
            }
            // Anything else outside all GUI windows drops the item on the world tile under the
            // cursor.
            if (Dragging && top == null && !SpellTargetCursor.PointerOverAnyWindow(e.mousePosition))
                DropOnWorld(e.mousePosition);
            if (_pressSerial != 0 && !Dragging && !_splitOpen
                && top != null && top.IsOwn && TryHitItem(top, e.mousePosition, out var stackTarget)
                && stackTarget.serial == _pressSerial)
            {
                // The menu opens only if at least one row applies. It appears 14 right and 10 down
                // from the cursor, and its opening frame is recorded so the same event cannot
                // close it.
                if (IsStackableGraphic(stackTarget.graphic)
                    || OffersEquip(stackTarget) || OffersTrade(stackTarget))
                {
                    _stackMenuSerial = stackTarget.serial;
                    _stackMenuStackable = IsStackableGraphic(stackTarget.graphic);
                    _stackMenuEquip = OffersEquip(stackTarget);
                    _stackMenuTrade = OffersTrade(stackTarget);
                    _stackMenuAt = e.mousePosition + new Vector2(14f, 10f);
                    _stackMenuOpenedFrame = Time.frameCount;
                    e.Use();
                }
            }
            _pressSerial = 0;
            CancelDrag();
        }
    }

    /// <summary>
    /// An item counts as stackable when its static tile data has the Generic flag; with no map
    /// renderer nothing is stackable.
    /// </summary>
    static bool IsStackableGraphic(ushort graphic) =>
        MapRenderer.Instance != null
        && (MapRenderer.Instance.StaticData(graphic).Flags & UOClone.UOData.TileFlag.Generic) != 0;

    /// <summary>
    /// Trade and equip add one row each and stackable items add two, so the menu has from one to
    /// four rows.
    /// </summary>
    int StackMenuRowCount => (_stackMenuTrade ? 1 : 0) + (_stackMenuEquip ? 1 : 0) + (_stackMenuStackable ? 2 : 0);

    static bool OffersTrade(ContainerItemData item) => TradeWindow.Active && !item.blessed;

    /// <summary>
    /// Each enabled optional row uses up one index with i--, which shifts the rest. With trade off
    /// and equip on: row 0 is Equip, row 1 is Autostack and row 2 is Pool all.
    /// </summary>
    string StackMenuLabel(int i)
    {
        if (_stackMenuTrade && i-- == 0) return "Add to trade";
        if (_stackMenuEquip && i-- == 0) return "Equip";
        return i == 0 ? "Autostack" : "Pool all";
    }

    /// <summary>
    /// Must skip rows exactly as StackMenuLabel does, or the clicked label and the action sent
    /// would not match.
    /// </summary>
    void StackMenuAct(int i)
    {
        if (_stackMenuTrade && i-- == 0)
        {
            TradeWindow.EnsureHandlers();
            NetworkClient.Send(new TradeOfferMsg { serial = _stackMenuSerial });
            return;
        }
        if (_stackMenuEquip && i-- == 0)
        {
            NetworkClient.Send(new EquipItemMsg { serial = _stackMenuSerial });
            return;
        }
        if (i == 0) NetworkClient.Send(new AutoStackMsg { serial = _stackMenuSerial });
        else NetworkClient.Send(new PoolStacksMsg { serial = _stackMenuSerial });
    }

    /// <summary>
    /// Equipment is anything whose tile layer lies above zero and below Mount, excluding the
    /// backpack layer; containers never offer Equip.
    /// </summary>
    static bool OffersEquip(ContainerItemData item)
    {
        if (item.isContainer || MapRenderer.Instance == null) return false;
        byte layer = MapRenderer.Instance.StaticData(item.graphic).Layer;
        return layer > 0 && layer < (byte)Layer.Mount && layer != (byte)Layer.Backpack;
    }

    /// <summary>
    /// Height is 3 padding on each side plus 19 per row, so four rows give 82; the result is
    /// clamped to the screen.
    /// </summary>
    Rect StackMenuRect()
    {
        var rect = new Rect(_stackMenuAt.x, _stackMenuAt.y,
            StackMenuW, StackMenuPad * 2 + StackMenuRowH * StackMenuRowCount);
        GuiWindows.ClampToScreen(ref rect);
        return rect;
    }

    /// <summary>
    /// Returns whether a menu was open, so the caller can tell if this call used up its input.
    /// </summary>
    public bool CancelStackMenu()
    {
        if (_stackMenuSerial == 0) return false;
        _stackMenuSerial = 0;
        return true;
    }

    static Rect StackMenuRowRect(Rect menu, int row) => new Rect(
        menu.x + 2f, menu.y + StackMenuPad + StackMenuRowH * row,
        menu.width - 4f, StackMenuRowH);

    /// <summary>
    /// A mouse down outside the menu closes it, unless it is still the frame the menu opened on.
    /// Inside, a left click runs the row under the pointer. Any click inside closes the menu and
    /// consumes the event.
    /// </summary>
    void HandleStackMenuInput(Event e)
    {
        if (_stackMenuSerial == 0 || e.type != EventType.MouseDown) return;
        var rect = StackMenuRect();
        if (!rect.Contains(e.mousePosition))
        {
            if (Time.frameCount != _stackMenuOpenedFrame) _stackMenuSerial = 0;
            return;
        }
        if (e.button == 0)
        {
            for (int i = 0; i < StackMenuRowCount; i++)
            {
                if (!StackMenuRowRect(rect, i).Contains(e.mousePosition)) continue;
                StackMenuAct(i);
                break;
            }
        }
        _stackMenuSerial = 0;
        e.Use();
    }

    /// <summary>
    /// Claims its rectangle as a popup so other layers treat that area as covered.
    /// </summary>
    void DrawStackMenu(Event e)
    {
        var rect = StackMenuRect();
        GuiWindows.ClaimPopup(rect);
        GuiWindows.Panel(rect, new Color(0.11f, 0.1f, 0.08f), new Color(0.48f, 0.42f, 0.28f));
        for (int i = 0; i < StackMenuRowCount; i++)
            DrawStackMenuRow(StackMenuRowRect(rect, i), StackMenuLabel(i), e);
    }

    void DrawStackMenuRow(Rect r, string label, Event e)
    {
        if (_stackMenuStyle == null)
        {
            _stackMenuStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft };
            _stackMenuStyle.normal.textColor = UISettings.TextColor(new Color(0.92f, 0.9f, 0.8f));
            _stackMenuStyle = UISettings.NoHover(_stackMenuStyle);
        }
        if (r.Contains(e.mousePosition)) GuiWindows.Fill(r, new Color(0.26f, 0.22f, 0.16f));
        GUI.Label(new Rect(r.x + 6f, r.y, r.width - 8f, r.height), label, _stackMenuStyle);
    }

    /// <summary>
    /// Draws one window. When gump art exists, the window takes the art's exact size, and a window
    /// dragged to the home zone snaps back to its default slot. A corpse the player may not loot is
    /// tinted red in both the art and the fallback panel.
    /// </summary>
    void DrawWindowVisual(Window w, Event e, Window top)
    {
        var gump = GumpFor(w, out var art);
        if (gump != null)
        {
            w.Rect.width = gump.width;
            w.Rect.height = gump.height;
        }

        if (GuiWindows.DraggedHome(w.Rect))
            w.Rect = w.Serial == BackpackSerial ? BackpackDefaultRect() : NextWindowRect();
        GuiWindows.ClampToScreen(ref w.Rect);

        if (gump != null)
        {
            var previous = GUI.color;
            if (w.IsCorpse && !w.HasLootRights)
                GUI.color = new Color(1f, 0.65f, 0.6f, 1f);
            GUI.DrawTexture(w.Rect, gump, ScaleMode.StretchToFill, true);
            GUI.color = previous;
            if (w.Flagged) GuiWindows.Outline(w.Rect, new Color(0.98f, 0.8f, 0.3f), 3f);
            if (IsMarked(w.Serial)) GuiWindows.Outline(w.Rect, DepositRing, 3f);
        }
        else
        {
            var fill = w.IsCorpse
                ? (w.HasLootRights ? new Color(0.20f, 0.15f, 0.14f) : new Color(0.24f, 0.11f, 0.11f))
                : new Color(0.16f, 0.14f, 0.11f);
            var border = w.Flagged ? new Color(0.98f, 0.8f, 0.3f)
                : (w.IsCorpse && !w.HasLootRights) ? new Color(0.62f, 0.24f, 0.22f)
                : new Color(0.48f, 0.42f, 0.28f);
            GuiWindows.Panel(w.Rect, fill, border, w.Flagged ? 3f : 1f);
            if (IsMarked(w.Serial)) GuiWindows.Outline(w.Rect, DepositRing, 3f);
            GuiWindows.Fill(new Rect(w.Rect.x + 1, w.Rect.y + 1, w.Rect.width - 2, TitleHeight),
                new Color(0.26f, 0.22f, 0.16f));
            GUI.Label(new Rect(w.Rect.x, w.Rect.y + 2, w.Rect.width, TitleHeight),
                w.IsCorpse && !w.HasLootRights ? $"{w.Title} (not yours)" : w.Title, _titleStyle);
        }

        // Drawn amounts subtract the part being dragged and any amount waiting to be sold. A stack
        // of 50 with a split of 20 in hand shows 30. A whole-stack drag shows 0, so the icon
        // disappears.
        foreach (var item in w.Items)
        {
            int drawAmount = item.amount;
            if (item.serial == _dragSerial)
                drawAmount = _dragSplitAmount > 0 ? item.amount - _dragSplitAmount : 0;
            drawAmount -= ShopWindow.PendingSellOf(item.serial);
            if (drawAmount > 0)
            {
                DrawItemIcon(CellRect(w, item), item.graphic, (ushort)drawAmount, item.hue);
                if (IsMarked(item.serial))
                    GuiWindows.Outline(CellRect(w, item), DepositRing, 2f);
            }
        }

        // Hover highlighting and the tooltip apply only to the frontmost window under the pointer
        // while nothing is being dragged or moved.
        if (!(ReferenceEquals(w, top) && !Dragging && !_windowDrag.Active)) return;
        if (!TryHitItem(w, e.mousePosition, out var hit) || hit.serial == _dragSerial
            || hit.amount - ShopWindow.PendingSellOf(hit.serial) <= 0) return;

        var cell = CellRect(w, hit);
        var qty = (ushort)(hit.amount - ShopWindow.PendingSellOf(hit.serial));
        DrawItemIcon(cell, hit.graphic, qty, hit.hue);
        DrawIconOutline(cell, hit.graphic, hit.hue, qty);
        _tooltip = ItemLabel(hit);
    }

    /// <summary>
    /// Looks up the container's layout by its graphic and returns the gump texture, or null when no
    /// map renderer exists yet.
    /// </summary>
    static Texture2D GumpFor(Window w, out ContainerLayout info)
    {
        info = ContainerLayouts.For(w.Graphic);
        return MapRenderer.Instance != null ? MapRenderer.Instance.GetGump(info.Gump) : null;
    }

    /// <summary>
    /// Returns null when that container has no open window.
    /// </summary>
    public ContainerItemData[] WindowContents(uint serial) => FindWindow(serial)?.Items;

    public void CloseWindow(uint serial) => Close(serial);

    /// <summary>
    /// Searches every open window, so it only finds items inside containers that are currently
    /// shown.
    /// </summary>
    public bool TryFindItem(uint serial, out ContainerItemData item)
    {
        foreach (var w in _windows)
            foreach (var i in w.Items)
                if (i.serial == serial) { item = i; return true; }
        item = default;
        return false;
    }

    /// <summary>
    /// Tests items from last to first, so the item drawn on top is the one hit. A point over a
    /// transparent part of an icon falls through to the item beneath.
    /// </summary>
    bool TryHitItem(Window w, Vector2 point, out ContainerItemData hit)
    {
        for (int i = w.Items.Length - 1; i >= 0; i--)
        {
            var r = CellRect(w, w.Items[i]);
            if (r.Contains(point) && IconHit(w.Items[i], r, point))
            {
                hit = w.Items[i];
                return true;
            }
        }
        hit = default;
        return false;
    }

    /// <summary>
    /// Pixel test on the icon with an alpha threshold of 0.03. When the sprite is missing or its
    /// texture cannot be read, the whole cell counts as a hit.
    /// </summary>
    static bool IconHit(ContainerItemData item, Rect r, Vector2 p)
    {
        var spr = IconSprite(item.graphic, item.hue, item.amount);
        if (spr == null || spr.texture == null || !spr.texture.isReadable) return true;
        int lx = Mathf.Clamp(Mathf.FloorToInt(p.x - r.x), 0, spr.texture.width - 1);
        int ly = Mathf.Clamp(spr.texture.height - 1 - Mathf.FloorToInt(p.y - r.y),
                             0, spr.texture.height - 1);
        return spr.texture.GetPixel(lx, ly).a > 0.03f;
    }

    /// <summary>
    /// Positions are clamped to the container's layout before use, and the cell takes the sprite's
    /// size, or 34 by 34 without a sprite.
    /// </summary>
    static Rect CellRect(Window w, ContainerItemData item)
    {
        var layout = ContainerLayouts.For(w.Graphic);
        int cx = item.cx, cy = item.cy;
        ContainerLayouts.Clamp(layout, ref cx, ref cy);
        var spr = IconSprite(item.graphic, item.hue, item.amount);
        float width = spr != null ? spr.texture.width : IconCell;
        float height = spr != null ? spr.texture.height : IconCell;
        return new Rect(w.Rect.x + cx, w.Rect.y + cy, width, height);
    }

    /// <summary>
    /// Handles input on the topmost window under the pointer. A left release while dragging moves
    /// the item here, into a bag if one is under the cursor. A right press closes the window. A
    /// left press raises the window and then either handles an item click or starts moving the
    /// window.
    /// </summary>
    void HandleWindowInput(Window w, Event e)
    {
        if (e.type == EventType.MouseUp && e.button == 0 && Dragging)
        {
            uint target = w.Serial;
            var into = false;
            if (TryHitItem(w, e.mousePosition, out var bag) && bag.isContainer && bag.serial != _dragSerial)
            {
                target = bag.serial;
                into = true;
            }

            // The stored position is the cursor minus half an icon cell, so the icon lands
            // centred. A cursor 50 units inside the left edge gives cx = 33, and negative results
            // are raised to 0.
            int cx = Mathf.RoundToInt(e.mousePosition.x - w.Rect.x - IconCell / 2f);
            int cy = Mathf.RoundToInt(e.mousePosition.y - w.Rect.y - IconCell / 2f);
            _dragWornLayer = 0;
            NetworkClient.Send(new MoveItemMsg
            {
                serial = _dragSerial,
                containerSerial = target,
                cx = (ushort)Mathf.Max(0, cx),
                cy = (ushort)Mathf.Max(0, cy),
                amount = (ushort)_dragSplitAmount,
                intoContainer = into,
            });
            CancelDrag();
            _pressSerial = 0;
            e.Use();
            return;
        }

        if (e.type == EventType.MouseDown && e.button == 1)
        {
            Close(w.Serial);
            GuiWindows.MarkRightClickConsumed();
            e.Use();
            return;
        }

        if (e.type != EventType.MouseDown || e.button != 0) return;
        Raise(w);
        // While a spell target cursor is active, the click only raises the window; the event is
        // consumed so no item is pressed.
        if (SpellTargetCursor.Instance != null && SpellTargetCursor.Instance.Active) { e.Use(); return; }

        if (TryHitItem(w, e.mousePosition, out var item))
        {
            // Touching an item in someone else's corpse without loot rights first asks for
            // confirmation when that setting is on. After the grant, the next click goes ahead.
            if (UISettings.ConfirmCriminalActions && w.IsCorpse && !w.HasLootRights
                && !w.IsOwn && !CriminalConfirm.Granted(w.Serial))
            {
                uint corpse = w.Serial;
                CriminalConfirm.Ask("Looting this corpse is a criminal act. Proceed?",
                    () => CriminalConfirm.Grant(corpse));
                e.Use(); return;
            }
            if (_lastClickSerial == item.serial
                && Time.unscaledTime - _lastClickTime < DoubleClickSeconds)
            {
                OnItemDoubleClick(w, item);
                _lastClickSerial = 0;
                _pressSerial = 0;
            }
            else if (item.amount > 1 && KeyBindings.IsPressed(GameAction.SplitStackModifier))
            {
                OpenSplitPrompt(item, e.mousePosition);
            }
            else
            {
                _lastClickSerial = item.serial;
                _lastClickTime = Time.unscaledTime;
                _pressSerial = item.serial;
                _pressGraphic = item.graphic;
                _pressAmount = item.amount;
                _pressHue = item.hue;
                _pressPoint = e.mousePosition;
            }
            e.Use();
            return;
        }

        // A press on empty window space starts moving the window from its current position.
        _windowDrag.Begin(w.Serial, e.mousePosition, w.Rect.position);
        e.Use();
    }

    /// <summary>
    /// In containers that are not the player's own, a double click uses items whose rule prefers
    /// use over pickup, opens containers unless the split modifier is held, and otherwise asks to
    /// pick the item up. In the player's own containers it toggles the spellbook, brings an open
    /// container forward with a flag, or asks the server to open or use the item.
    /// </summary>
    void OnItemDoubleClick(Window w, ContainerItemData item)
    {
        if (!w.IsOwn)
        {
            if (GameRules.UseBeatsPickup(item.graphic))
                NetworkClient.Send(new UseItemMsg { serial = item.serial });
            else if (item.isContainer && !KeyBindings.IsPressed(GameAction.SplitStackModifier))
                NetworkClient.Send(new OpenContainerMsg { serial = item.serial });
            else
                NetworkClient.Send(new PickUpRequestMsg { serial = item.serial });
            return;
        }

        if (item.graphic == SpellTable.SpellbookGraphic)
        {
            SpellbookWindow.Instance?.Toggle();
            return;
        }

        if (item.isContainer)
        {
            var open = FindWindow(item.serial);
            if (open != null)
            {
                Raise(open);
                open.Flagged = true;
            }
            else
                NetworkClient.Send(new OpenContainerMsg { serial = item.serial });
        }
        else
            NetworkClient.Send(new UseItemMsg { serial = item.serial });
    }

    /// <summary>
    /// Moving the window to the end of the list puts it in front for both drawing and hit tests.
    /// </summary>
    void Raise(Window w)
    {
        _windows.Remove(w);
        _windows.Add(w);
    }

    /// <summary>
    /// True while the split prompt is open.
    /// </summary>
    public static bool SplitCapturing => Instance != null && Instance._splitOpen;

    void OpenSplitPrompt(ContainerItemData item, Vector2 at)
    {
        OpenSplitPrompt(item.serial, item.graphic, item.hue, item.amount,
            ItemLabel(item), at);
    }

    // A ground pile splits the same numeric prompt a bag stack does; taking
    // the chosen amount goes through the same drag to the backpack (or to the
    // ground) as any other drag.
    public void BeginGroundSplit(uint serial, ushort graphic, ushort amount,
                                 ushort hue, string name, Vector2 at)
    {
        OpenSplitPrompt(serial, graphic, hue, amount,
            ItemLabels.Compose(name, graphic, amount, false, "", false, false), at);
    }

    /// <summary>
    /// The starting amount is half the stack, rounded down but at least 1, so 7 starts at 3. The
    /// 240 by 138 panel is centred on the click horizontally and opened 40 above it, then kept on
    /// screen. The player's tile is recorded so Update can close the prompt on movement.
    /// </summary>
    void OpenSplitPrompt(uint serial, ushort graphic, ushort hue, ushort amount,
                         string label, Vector2 at)
    {
        _splitOpen = true;
        _splitSerial = serial;
        _splitGraphic = graphic;
        _splitHue = hue;
        _splitName = label;
        _splitMax = amount;
        _splitAmount = Mathf.Max(1, amount / 2);
        _splitField = _splitAmount.ToString();
        _splitFocusPending = true;
        _splitSelectPending = false;
        _splitSliderHeld = false;
        _splitOpenedFrame = Time.frameCount;
        var anchor = NetworkClient.localPlayer != null
            ? NetworkClient.localPlayer.GetComponent<NetworkMobile>() : null;
        _splitAnchorTile = anchor != null ? anchor.tile : default;

        var view = UISettings.ScaledScreen;
        _splitRect = new Rect(
            Mathf.Clamp(at.x - 120f, 0f, view.x - 240f),
            Mathf.Clamp(at.y - 40f, 0f, view.y - 150f),
            240f, 138f);
    }

    /// <summary>
    /// Clearing keyboardControl releases the text field's focus so later key presses go back to the
    /// game.
    /// </summary>
    void CloseSplitPrompt()
    {
        _splitOpen = false;
        _splitFocusPending = false;
        _splitSelectPending = false;
        GUIUtility.keyboardControl = 0;
    }

    public static bool HoldingItem => Instance != null && Instance._dragSerial != 0;

    /// <summary>
    /// Returns false when there is neither a drag nor a press, so the caller knows nothing was
    /// cancelled; otherwise it clears both and tells the player.
    /// </summary>
    public bool CancelHeldItem()
    {
        if (_dragSerial == 0 && _pressSerial == 0) return false;
        if (_pressWornLayer != 0 && _dragSerial != 0)
            NetworkClient.Send(new EquipItemMsg { serial = _dragSerial });
        CancelDrag();
        _pressSerial = 0;
        NetHotkeys.Flash("You put it back.");
        return true;
    }

    public bool CancelSplitPrompt()
    {
        if (!_splitOpen) return false;
        CloseSplitPrompt();
        return true;
    }

    /// <summary>
    /// Draws the split prompt and handles its keys before its controls, so Enter, Space and Escape
    /// act even while the text field has focus.
    /// </summary>
    void DrawSplitPrompt(Event e)
    {
        var r = _splitRect;
        GuiWindows.Panel(r, new Color(0.13f, 0.12f, 0.1f), new Color(0.55f, 0.48f, 0.32f), 2f);
        GuiWindows.Fill(new Rect(r.x + 2, r.y + 2, r.width - 4, TitleHeight), new Color(0.26f, 0.22f, 0.16f));
        GUI.Label(new Rect(r.x, r.y + 5f, r.width, 18f), "Split stack", _titleStyle);
        DrawItemIcon(new Rect(r.x + 10f, r.y + 30f, IconCell, IconCell), _splitGraphic, (ushort)_splitMax, _splitHue);
        GUI.Label(new Rect(r.x + 52f, r.y + 32f, r.width - 62f, 18f), _splitName);
        GUI.Label(new Rect(r.x + 52f, r.y + 50f, r.width - 62f, 18f), $"take 1 – {_splitMax}");

        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.A && (e.control || e.command))
        {
            SelectAllSplitField();
            e.Use();
        }
        if (e.type == EventType.KeyDown
            && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.keyCode == KeyCode.Space))
        {
            BeginSplitDrag();
            e.Use();
            return;
        }
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            CloseSplitPrompt();
            GuiWindows.MarkEscapeConsumed();
            e.Use();
            return;
        }

        // While the slider is held, the text field follows the slider instead of the other way
        // round; releasing it asks to focus the field again.
        var sliderRect = new Rect(r.x + 84f, r.y + 80f, r.width - 96f, 20f);
        if (e.type == EventType.MouseDown && sliderRect.Contains(e.mousePosition)) _splitSliderHeld = true;
        if (_splitSliderHeld && (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp))
        {
            _splitSliderHeld = false;
            _splitFocusPending = true;
        }
        var field = new Rect(r.x + 10f, r.y + 74f, 64f, 24f);
        GUI.SetNextControlName("splitAmount");
        // The field takes at most 5 characters, and any non-digits are removed right after. A
        // typed value is then clamped to 1 through the stack size; text that does not parse leaves
        // the amount unchanged.
        _splitField = GUI.TextField(field, _splitField, 5);
        for (int i = _splitField.Length - 1; i >= 0; i--)
            if (!char.IsDigit(_splitField[i])) _splitField = _splitField.Remove(i, 1);
        if (!_splitSliderHeld && int.TryParse(_splitField, out var typed))
            _splitAmount = Mathf.Clamp(typed, 1, _splitMax);
        _splitAmount = Mathf.RoundToInt(GUI.HorizontalSlider(sliderRect, _splitAmount, 1f, _splitMax));
        if (_splitSliderHeld || GUI.GetNameOfFocusedControl() != "splitAmount")
            _splitField = _splitAmount.ToString();

        if (GuiWindows.Button(new Rect(r.x + 10f, r.y + 106f, StackMenuW, 24f), "Take", GUI.skin.button))
            BeginSplitDrag();
        if (GuiWindows.Button(new Rect(r.xMax - 110f, r.y + 106f, StackMenuW, 24f), "Cancel", GUI.skin.button))
            CloseSplitPrompt();

        // Focus work runs only on repaint, one step per repaint. The first pass focuses the field,
        // the next selects its text, and later passes take focus back if another control took it.
        if (e.type == EventType.Repaint && _splitOpen && !_splitSliderHeld)
        {
            if (_splitFocusPending)
            {
                GUI.FocusControl("splitAmount");
                _splitFocusPending = false;
                _splitSelectPending = true;
            }
            else if (_splitSelectPending)
            {
                SelectAllSplitField();
                _splitSelectPending = false;
            }
            else if (GUI.GetNameOfFocusedControl() != "splitAmount")
                GUI.FocusControl("splitAmount");
        }
    }

    /// <summary>
    /// Selects all text through the TextEditor state of whichever control has keyboard focus; it
    /// does nothing if that state is not a text editor.
    /// </summary>
    static void SelectAllSplitField()
    {
        if (GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl) is TextEditor editor)
            editor.SelectAll();
    }

    /// <summary>
    /// Starts the drag straight from the prompt with the chosen amount, skipping the press
    /// threshold. _dragSplitAmount then makes every drop target move only that many.
    /// </summary>
    void BeginSplitDrag()
    {
        _dragSerial = _splitSerial;
        _dragGraphic = _splitGraphic;
        _dragHue = _splitHue;
        _dragAmount = (ushort)_splitAmount;
        _dragSplitAmount = _splitAmount;
        _pressSerial = 0;
        CloseSplitPrompt();
    }

    static string ItemLabel(ContainerItemData item) => ItemLabels.Compose(
        item.name, item.graphic, item.amount, item.exceptional, item.crafter, false, false);

    /// <summary>
    /// Draws the sprite at its own size, centred in the cell, or an empty box when no art is found.
    /// Stack counts above 1 are printed along the bottom.
    /// </summary>
    void DrawItemIcon(Rect cell, ushort graphic, ushort amount, ushort hue = 0)
    {
        var spr = IconSprite(graphic, hue, amount);
        if (spr != null)
        {
            var tex = spr.texture;
            GUI.DrawTexture(ArtRect(cell, tex.width, tex.height), tex, ScaleMode.StretchToFill, true);
        }
        else GUI.Box(cell, GUIContent.none);

        if (amount > 1)
            GUI.Label(new Rect(cell.center.x - 23f, cell.yMax - 18f + 4f, 46f, 18f),
                amount.ToString(), _amountStyle);
    }

    /// <summary>
    /// Name for the drag tooltip. It tries an open container item first, then a world item, then
    /// the static tile name, and finally the graphic as four lowercase hex digits, so 255 becomes
    /// "item 00ff". An amount above 1 is added in brackets.
    /// </summary>
    static string LabelForDragged(uint serial, ushort graphic, ushort amount)
    {
        string name = null;
        if (Instance != null && Instance.TryFindItem(serial, out var item)
            && !string.IsNullOrEmpty(item.name))
            name = item.name;
        else if (WorldItemsClient.Instance != null
                 && WorldItemsClient.Instance.TryGet(serial, out var ground)
                 && !string.IsNullOrEmpty(ground.name))
            name = ground.name;
        if (string.IsNullOrEmpty(name) && MapRenderer.Instance != null)
            name = MapRenderer.Instance.StaticName(graphic, amount);
        if (string.IsNullOrEmpty(name)) name = $"item {graphic:x4}";
        return amount > 1 ? $"{name} ({amount})" : name;
    }

    /// <summary>
    /// Returns null until the map renderer exists; callers treat that as no art.
    /// </summary>
    static Sprite IconSprite(ushort graphic, ushort hue, int amount = 1)
    {
        if (MapRenderer.Instance == null) return null;
        return ItemArt.SpriteFor(
            MapRenderer.Instance.GetStaticSprite(ItemArt.For(graphic, amount), hue),
            graphic, amount);
    }

    /// <summary>
    /// Centres a rectangle of the given size on the cell; a 20-wide sprite in a 34-wide cell at x
    /// 100 starts at x 107.
    /// </summary>
    static Rect ArtRect(Rect cell, float w, float h) =>
        new Rect(cell.center.x - w * 0.5f, cell.center.y - h * 0.5f, w, h);

    /// <summary>
    /// The outline thickness follows the user setting, rounded and at least 1, and the outline is
    /// tinted gold.
    /// </summary>
    static void DrawIconOutline(Rect cell, ushort graphic, ushort hue, int amount)
    {
        var spr = IconSprite(graphic, hue, amount);
        if (spr == null) return;
        var outline = MobileView.OutlineSprite(spr, Mathf.Max(1, Mathf.RoundToInt(UISettings.OutlineThickness.Value)), false);
        if (outline == null) return;
        var prev = GUI.color;
        GUI.color = new Color(1f, 0.84f, 0.25f);
        GUI.DrawTexture(ArtRect(cell, outline.texture.width, outline.texture.height),
            outline.texture, ScaleMode.StretchToFill, true);
        GUI.color = prev;
    }

    /// <summary>
    /// The serial is copied into a local before the callbacks are built, so the confirm action
    /// sends the serial from this message.
    /// </summary>
    void OnCashCheckConfirm(CashCheckConfirmMsg msg)
    {
        uint serial = msg.serial;
        HotkeyConflictPrompt.Ask(msg.text ?? "Cash this check?", "containers",
            () => NetworkClient.Send(new CashCheckMsg { serial = serial }),
            () => NetHotkeys.Flash("The check stays as it is."));
    }

    /// <summary>
    /// Turns the GUI point into screen pixels by multiplying by the UI scale and flipping y. The
    /// pixel is then projected into the world to pick the mobile under it.
    /// </summary>
    static bool OverLocalPlayer(Vector2 guiPoint)
    {
        var player = NetworkClient.localPlayer;
        if (player == null || Camera.main == null) return false;
        var mobile = player.GetComponent<MobileView>();
        if (mobile == null) return false;
        float scale = UISettings.Scale;
        var world = Camera.main.ScreenToWorldPoint(
            new Vector3(guiPoint.x * scale, Screen.height - guiPoint.y * scale, 0f));
        return MobileView.PickAt(world) == mobile;
    }

    /// <summary>
    /// Reports whether the dragged item is blessed, with a name for the warning. An item not found
    /// in any open window, such as a ground item, returns false.
    /// </summary>
    bool DraggedItemBlessed(out string label)
    {
        label = "this blessed item";
        foreach (var w in _windows)
            foreach (var item in w.Items)
            {
                if (item.serial != _dragSerial) continue;
                if (!item.blessed) return false;
                if (!string.IsNullOrEmpty(item.name)) label = item.name;
                else if (MapRenderer.Instance != null)
                {
                    string art = MapRenderer.Instance.StaticName(item.graphic, item.amount);
                    if (!string.IsNullOrEmpty(art)) label = art;
                }
                return true;
            }
        return false;
    }

    /// <summary>
    /// Drops onto the world tile under the cursor, using the player's height. A blessed item first
    /// asks for confirmation. The drag ends at once, and the values are captured so the drop is
    /// sent only if the player agrees.
    /// </summary>
    void DropOnWorld(Vector2 guiPoint)
    {
        var player = NetworkClient.localPlayer;
        if (player == null || Camera.main == null) { CancelDrag(); return; }

        var mobile = player.GetComponent<NetworkMobile>();
        float scale = UISettings.Scale;
        var world = Camera.main.ScreenToWorldPoint(new Vector3(guiPoint.x * scale, Screen.height - guiPoint.y * scale, 0f));
        var tile = MapRenderer.TileAt(world, mobile.tile.z);
        if (DraggedItemBlessed(out string blessedName))
        {
            uint serial = _dragSerial;
            ushort hold = (ushort)_dragSplitAmount;
            HotkeyConflictPrompt.Ask($"Dropping {blessedName} will DESTROY it. Proceed?", "containers",
                () => NetworkClient.Send(new DropItemAtMsg
                {
                    serial = serial, x = tile.x, y = tile.y, amount = hold,
                    destroyBlessed = true,
                }),
                () => NetHotkeys.Flash("The item stays in your pack."));
            _dragWornLayer = 0;
            CancelDrag();
            return;
        }
        _dragWornLayer = 0;
        NetworkClient.Send(new DropItemAtMsg
        {
            serial = _dragSerial, x = tile.x, y = tile.y,
            amount = (ushort)_dragSplitAmount,
        });
        CancelDrag();
    }

    /// <summary>
    /// Returns -1 when that container has no open window.
    /// </summary>
    public int DebugCount(uint container) => FindWindow(container)?.Items.Length ?? -1;

    /// <summary>
    /// Lists every open window with title, serial, item count and a corpse mark.
    /// </summary>
    public string DebugState()
    {
        var sb = new StringBuilder();
        foreach (var w in _windows)
            sb.Append($"[{w.Title} #{w.Serial} items:{w.Items.Length}{(w.IsCorpse ? " corpse" : "")}] ");
        return sb.Length == 0 ? "no windows" : sb.ToString();
    }

    /// <summary>
    /// Returns the item under the point when there is one, and otherwise the serial of the window
    /// itself; it returns false only when no window is there.
    /// </summary>
    public bool TryPickForCursor(Vector2 guiPoint, out uint serial)
    {
        serial = 0;
        var window = TopWindowAt(guiPoint);
        if (window == null) return false;
        if (TryHitItem(window, guiPoint, out var item))
        {
            serial = item.serial;
            return true;
        }
        serial = window.Serial;
        return true;
    }

    /// <summary>
    /// The highlight lasts one frame past the call, so a caller has to call this every frame to
    /// keep it lit.
    /// </summary>
    public void MarkContainer(uint serial)
    {
        _markedSerial = serial;
        _markedFrame = Time.frameCount;
    }

    bool IsMarked(uint serial) =>
        serial != 0 && _markedSerial == serial && Time.frameCount - _markedFrame <= 1;

    /// <summary>
    /// Compares the pixel-accurate item hit with the first item in list order whose cell rectangle
    /// contains the point, ignoring transparency.
    /// </summary>
    public string DebugHitAt(float x, float y)
    {
        var p = new Vector2(x, y);
        var window = TopWindowAt(p);
        if (window == null) return "no window under that point";
        if (!TryHitItem(window, p, out var item))
            return $"window #{window.Serial}: no item under the cursor";

        uint old = 0;
        foreach (var i in window.Items)
            if (CellRect(window, i).Contains(p)) { old = i.serial; break; }

        return $"window #{window.Serial} | tooltip+click both -> #{item.serial} '{ItemLabel(item)}' "
            + $"| old forward-scan click would take #{old}";
    }

    /// <summary>
    /// Lists the window serials from back to front and marks those whose rectangle holds the point.
    /// It also compares the first rectangle match with the shape-aware top window.
    /// </summary>
    public string DebugTopAt(float x, float y)
    {
        var p = new Vector2(x, y);
        var sb = new System.Text.StringBuilder();
        foreach (var w in _windows)
            sb.Append($"{w.Serial}{(w.Rect.Contains(p) ? "*" : "")} ");
        var top = TopWindowAt(p);
        return $"listOrder(rear->front): {sb}"
            + $"| firstInListContaining: {FirstContaining(p)} | topWindowAt: {(top != null ? top.Serial : 0)}";
    }

    uint FirstContaining(Vector2 p)
    {
        foreach (var w in _windows)
            if (w.Rect.Contains(p)) return w.Serial;
        return 0;
    }

    /// <summary>
    /// Sends a move for the first item of an open container to the given position, with no amount
    /// set.
    /// </summary>
    public string DebugMoveFirst(uint from, uint to, int cx, int cy)
    {
        var window = FindWindow(from);
        if (window == null || window.Items.Length == 0) return "source empty or not open";
        var item = window.Items[0];
        NetworkClient.Send(new MoveItemMsg
        {
            serial = item.serial, containerSerial = to,
            cx = (ushort)cx, cy = (ushort)cy,
        });
        return $"moving {item.serial} -> #{to} at ({cx},{cy})";
    }
}
}

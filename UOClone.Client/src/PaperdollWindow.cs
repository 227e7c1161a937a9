/*
 * Shows the local character's paperdoll once the server sends a character sheet. Update registers
 * the sheet handler, drops all state when the client stops, and moves or ends window drags. Each
 * GUI pass, DrawLayer draws the frame, the doll, the slot cells, eight buttons, the title and a
 * tooltip. The doll is drawn layer by layer from equipment gumps, and clicks are matched against
 * those same textures, topmost opaque pixel first. Fields such as _tooltip, _hoverLayer and the
 * slot rects are reset and refilled within one pass and read later in it, so the order of the draw
 * calls matters.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.Shared;
using UOClone.UOData;
using AnimAction = UOClone.UOData.AnimFile.AnimAction;

namespace UOClone.Client
{
    /// <summary>
    /// The classic paperdoll. The frame (gump 2000) is drawn at the art's own
    /// size; the mobile is drawn layer by layer from each worn item's equipment
    /// gump, so the graphics are the UO art.
    /// </summary>
    public sealed partial class PaperdollWindow : MonoBehaviour
    {
        /// <summary>Facing of the standing frame drawn when there is no body gump.</summary>
        private const int DollFacing = 4;

        /// <summary>
        /// Body gump drawn under the equipment; it is looked up in the mobile's hue.
        /// </summary>
        internal const int BodyGump = 12;
        /// <summary>
        /// Added to an item's AnimId to get its equipment gump: an AnimId of 5 gives gump 50005.
        /// </summary>
        internal const int EquipGumpBase = 50000;

        /// <summary>
        /// Starting bounds only: the size is replaced by the frame gump's pixel size once that
        /// loads, and the first draw moves the window to the bottom-right corner.
        /// </summary>
        private Rect _rect = new Rect(-1f, 60f, 262f, 324f);
        private CharacterSheetMsg _sheet;
        /// <summary>
        /// Whether _sheet holds a received message; until it does, nothing is drawn and the window
        /// claims no pointer.
        /// </summary>
        private bool _hasSheet;
        /// <summary>
        /// Whether the sheet handler is registered for the current client session, so registration
        /// happens once per session and the reset happens once when the client stops.
        /// </summary>
        private bool _handlersBound;
        private bool _placed;

        private GUIStyle _title;
        private readonly WindowDrag _drag = new WindowDrag();
        /// <summary>
        /// Cell rects from the latest DrawSlots pass, kept between passes so hit tests outside
        /// OnGUI see the last drawn layout.
        /// </summary>
        private readonly Dictionary<Layer, Rect> _slotRects = new Dictionary<Layer, Rect>();
        /// <summary>
        /// Cleared at the start of each pass; the doll, slots and buttons write it in that order,
        /// so the last writer under the cursor wins.
        /// </summary>
        private string _tooltip;
        private bool _tooltipFlipLeft;
        /// <summary>
        /// Pending first click, shared by doll and slot clicks, for double-click detection; 0 means
        /// none.
        /// </summary>
        private Layer _lastClickLayer;
        private float _lastClickTime;
        private const float FallbackWidth = 262f;
        private const float FallbackHeight = 324f;
        private const float DoubleClickSeconds = 0.4f;
        private const int SlotSize = 19;
        /// <summary>
        /// Row of the button pressed and not yet released; -1 means none.
        /// </summary>
        private int _heldButton = -1;
        private int _guiDragFrame = -1;
        /// <summary>
        /// Where and at what scale the gump doll was last drawn; a scale of 0 means no gump doll,
        /// which turns off item picking and the hover outline.
        /// </summary>
        private Vector2 _dollOrigin;
        private float _dollScale;
        /// <summary>
        /// Worn layer under the cursor this pass, set by doll or slot hover; 0 means none.
        /// </summary>
        private Layer _hoverLayer;
        /// <summary>
        /// Textures drawn this pass, back to front in DollOrder; picking walks it in reverse.
        /// </summary>
        private readonly List<(Texture2D tex, EquippedItemData item, Layer layer)> _dollLayers
            = new List<(Texture2D, EquippedItemData, Layer)>();

        /// <summary>
        /// Static cache of sprites that wrap layer textures, pivot at zero and one pixel per unit,
        /// so outlining the same texture again reuses its sprite.
        /// </summary>
        private static readonly Dictionary<Texture2D, Sprite> DollSprites = new Dictionary<Texture2D, Sprite>();

        /// <summary>Painter's order, back to front: the cloak behind everything, then
        /// clothing, hair, headgear, jewellery and weapons, the backpack last.</summary>
        internal static readonly Layer[] DollOrder = {
            Layer.Cloak, Layer.Shoes, Layer.Pants, Layer.Shirt, Layer.InnerTorso,
            Layer.MiddleTorso, Layer.Arms, Layer.Gloves, Layer.OuterTorso, Layer.Waist,
            Layer.Neck, Layer.Hair, Layer.FacialHair, Layer.Helm, Layer.Earrings,
            Layer.Bracelet, Layer.Ring, Layer.OneHanded, Layer.TwoHanded,
            Layer.Backpack,
        };

        /// <summary>
        /// Set in Awake; cleared in OnDestroy only if it still points at this component.
        /// </summary>
        public static PaperdollWindow Instance { get; private set; }
        /// <summary>The last sheet received for the local character; cleared when the
        /// client disconnects.</summary>
        public static CharacterSheetMsg? LocalSheet { get; private set; }
        public bool Visible { get; private set; }

        /// <summary>Access level of the local character, from its sheet; Player until
        /// one has arrived.</summary>
        public static AccessLevel LocalAccess => LocalSheet.HasValue ? (AccessLevel)LocalSheet.Value.accessLevel : AccessLevel.Player;
        /// <summary>Counselor or above.</summary>
        public static bool LocalIsStaff => LocalAccess >= AccessLevel.Counselor;

        private void Awake()
        {
            Instance = this;
            // Turns off Unity's GUILayout pass; everything is drawn at fixed rects.
            useGUILayout = false;
            // GuiWindows calls PointerOverWindow for hit tests and DrawLayer to draw.
            GuiWindows.RegisterLayer("paperdoll", PointerOverWindow, DrawLayer);
        }

        private void OnDestroy()
        {
            GuiWindows.UnregisterLayer("paperdoll");
            if (Instance == this) Instance = null;
        }

        public void Toggle()
        {
            Visible = !Visible;
            // Opening raises the window above the other registered layers.
            if (Visible) GuiWindows.BringToFront("paperdoll");
        }

        /// <summary>
        /// False until a sheet has arrived, even if the window is toggled on.
        /// </summary>
        public bool PointerOverWindow(Vector2 guiPoint) => Visible && _hasSheet && Covers(guiPoint);

        /// <summary>The frame gump has transparent pixels; only its opaque pixels, plus
        /// slot cells and buttons, count as the window, so clicks through the gaps
        /// reach the world.</summary>
        private bool Covers(Vector2 point)
        {
            if (!_rect.Contains(point)) return false;
            var frame = Gump(2000);
            // With no frame art, the whole rect counts as the window.
            if (frame == null) return true;
            // Slot cells and buttons count even where the frame behind them is transparent.
            if (OverAnyControl(point)) return true;
            int px = Mathf.FloorToInt(point.x - _rect.x);
            // GUI y grows downward but texture rows grow upward, so the row is flipped: 10 px
            // below the top of a 324 px frame reads row 313.
            int py = frame.height - 1 - Mathf.FloorToInt(point.y - _rect.y);
            // Guards against a rect that differs from the frame's size.
            if (px < 0 || py < 0 || px >= frame.width || py >= frame.height) return false;
            return frame.GetPixel(px, py).a > 0.05f;
        }

        /// <summary>The slot under the cursor, if the paperdoll is up and the point is
        /// a slot cell rather than the frame.</summary>
        public bool TryGetSlotAt(Vector2 guiPoint, out Layer layer)
        {
            layer = 0;
            if (!Visible) return false;
            // Returns the first cell containing the point, from the last drawn layout; layer stays
            // 0 on a miss.
            foreach (var kv in _slotRects)
            {
                if (!kv.Value.Contains(guiPoint)) continue;
                layer = kv.Key;
                return true;
            }
            return false;
        }

        private void Update()
        {
            if (NetworkClient.active)
            {
                if (!_handlersBound)
                {
                    // ReplaceHandler swaps out any earlier handler for this message rather than
                    // adding a second one.
                    NetworkClient.ReplaceHandler<CharacterSheetMsg>(OnSheet);
                    _handlersBound = true;
                }
            }
            else if (_handlersBound)
            {
                // On disconnect the window hides and forgets the sheet, so the next session waits
                // for a new sheet and opens again on its first one.
                _handlersBound = false;
                _hasSheet = false;
                Visible = false;
                LocalSheet = null;
            }

            var mouse = Mouse.current;
            // While a drag is active the window follows the mouse, converted into scaled GUI
            // space, until the left button is released.
            if (_drag.Active && mouse != null)
            {
                if (!mouse.leftButton.isPressed) _drag.End();
                else _drag.Apply(0, ref _rect, UISettings.ToGui(mouse.position.ReadValue()));
            }
            // Releasing the mouse anywhere drops the held button, so a release outside the button
            // doesn't leave it pressed; it is kept on the frame of the release, whose MouseUp
            // fires the click.
            if (mouse != null && !mouse.leftButton.isPressed && !mouse.leftButton.wasReleasedThisFrame) _heldButton = -1;
        }

        private void OnSheet(CharacterSheetMsg msg)
        {
            // Only the first sheet of a session opens the window; later sheets just update the
            // data, so a closed paperdoll stays closed.
            bool first = !_hasSheet;
            _sheet = msg;
            _hasSheet = true;
            // Kept static so other code can read the local sheet, and its access level, without an
            // instance.
            LocalSheet = msg;
            if (first)
            {
                Visible = true;
                GuiWindows.BringToFront("paperdoll");
            }
        }

        public void ResetPosition()
        {
            // Bottom-right with a 12 px margin, never closer than 4 px to the top-left: on a
            // 1280×720 scaled screen a 262×324 window lands at (1006, 384).
            _rect = new Rect(
                Mathf.Max(4f, UISettings.ScaledScreen.x - _rect.width - 12f),
                Mathf.Max(4f, UISettings.ScaledScreen.y - _rect.height - 12f),
                _rect.width, _rect.height);
        }

        /// <summary>
        /// Null when there is no MapRenderer or no art; every caller handles null.
        /// </summary>
        private static Texture2D Gump(int id, int hue = 0, bool partial = false)
            => MapRenderer.Instance != null ? MapRenderer.Instance.GetGump(id, hue, partial) : null;

        public void DrawLayer()
        {
            // Returns early when GuiWindows reports this drag event as a repeat.
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame)) return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("paperdoll", Event.current);
            // Nothing is drawn, and no input is taken, until a sheet exists.
            if (!Visible || !_hasSheet) return;
            // Built lazily, because GUI.skin can only be read inside an OnGUI pass.
            if (_title == null)
                _title = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = UISettings.TextColor(new Color(0.95f, 0.92f, 0.78f)) },
                });

            _tooltip = null;
            _tooltipFlipLeft = false;

            var frame = Gump(2000);
            if (frame != null)
            {
                // The window takes the frame art's own pixel size.
                _rect.width = frame.width;
                _rect.height = frame.height;
            }
            if (!_placed)
            {
                _placed = true;
                ResetPosition();
            }
            if (GuiWindows.DraggedHome(_rect)) ResetPosition();
            GuiWindows.ClampToScreen(ref _rect);
            // Any non-left press over the opaque window (right or middle) closes it; the event is
            // used and the right click is reported as consumed.
            if (Event.current.type == EventType.MouseDown
                && Event.current.button != 0
                && Covers(Event.current.mousePosition))
            {
                Event.current.Use();
                GuiWindows.MarkRightClickConsumed();
                Visible = false;
                return;
            }

            if (frame != null)
                GUI.DrawTexture(_rect, frame, ScaleMode.StretchToFill, alphaBlend: true);
            else
                GuiWindows.Panel(_rect, new Color(0.15f, 0.14f, 0.11f), new Color(0.48f, 0.42f, 0.28f));

            var e = Event.current;
            // Reset before the doll and slots set it; the highlight is drawn after the slots, so
            // hovering a slot also outlines that item on the doll.
            _hoverLayer = 0;
            // Doll input runs inside DrawDoll and uses its event, so slots and buttons, drawn
            // later, won't see a press already taken by the doll.
            DrawDoll();
            DrawSlots(e);
            DrawDollHighlight();
            DrawButtons(e);

            GUI.Label(new Rect(_rect.x + UOGumps.TitleOrigin.x, _rect.y + UOGumps.TitleOrigin.y,
                185f, 18f),
                string.IsNullOrEmpty(_sheet.name) ? "Paperdoll" : _sheet.name, _title);

            // No tooltip while an item is being dragged
            if (ContainerWindows.Instance == null || !ContainerWindows.Instance.Dragging)
                GuiTooltip.Draw(_tooltip, e.mousePosition, _tooltipFlipLeft);

            // Event.Use changes the event type, so a press that a doll item, slot or button has
            // already taken can't also start a window drag here.
            Vector2 gp = e.mousePosition;
            if (e.type == EventType.MouseDown
                && e.button == 0
                && Covers(gp)
                && !OverAnyControl(gp))
            {
                _drag.Begin(0, e.mousePosition, _rect.position);
                e.Use();
            }
        }

        private bool OverAnyControl(Vector2 p)
        {
            // Buttons are tested at 24×24 whatever the actual art size.
            foreach (var kv in _slotRects)
                if (kv.Value.Contains(p)) return true;
            for (int i = 0; i < 8; i++)
                if (ButtonRect(i, 24f, 24f).Contains(p)) return true;
            return false;
        }

        private Rect ButtonRect(int row, float w, float h)
            => new Rect(_rect.x + 185f, _rect.y + 44f + row * 27, w, h);

        /// <summary>The mobile, layer by layer — body gump 12 in the mobile's hue, then
        /// each worn item's equipment gump; with no body gump, the mobile's own
        /// standing frame is drawn instead.</summary>
        private void DrawDoll()
        {
            // The area is only used by the fallback drawing.
            var area = DollArea();
            _dollLayers.Clear();
            // Stays 0 unless the gump doll is drawn, so after a fallback drawing no item can be
            // picked.
            _dollScale = 0f;
            var local = NetworkClient.localPlayer;
            if (local == null) return;
            var mob = local.GetComponent<NetworkMobile>();

            // Without a NetworkMobile there is no body gump, which leads to the fallback drawing.
            var body = mob != null ? Gump(BodyGump, mob.hue) : null;
            if (body == null)
            {
                // No body gump: draw the mobile's own standing frame
                DrawDollFallback(area, local, mob);
                return;
            }

            if (_sheet.equipment != null && MapRenderer.Instance != null)
            {
                // If two entries share a layer, the later one wins.
                var byLayer = new Dictionary<Layer, EquippedItemData>();
                var wornGraphics = new Dictionary<Layer, ushort>();
                foreach (var e in _sheet.equipment)
                {
                    byLayer[(Layer)e.layer] = e;
                    wornGraphics[(Layer)e.layer] = e.graphic;
                }

                // Drawn in DollOrder, back to front; worn layers that DollOrder doesn't list never
                // appear on the doll.
                foreach (var layer in DollOrder)
                {
                    if (!byLayer.TryGetValue(layer, out var item)) continue;
                    // Being dragged: the cursor shows it instead
                    if (ContainerWindows.Instance != null
                        && ContainerWindows.Instance.DraggedSerial == item.serial) continue;
                    // Skips items whose art another worn item covers.
                    if (CulledOnDoll(wornGraphics, layer)) continue;
                    var st = MapRenderer.Instance.StaticData(item.graphic);
                    // AnimId 0 means the item has no equipment gump.
                    if (st.AnimId == 0) continue;
                    // Looks up the item's equipment gump in its hue, with the partial-hue flag
                    // taken from its graphic.
                    var tex = Gump(EquipGumpBase + st.AnimId, item.hue, MapRenderer.Instance.IsPartialHue(item.graphic));
                    if (tex != null) _dollLayers.Add((tex, item, layer));
                }
            }

            // Layers are drawn inside a group on the window's rect, so the doll origin is relative
            // to the window.
            _dollOrigin = UOGumps.DollOrigin;
            _dollScale = 1f;
            GUI.BeginGroup(_rect);
            DrawLayer(body, _dollOrigin, 1f);
            foreach (var it in _dollLayers)
                DrawLayer(it.tex, _dollOrigin, 1f);
            GUI.EndGroup();
            // Input is handled after _dollLayers is rebuilt, so picking matches exactly what was
            // drawn this pass.
            HandleDollInput(Event.current);
        }

        /// <summary>Whether a worn item's art is hidden by another worn item, by the
        /// shared equipment covering rule.</summary>
        internal static bool CulledOnDoll(Dictionary<Layer, ushort> wornGraphics, Layer layer)
            => MapRenderer.Instance != null
               && EquipmentLayers.IsCovered(wornGraphics, layer,
                   g => MapRenderer.Instance.StaticData(g).AnimId);

        /// <summary>Gold outline around the worn item under the cursor, in its own
        /// silhouette.</summary>
        private void DrawDollHighlight()
        {
            // Nothing is hovered, or no gump doll was drawn.
            if (_hoverLayer == 0 || _dollScale <= 0f) return;
            Texture2D tex = null;
            // A hovered slot whose item isn't on the doll (culled, dragged or without art) gets no
            // outline.
            foreach (var it in _dollLayers)
                if (it.layer == _hoverLayer) { tex = it.tex; break; }
            if (tex == null) return;

            if (!DollSprites.TryGetValue(tex, out var layerSprite))
                DollSprites[tex] = layerSprite = Sprite.Create(tex,
                    new Rect(0, 0, tex.width, tex.height), Vector2.zero, 1f);
            // The thickness comes from the outline setting, rounded, and is at least 1 px.
            int t = Mathf.Max(1, Mathf.RoundToInt(UISettings.OutlineThickness.Value));
            var outline = MobileView.OutlineSprite(layerSprite, t, true);
            if (outline == null) return;

            // The gold tint goes through GUI.color and is restored afterwards, so later drawing
            // isn't tinted.
            var prevCol = GUI.color;
            GUI.color = new Color(1f, 0.84f, 0.25f);
            GUI.BeginGroup(_rect);
            GUI.DrawTexture(new Rect(
                    _dollOrigin.x - t * _dollScale, _dollOrigin.y - t * _dollScale,
                    outline.texture.width * _dollScale, outline.texture.height * _dollScale),
                outline.texture, ScaleMode.StretchToFill, alphaBlend: true);
            GUI.EndGroup();
            GUI.color = prevCol;
        }

        /// <summary>The doll's part of the window in GUI space: from the doll origin to the
        /// button column.</summary>
        private Rect DollArea()
            => new Rect(_rect.x + UOGumps.DollOrigin.x, _rect.y + UOGumps.DollOrigin.y,
                UOGumps.DollSize.x, UOGumps.DollSize.y);

        /// <summary>Whether the point lies in the doll area while the paperdoll is shown.</summary>
        public bool OverDollArea(Vector2 guiPoint) => Visible && DollArea().Contains(guiPoint);

        /// <summary>Serial of the worn backpack under the point, or 0 if the point is
        /// not over the backpack on the doll.</summary>
        public uint BackpackDropTarget(Vector2 guiPoint)
        {
            // Any other layer, or a miss, gives 0.
            if (!TryGetDollItemAt(guiPoint, out var item, out var layer) || layer != Layer.Backpack) return 0;
            return item.serial;
        }

        /// <summary>The worn item whose opaque pixels lie under the point, in paperdoll
        /// GUI space. False over the frame and the bare body.</summary>
        public bool TryGetDollItemAt(Vector2 guiPoint, out EquippedItemData item, out Layer layer)
        {
            item = default; layer = 0;
            // Picking needs the gump doll and a point inside the window.
            if (!Visible || _dollScale <= 0f || !_rect.Contains(guiPoint)) return false;
            // Converts the GUI point into texture pixels: with the window at (100,60), the doll
            // origin at (8,20) and scale 1, the point (150,130) reads pixel (42,50).
            var local = guiPoint - _rect.position - _dollOrigin;
            int x = Mathf.FloorToInt(local.x / _dollScale);
            int y = Mathf.FloorToInt(local.y / _dollScale);
            // Topmost layer first, skipping transparent pixels
            for (int i = _dollLayers.Count - 1; i >= 0; i--)
            {
                var tex = _dollLayers[i].tex;
                if (x < 0 || y < 0 || x >= tex.width || y >= tex.height) continue;
                // Texture rows are flipped, as in Covers.
                if (tex.GetPixel(x, tex.height - 1 - y).a <= 0.05f) continue;
                item = _dollLayers[i].item;
                layer = _dollLayers[i].layer;
                return true;
            }
            return false;
        }

        /// <summary>Pick the worn item under the cursor — in its own silhouette — and act.
        /// A double click opens the backpack or uses any other item; a single press
        /// starts the item's drag.</summary>
        private void HandleDollInput(Event e)
        {
            // No hover or picking while an item is on the cursor.
            if (ContainerWindows.Instance != null && ContainerWindows.Instance.Dragging) return;
            Vector2 p = e.mousePosition;
            // Slot cells and buttons take precedence over doll pixels beneath them.
            if (OverAnyControl(p) || !TryGetDollItemAt(p, out var item, out var layer)) return;
            // The tooltip and highlight are set before the press check, so hovering alone shows
            // them.
            _tooltip = ItemLabel(item);
            _hoverLayer = layer;
            if (e.type != EventType.MouseDown || e.button != 0) return;
            // A second press on the same layer within 0.4 s of unscaled time counts as a double
            // click.
            if (_lastClickLayer == layer && Time.unscaledTime - _lastClickTime < DoubleClickSeconds)
            {
                if (layer == Layer.Backpack)
                    NetworkClient.Send(new OpenContainerMsg { serial = item.serial });
                else
                    NetworkClient.Send(new UseItemMsg { serial = item.serial });
                // Cleared so that a third press starts a new sequence.
                _lastClickLayer = 0;
            }
            else
            {
                _lastClickLayer = layer;
                _lastClickTime = Time.unscaledTime;
                // The backpack can't be dragged from the doll; a single press on it only records
                // the click.
                if (layer != Layer.Backpack)
                    ContainerWindows.Instance?.BeginEquippedPress(item.serial, item.graphic, layer, p, item.hue);
            }
            // Every left press on a worn item is consumed.
            e.Use();
        }

        /// <summary>Draws one doll layer at the doll origin, at the given scale.</summary>
        internal static void DrawLayer(Texture2D tex, Vector2 origin, float scale = 1f)
            => GUI.DrawTexture(
                new Rect(origin.x, origin.y, tex.width * scale, tex.height * scale),
                tex, ScaleMode.StretchToFill, alphaBlend: true);

        /// <summary>No body gump: the mobile's standing frame, or else its avatar
        /// sprite, centred in the doll area.</summary>
        private void DrawDollFallback(Rect area, NetworkIdentity local, NetworkMobile mob)
        {
            Sprite sprite = null;
            if (MapRenderer.Instance != null && mob != null)
            {
                // Body 400 is used when the mobile has no animation body.
                int id = mob.animBody == 0 ? 400 : (int)mob.animBody;
                int group = AnimFile.GroupFor(id, AnimAction.Stand);
                // First frame of the standing animation, facing DollFacing, in the mobile's hue.
                var frames = MapRenderer.Instance.GetAnimation(id, group, DollFacing, mob.hue);
                if (frames != null && frames.Length > 0) sprite = frames[0];
            }
            sprite ??= local.GetComponent<MobileView>()?.AvatarSprite;
            if (sprite == null) return;

            var tex = sprite.texture;
            // Fits the area, enlarged at most 2.5×: a 40×60 sprite in a 100×200 area scales to
            // 100×150 and is centred.
            float scale = Mathf.Min(area.width / tex.width, area.height / tex.height, 2.5f);
            float w = tex.width * scale, h = tex.height * scale;
            GUI.DrawTexture(new Rect(area.x + (area.width - w) / 2f, area.y + (area.height - h) / 2f, w, h),
                tex, ScaleMode.StretchToFill, alphaBlend: true);
        }

        private void DrawSlots(Event e)
        {
            // Rebuilt every pass, empty cells included, so empty slots still count as controls and
            // as targets for TryGetSlotAt.
            _slotRects.Clear();
            var byLayer = new Dictionary<Layer, EquippedItemData>();
            if (_sheet.equipment != null)
                foreach (var item in _sheet.equipment) byLayer[(Layer)item.layer] = item;

            foreach (var (layer, label, inner, rowY) in UOGumps.Slots)
            {
                Vector2 off = UOGumps.SlotPosition(inner, rowY);
                var rect = new Rect(_rect.x + off.x, _rect.y + off.y, SlotSize, 20f);
                _slotRects[layer] = rect;
                bool hover = rect.Contains(e.mousePosition);

                GuiWindows.Panel(rect, new Color(0.05f, 0.05f, 0.06f, 0.85f), new Color(0.42f, 0.37f, 0.26f, 0.9f));
                if (byLayer.TryGetValue(layer, out var worn))
                {
                    DrawIcon(rect, worn.graphic, worn.hue);
                    if (hover)
                    {
                        GuiWindows.Outline(rect, new Color(1f, 0.92f, 0.55f, 0.9f));
                        _tooltip = label + "\n" + ItemLabel(worn);
                        // Outer-column cells flip the tooltip to the left.
                        _tooltipFlipLeft = !inner;
                        // Also lets DrawDollHighlight outline this item on the doll.
                        _hoverLayer = layer;
                    }

                    if (e.type == EventType.MouseDown
                        && e.button == 0
                        && hover
                        && layer != Layer.Backpack)
                    {
                        // Uses the same click fields as the doll, so a press on a doll item
                        // followed by a press on its slot within 0.4 s is also a double click.
                        if (_lastClickLayer == layer
                            && Time.unscaledTime - _lastClickTime < DoubleClickSeconds)
                        {
                            NetworkClient.Send(new UseItemMsg { serial = worn.serial });
                            _lastClickLayer = 0;
                        }
                        else
                        {
                            _lastClickLayer = layer;
                            _lastClickTime = Time.unscaledTime;
                            ContainerWindows.Instance?.BeginEquippedPress(
                                worn.serial, worn.graphic, layer, e.mousePosition, worn.hue);
                        }
                        e.Use();
                    }
                }
                else if (hover)
                {
                    GuiWindows.Outline(rect, new Color(0.75f, 0.7f, 0.45f, 0.6f));
                    _tooltip = label;
                    _tooltipFlipLeft = !inner;
                }
            }
        }

        private void DrawButtons(Event e)
        {
            var local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<NetworkMobile>() : null;
            // Peace when there is no local mobile.
            bool war = local != null && local.warMode;

            DrawButton(e, 0, UOGumps.Help, "Help", () =>
            {
                if (HelpWindow.Instance != null) HelpWindow.Instance.Visible = true;
                GuiWindows.BringToFront("help");
            });
            DrawButton(e, 1, UOGumps.Options, "Options", () =>
            {
                GameMenuWindow.Instance?.OpenOptions();
            });
            DrawButton(e, 2, UOGumps.LogOut, "Log out", () =>
            {
                GameMenuWindow.Instance?.LeaveGame();
            });
            DrawButton(e, 3, UOGumps.Journal, "Journal — not implemented", () => NetHotkeys.Flash("No journal yet."));
            DrawButton(e, 4, UOGumps.Skills, "Skills", () => SkillsWindow.Instance?.Toggle());
            DrawButton(e, 5, UOGumps.Guild, "Guild — not implemented", () => NetHotkeys.Flash("No guilds yet."));
            // Art and tip follow the current mode; a click asks the server for the opposite mode,
            // as read at draw time.
            DrawButton(e, 6, war ? UOGumps.War : UOGumps.Peace, war ? "War mode" : "Peace mode", () => local?.CmdSetWarMode(!war));
            DrawButton(e, 7, UOGumps.Status, "Status", () => StatusWindows.Instance?.OpenSelf());
        }

        private void DrawButton(Event e, int row, UOGumps.ButtonArt art, string tip, System.Action onClick)
        {
            var up = Gump(art.Up);
            // The hit rect takes its size from the Up art, or 24×24 without it.
            float w = up != null ? up.width : 24f, h = up != null ? up.height : 24f;
            Rect r = ButtonRect(row, w, h);
            bool hover = r.Contains(e.mousePosition);
            bool held = _heldButton == row;
            // Held art wins over hover art; missing Down or Over art falls back to Up.
            var tex = held ? Gump(art.Down) : hover ? Gump(art.Over) : Gump(art.Up);
            tex ??= up;
            if (tex != null)
                GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, alphaBlend: true);
            else if (hover)
                GuiWindows.Outline(r, new Color(1f, 0.9f, 0.5f, 0.8f));
            if (hover) _tooltip = tip;

            // A press only marks the button as held; the click fires on a release over the same
            // button, and Update clears a release made elsewhere.
            if (e.type == EventType.MouseDown && e.button == 0 && hover)
            {
                _heldButton = row;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0 && hover && held)
            {
                _heldButton = -1;
                onClick?.Invoke();
                e.Use();
            }
        }

        private static string ItemLabel(EquippedItemData item)
            => ItemLabels.Compose(item.name, item.graphic, 1, item.exceptional, item.crafter,
                false, false);

        /// <summary>The item's UO art, centred and scaled to fit the cell.</summary>
        private static void DrawIcon(Rect cell, ushort graphic, ushort hue = 0)
        {
            var sprite = MapRenderer.Instance?.GetStaticSprite(graphic, hue);
            if (sprite == null) return;
            var tex = sprite.texture;
            // Fits the cell, enlarged at most 1.5×: 44×44 art in a 19×20 cell scales by about 0.43
            // to about 19×19, then is centred.
            float f = Mathf.Min(Mathf.Min(cell.width / tex.width, cell.height / tex.height), 1.5f);
            float w = tex.width * f, h = tex.height * f;
            GUI.DrawTexture(new Rect(cell.x + (cell.width - w) / 2f, cell.y + (cell.height - h) / 2f, w, h),
                tex, ScaleMode.StretchToFill, alphaBlend: true);
        }

        /// <summary>Compact state line for the debug HUD.</summary>
        public string DebugState()
            => _hasSheet
                ? $"{_sheet.name} str{_sheet.str} dex{_sheet.dex} int{_sheet.intel} " +
                  $"hits {_sheet.hits}/{_sheet.hitsMax} weight {_sheet.weight}/{_sheet.weightMax} " +
                  $"worn:{_sheet.equipment?.Length ?? 0} skills:{_sheet.skills?.Length ?? 0}"
                : "no sheet";

        public bool TryGetSheet(out CharacterSheetMsg sheet)
        {
            // Returns the last sheet even after a disconnect has cleared _hasSheet, so callers
            // must check the return value.
            sheet = _sheet;
            return _hasSheet;
        }
    }
}

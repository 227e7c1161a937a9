/*
 * Shows another mobile's paperdoll in a draggable gump. Open records the target's network id. Each
 * pass of the registered "paperdollOther" layer then looks the mobile up again, sizes the rect to
 * the frame texture, and draws the body and worn layers. The same pass handles right-click close,
 * backpack double-click and the start of a drag. The worn list arrives as a string on the mobile
 * and is parsed on every draw into layer textures, which the hover tooltip and backpack hit-tests
 * reuse. _netId doubles as the open flag: zero means closed, and Update, Escape and right-click
 * each close the window by zeroing it. A drag starts in the GUI pass and is then driven from
 * Update with the raw mouse until the left button is released.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.Shared;

namespace UOClone.Client
{
    /// <summary>
    /// Double-click another player to read their paperdoll: name, worn gear
    /// and their backpack. Hover an equipped item for its tooltip;
    /// double-click the backpack to peek inside.
    /// </summary>
    public sealed class OtherPaperdollWindow : MonoBehaviour
    {
        public static OtherPaperdollWindow Instance { get; private set; }

        /// <summary>
        /// Clearing _placed makes the next draw recompute the default position near the right edge
        /// of the scaled screen.
        /// </summary>
        public void ResetPosition() => _placed = false;

        /// <summary>
        /// Creates the singleton on first use. AddComponent runs Awake immediately, so Instance is
        /// set before the next line dereferences it. A later call just retargets the existing
        /// window.
        /// </summary>
        public static void Open(uint netId)
        {
            if (Instance == null)
            {
                var go = new GameObject("OtherPaperdoll");
                go.AddComponent<OtherPaperdollWindow>();
            }

            Instance._netId = netId;
            GuiWindows.BringToFront("paperdollOther");
        }

        private void Awake()
        {
            Instance = this;
            useGUILayout = false;
            // The hit test uses the frame silhouette and applies only while a target is set, so a
            // closed window doesn't block clicks meant for layers below.
            GuiWindows.RegisterLayer("paperdollOther",
                pos => PointerOverWindow(pos), DrawLayerPass, false, false);
            // Escape closes only an open window. Returning false when it is already shut lets
            // Escape go to some other closer.
            GuiWindows.SetEscCloser("paperdollOther", () =>
            {
                if (_netId == 0) return false;
                _netId = 0;
                return true;
            });
        }

        private void OnDestroy()
        {
            GuiWindows.UnregisterLayer("paperdollOther");
            if (Instance == this) Instance = null;
        }

        private NetworkMobile Subject()
        {
            // Returns null when closed, when offline, or when the id is no longer in this client's
            // spawned set.
            if (_netId == 0 || !NetworkClient.active)
                return null;
            return NetworkClient.spawned.TryGetValue(_netId, out var id) && id != null
                ? id.GetComponent<NetworkMobile>() : null;
        }

        /// <summary>
        /// Width and height equal the fallback constants and are overwritten by the frame texture's
        /// size whenever it loads. The position is replaced on the first draw because _placed
        /// starts false.
        /// </summary>
        private UnityEngine.Rect _rect = new UnityEngine.Rect(-1, 60, 262, 324);
        private readonly WindowDrag _drag = new WindowDrag();
        /// <summary>
        /// Passed by ref to GuiWindows.SkipRepeatedDrag, which decides from it whether a draw pass
        /// returns early.
        /// </summary>
        private int _guiDragFrame = -1;
        private const float FallbackWidth = 262f;

        private const float FallbackHeight = 324f;

        /// <summary>
        /// Zero means closed. Every close path resets this rather than destroying the component.
        /// </summary>
        private uint _netId;
        private bool _placed;
        private GUIStyle _title;
        /// <summary>
        /// Rebuilt on every draw pass: cleared, then set by backpack or layer hover in DrawDoll,
        /// and drawn after the title.
        /// </summary>
        private string _tooltip;
        /// <summary>
        /// Offset of the doll inside the window, shared by drawing and every pixel hit-test so the
        /// two agree.
        /// </summary>
        private Vector2 _dollOrigin;

        private void Update()
        {
            // Auto-closes once the subject is gone, so a stale id doesn't keep the window open and
            // hit-testing.
            if (_netId != 0 && Subject() == null)
                _netId = 0;
            var m = Mouse.current;
            if (!_drag.Active || m == null)
                return;
            // Releasing the button anywhere ends the drag, even outside the window.
            if (!m.leftButton.isPressed) { _drag.End(); return; }
            _drag.Apply(0, ref _rect, UISettings.ToGui(m.position.ReadValue()));
        }

        public bool PointerOverWindow(Vector2 guiPoint) => _netId != 0 && Covers(guiPoint);

        /// <summary>Frame pixels, not the rect — same silhouette rule as the
        /// other gump windows.</summary>
        private bool Covers(Vector2 point)
        {
            if (!_rect.Contains(point))
                return false;
            var tex = Frame();
            // With no frame texture the whole rect counts, matching the plain panel that is drawn
            // in that case.
            if (tex == null)
                return true;
            // Texture rows count from the bottom and GUI y from the top, so y is flipped. With a
            // 324-high frame, a point 10 px below the top edge reads row 324-1-10 = 313. Only
            // alpha above 0.05 counts as frame.
            var x = Mathf.FloorToInt(point.x - _rect.x);
            var y = tex.height - 1 - Mathf.FloorToInt(point.y - _rect.y);
            return x >= 0 && y >= 0 && x < tex.width && y < tex.height && tex.GetPixel(x, y).a > 0.05f;
        }

        /// <summary>
        /// Tries one frame gump, then the other. Yields null if neither loads or no MapRenderer
        /// exists.
        /// </summary>
        private static Texture2D Frame() => Gump(2001, hue: 0) ?? Gump(2000, hue: 0);

        private List<(Texture2D tex, ushort graphic)> _layers = new List<(Texture2D, ushort)>();

        private static Texture2D Gump(int id, int hue = 0, bool partial = false) =>
            MapRenderer.Instance != null
                ? MapRenderer.Instance.GetGump(id, hue, partial: partial)
                : null;

        private void DrawLayerPass()
        {
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame))
                return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("paperdollOther", Event.current, false);
            var net = Subject();
            if (net == null)
                return;
            // Built on the first draw pass, where GUI.skin is available.
            _title ??= UISettings.NoHover(new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = UISettings.TextColor(new Color(0.95f, 0.92f, 0.78f)) }
            });
            _tooltip = null;
            var frame = Frame();
            if (frame != null)
            {
                _rect.width = frame.width;
                _rect.height = frame.height;
            }

            if (!_placed)
            {
                _placed = true;
                // First placement puts the window two window-widths plus 28 px in from the right
                // edge, but never closer than 4 px to the left. For example, a 1280-wide scaled
                // screen with a 262-wide frame gives x = 1280 - 524 - 28 = 728.
                _rect.position = new Vector2(
                    Mathf.Max(4, UISettings.ScaledScreen.x - _rect.width * 2 - 28), 60);
            }
            GuiWindows.ClampToScreen(ref _rect);
            var e = Event.current;

            // Any non-left button on the frame closes the window and marks the click consumed. It
            // runs before drawing, so the window vanishes on this same pass.
            if (e.type == EventType.MouseDown && e.button != 0 && Covers(e.mousePosition))
            {
                e.Use();
                GuiWindows.MarkRightClickConsumed();
                _netId = 0;
                return;
            }

            if (frame != null)
                GUI.DrawTexture(_rect, frame, ScaleMode.StretchToFill);
            else
                GuiWindows.Panel(_rect, new Color(0.15f, 0.14f, 0.11f), new Color(0.48f, 0.42f, 0.28f), 1);

            DrawDoll(net);
            GUI.Label(new Rect(_rect.x + UOGumps.TitleOrigin.x, _rect.y + UOGumps.TitleOrigin.y, 185, 18),
                net.mobileName ?? "", _title);
            // The tooltip is suppressed while a container drag is in progress.
            if (!string.IsNullOrEmpty(_tooltip) && (ContainerWindows.Instance == null || !ContainerWindows.Instance.Dragging))
                GuiTooltip.Draw(_tooltip, e.mousePosition);

            // The pack check comes before the drag check, so clicks on the pack never start a
            // window drag. Two clicks within 0.4 s send a SnoopMsg for this target. Resetting the
            // time to 0 makes a quick third click start a new pair instead of sending again.
            if (e.type == EventType.MouseDown && e.button == 0 && OverPack(e.mousePosition))
            {
                if (Time.unscaledTime - _packClickTime < 0.4f)
                {
                    NetworkClient.Send(new SnoopMsg { targetNetId = _netId });
                    _packClickTime = 0;
                }
                else
                    _packClickTime = Time.unscaledTime;
                e.Use();
                return;
            }

            // A drag starts only on opaque frame pixels; Update moves the rect from then on.
            if (e.type == EventType.MouseDown && e.button == 0 && Covers(e.mousePosition))
            {
                _drag.Begin(0, e.mousePosition, _rect.position);
                e.Use();
            }
        }

        private Texture2D _packTex;
        private float _packClickTime;
        /// <summary>
        /// Whether DrawDoll drew anything this frame. Gates OverPack and the
        /// layer hover tooltip — _packTex/_layers outlive the call, and
        /// without this a stale _dollOrigin hit-tests the window's last
        /// position after it closes.
        /// </summary>
        private bool _drawn;

        /// <summary>
        /// Its static AnimId selects the pack gump. The pack is drawn on every doll from this fixed
        /// graphic, not from the worn list.
        /// </summary>
        private const ushort PackGraphic = 0x0E75;

        private bool OverPack(Vector2 p)
        {
            if (_packTex == null || !_drawn || !_rect.Contains(p))
                return false;
            // Uses the same bottom-up row flip as Covers, measured from the doll origin rather
            // than the window corner.
            var local = p - _rect.position - _dollOrigin;
            var x = Mathf.FloorToInt(local.x);
            var y = Mathf.FloorToInt(local.y);
            return x >= 0 && y >= 0 && x < _packTex.width && y < _packTex.height
                && _packTex.GetPixel(x, _packTex.height - 1 - y).a > 0.05f;
        }

        /// <summary>
        /// Doll composite from the mobile's worn list — body gump in the
        /// subject's hue, equipped layers culled as the local paperdoll does.
        /// </summary>
        private void DrawDoll(NetworkMobile net)
        {
            // Resetting first means an early return leaves no textures for OverPack or the hover
            // loop to test.
            _layers.Clear();
            _drawn = false;
            var body = Gump(PaperdollWindow.BodyGump, net.hue);
            if (body == null || MapRenderer.Instance == null)
                return;
            var worn = new Dictionary<Layer, (ushort, ushort)>();
            // worn holds ';'-separated "graphic,layer,hue" decimal triples. For example,
            // "100,5,33" puts graphic 100 on layer 5 with hue 33. Malformed parts are skipped, and
            // a repeated layer keeps its last entry.
            if (!string.IsNullOrEmpty(net.worn))
                foreach (var part in net.worn.Split(';'))
                {
                    var f = part.Split(',');
                    if (f.Length == 3
                        && ushort.TryParse(f[0], out var g)
                        && byte.TryParse(f[1], out var l)
                        && ushort.TryParse(f[2], out var h))
                        worn[(Layer)l] = (g, h);
                }

            // A graphic-only map in the shape CulledOnDoll takes.
            var layers = new Dictionary<Layer, ushort>();
            foreach (var kv in worn)
                layers[kv.Key] = kv.Value.Item1;

            // DollOrder fixes the paint order: later layers cover earlier ones, which is why the
            // hover loop below walks _layers backwards.
            foreach (var layer in PaperdollWindow.DollOrder)
            {
                if (layer == Layer.Backpack || layer == Layer.Mount)
                    continue; // the pack is drawn on its own below; a horse isn't gear to study
                if (!worn.TryGetValue(layer, out var entry) || PaperdollWindow.CulledOnDoll(layers, layer))
                    continue;
                var anim = MapRenderer.Instance.StaticData(entry.Item1).AnimId;
                // Items whose AnimId is zero have no paperdoll gump and are left off the doll.
                if (anim == 0)
                    continue;
                // hue is the equipped ITEM's — their dye, not the owner's skin
                var tex = Gump(PaperdollWindow.EquipGumpBase + anim, entry.Item2,
                    partial: MapRenderer.Instance.IsPartialHue(entry.Item1));
                if (tex != null)
                    _layers.Add((tex, entry.Item1)); // graphic kept for the hover tooltip
            }

            _dollOrigin = UOGumps.DollOrigin;
            _drawn = true;
            _packTex = null;
            var pa = MapRenderer.Instance.StaticData(PackGraphic).AnimId;
            if (pa != 0)
                _packTex = Gump(PaperdollWindow.EquipGumpBase + pa);

            // The group makes drawing coordinates relative to the window corner, so DrawLayer
            // needs only the doll origin.
            GUI.BeginGroup(_rect);
            PaperdollWindow.DrawLayer(body, _dollOrigin);
            foreach (var tex in _layers)
                PaperdollWindow.DrawLayer(tex.tex, _dollOrigin);
            if (_packTex != null)
                PaperdollWindow.DrawLayer(_packTex, _dollOrigin);
            GUI.EndGroup();
            // After EndGroup, mousePosition is back in window space, matching OverPack's
            // subtraction of _rect.position.
            if (_packTex != null && OverPack(Event.current.mousePosition))
                _tooltip = "their backpack\n(double-click to peek — Snooping)";

            var pos = Event.current.mousePosition;
            if (_drawn && _rect.Contains(pos))
            {
                var local = pos - _rect.position - _dollOrigin;
                var px = Mathf.FloorToInt(local.x);
                var py = Mathf.FloorToInt(local.y);
                // A layer hit is assigned after the pack tooltip, so it overrides the pack tooltip
                // when both are under the pointer.
                for (var i = _layers.Count - 1; i >= 0; i--) // topmost draws last
                {
                    var tex = _layers[i].tex;
                    if (px < 0 || py < 0 || px >= tex.width || py >= tex.height)
                        continue;
                    if (tex.GetPixel(px, tex.height - 1 - py).a <= 0.05f)
                        continue;
                    _tooltip = ItemLabels.Compose("", _layers[i].graphic, 1, false, "", false, false);
                    break;
                }
            }
        }
    }
}

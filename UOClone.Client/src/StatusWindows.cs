using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.Shared;

namespace UOClone.Client
{
    /// <summary>
    /// Small health-bar windows, one per mobile. A bar is pulled out of the world by pressing
    /// a mobile and dragging, or fills the followers and hostile-mobs lists on its own. Bars
    /// dock into columns, follow their mobile's name, track and colours, and drag by their
    /// own body only.
    /// </summary>
    public sealed class StatusWindows : MonoBehaviour
    {
        public static StatusWindows Instance { get; private set; }
        private const float Width = 152;
        private const float Height = 46;
        private const float PetRow = 18;        // a follower's button row, below its track
        private const float ReleaseRow = 18;    // a follower's second button row - Release
        private const float FollowerHeight = 82; // Height + PetRow + ReleaseRow
        private const float ListHeaderH = 18;
        private const int MaxListRows = 6;      // both lists, frame and stacking
        private const float OverflowStripH = 13;
        private const float SelfWidth = 210;    // your own bar: name, three stats, targets
        private const float TitleHeight = 18;   // name / stat captions live here, clear of the track
        private const float RowPitch = 16;   // Str, Dex, Int, Weight - one height each
        private const float LtRowH = 15;     // a last-targeted row
        private const int LtRows = 4;
        private const float LastTargetBand = 64; // LtRows * LtRowH + 4 - the band under Weight
        private const float SelfHeight = 158;    // 18 title + 4 gap + 64 stats + 64 band + 8 pad
        private const float StatColumn = 44;     // room for "9999/9999" beside the track
        private const float StatGap = 16;        // track to value, so the caption has air
        private const float DoubleClickSeconds = 0.4f;
        private const float DragThreshold = 6f;
        private const int BarRangeTiles = 32;
        private const float LtCaptionWidth = 58; // the command word's column in the band
        private readonly List<Bar> _bars = new List<Bar>();
        private readonly WindowDrag _drag = new WindowDrag();
        private GUIStyle _nameStyle;

        /// <summary>
        /// Manual order for follower bars, by netId, sequence 0 at top. Followers stack in a
        /// fixed frame and drag vertically to swap their order.
        /// </summary>
        private readonly List<uint> _followerOrder = new List<uint>();
        private readonly List<uint> _hostileOrder = new List<uint>();
        private int _followerScroll;
        private int _hostileScroll;
        private Vector2 _followerAnchor = new Vector2(-1, -1);
        private Vector2 _hostileAnchor = new Vector2(-1, -1);
        private Bar _reorderDrag;
        private uint _releaseAskNetId; // a follower whose Release confirm prompt is open
        private enum BarList : byte { None, Followers, Hostiles }
        private BarList _anchorDrag;
        private Vector2 _anchorDragOffset;
        private Bar _bandPressBar;
        private Vector2 _bandPressAt;
        private const float DockGap = 2;
        private const float SnapRange = 22;
        private Bar _snapTarget;
        private Bar _snapAbove;
        private bool _dragNoSnap;

        private sealed class Bar
        {
            public uint NetId;
            public Rect Rect;
            public BarList List;
            public Bar DockParent;
            public Bar DockChild;
        }
        private static bool AltHeld => Keyboard.current != null &&
            (Keyboard.current.leftAltKey.isPressed || Keyboard.current.rightAltKey.isPressed);

        private static NetworkMobile LocalMobile =>
            NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<NetworkMobile>() : null;

        private static Bar RootOf(Bar bar)
        {
            while (bar.DockParent != null) bar = bar.DockParent;
            return bar;
        }

        /// <summary>True when the bar is already in this column, so stacking it is a cycle.</summary>
        private static bool InColumn(Bar root, Bar candidate)
        {
            for (var a = root; a != null; a = a.DockChild)
                if (a == candidate) return true;
            return false;
        }

        /// <summary>The bottom bar of a column, where the next one stacks.</summary>
        private static Bar TailOf(Bar root)
        {
            while (root.DockChild != null) root = root.DockChild;
            return root;
        }

        private static float ColumnHeight(Bar root)
        {
            var h = 0f;
            for (var a = root; a != null; a = a.DockChild)
                h += a.Rect.height + (a.DockChild != null ? DockGap : 0);
            return h;
        }

        private static void Detach(Bar bar)
        {
            if (bar.DockParent != null) bar.DockParent.DockChild = bar.DockChild;
            if (bar.DockChild != null) bar.DockChild.DockParent = bar.DockParent;
            bar.DockParent = null;
            bar.DockChild = null;
        }

        /// <summary>After the column head moves, the bars stacked under it ride below it.</summary>
        private void LayoutColumns()
        {
            foreach (var bar in _bars)
            {
                if (bar.DockParent != null) continue;
                for (var c = bar; c.DockChild != null; c = c.DockChild)
                    c.DockChild.Rect.position = new Vector2(c.Rect.x, c.Rect.yMax + DockGap);
            }
        }

        private void Awake()
        {
            Instance = this;
            useGUILayout = false;
            GuiWindows.RegisterLayer("bars", PointerOverWindow, DrawLayer, false, false);
        }

        private void OnDestroy()
        {
            GuiWindows.UnregisterLayer("bars");
            if (Instance == this) Instance = null;
        }

        /// <summary>True while a GUI point is over any status window, so the camera's scroll
        /// wheel can leave it alone instead of zooming the world behind the bar.</summary>
        public bool PointerOverWindow(Vector2 guiPoint)
        {
            if (BuffBar.Covers(guiPoint)) return true;
            if (UISettings.ShowBarAnchors && NetworkClient.active)
                if (ListFrameRect(BarList.Followers).Contains(guiPoint) ||
                    ListFrameRect(BarList.Hostiles).Contains(guiPoint)) return true;
            foreach (var b in _bars)
                if (b.Rect.Contains(guiPoint)) return true;
            return false;
        }

        public bool HasBar(uint netId) => Find(netId) != null;

        /// <summary>True when a status bar body covers a GUI point. Doubleclick targeting uses
        /// this before world hit-testing because the bar is the visible target.</summary>
        public bool TryGetMobileAt(Vector2 guiPoint, out uint netId)
        {
            for (int i = _bars.Count - 1; i >= 0; i--)
                if (_bars[i].Rect.Contains(guiPoint))
                {
                    netId = _bars[i].NetId;
                    return true;
                }
            netId = 0;
            return false;
        }

        /// <summary>A world mobile was pressed; begin tracking a possible drag.</summary>
        public void BeginWorldPress(MobileView view, Vector2 screenPoint)
        {
            _pressed = view;
            _pressScreen = screenPoint;
            _pressActive = true;
        }

        private MobileView _pressed;
        private Vector2 _pressScreen;
        private bool _pressActive;
        private uint _lastClickNetId;
        private float _lastClickTime;
        private bool _selfOpened;
        private double _nextHeldSweep;

        /// <summary>Your own bar's default spot: centred at the top of the screen.</summary>
        private static Vector2 SelfDefaultPos()
        {
            return new Vector2((UISettings.ScaledScreen.x - SelfWidth) / 2f, 0f);
        }

        private void Update()
        {
            BuffBar.Bind();
            // With no client session every piece of per-session state resets. The own bar will
            // reopen once the next local player exists.
            if (!NetworkClient.active) { _bars.Clear(); _followerOrder.Clear(); _hostileOrder.Clear(); _pressActive = false; _selfOpened = false; _reorderDrag = null; _anchorDrag = BarList.None; _bandPressBar = null; _releaseAskNetId = 0; return; }
            // The release highlight lasts only while the confirm prompt is open; any way the
            // prompt closes clears it.
            if (_releaseAskNetId != 0 && !HotkeyConflictPrompt.Capturing) _releaseAskNetId = 0;

            // Own bar opens once at startup.
            var local = NetworkClient.localPlayer;
            if (local != null && !_selfOpened)
            {
                _selfOpened = true;
                if (Find(local.netId) == null)
                {
                    var p = UISettings.SelfBarPos;
                    // A negative saved x means no spot has been saved (ResetPositions writes -1,
                    // -1), so the default is used.
                    if (p.x < 0) p = SelfDefaultPos();
                    _bars.Add(new Bar { NetId = local.netId, Rect = new Rect(p.x, p.y, SelfWidth, SelfHeight) });
                }
            }

            var mouse = Mouse.current;
            if (mouse == null) return;

            // A list frame being dragged by its title strip.
            if (_anchorDrag != BarList.None)
            {
                // The offset kept from the press keeps the frame under the same point of its title
                // strip as it moves.
                var at = UISettings.ToGui(mouse.position.ReadValue()) - _anchorDragOffset;
                if (_anchorDrag == BarList.Followers) _followerAnchor = at; else _hostileAnchor = at;
                if (!mouse.leftButton.isPressed)
                {
                    // The frame's position is saved only on release, not on every frame of the
                    // drag.
                    if (_anchorDrag == BarList.Followers) UISettings.FollowerListPos = _followerAnchor;
                    else UISettings.HostileListPos = _hostileAnchor;
                    _anchorDrag = BarList.None;
                }
            }

            // A press on a list band waits for real movement; a still release is a click.
            if (_bandPressBar != null)
            {
                if (!mouse.leftButton.isPressed) _bandPressBar = null;
                else if (Vector2.Distance(UISettings.ToGui(mouse.position.ReadValue()), _bandPressAt) > DragThreshold)
                {
                    // Clearing hotControl drops the IMGUI button that took the press, so it does
                    // not fire a click when the drag is released.
                    GUIUtility.hotControl = 0; // no press, no synthetic release next frame
                    // Only followers reorder by sliding. A band press on any other bar drags it as
                    // a plain bar.
                    _reorderDrag = _bandPressBar.List == BarList.Followers ? _bandPressBar : null;
                    _dragNoSnap = true;        // a list member never joins the dragged bar's column
                    _drag.Begin(_bandPressBar.NetId, _bandPressAt, _bandPressBar.Rect.position);
                    Raise(_bandPressBar);
                    _bandPressBar = null;
                }
            }

            // A world press that has moved far enough pulls out a bar under the cursor
            // and lets the normal bar drag take over.
            if (_pressActive && _pressed != null)
            {
                var screen = mouse.position.ReadValue();
                // The press is measured in screen pixels against DragThreshold, before GUI
                // scaling; a still press stays a world click.
                if (Vector2.Distance(screen, _pressScreen) >= DragThreshold)
                {
                    OpenFor(_pressed, UISettings.ToGui(screen), grab: true);
                    _pressActive = false;
                    _pressed = null;
                }
            }
            // Releasing the mouse ends any pending world press, whether or not it ever became a
            // drag.
            if (!mouse.leftButton.isPressed) { _pressActive = false; _pressed = null; }

            if (_drag.Active)
            {
                var dragged = Find(_drag.Serial);
                // A bar that vanished mid-drag (Find returns null) is treated as a drop, so snap
                // and reorder state is cleared without touching a missing rect.
                if (dragged == null || !mouse.leftButton.isPressed)
                {
                    // Dropped. Snap joins a column; a follower reorders without joining.
                    if (_snapTarget != null && dragged != null)
                    {
                        // Docking moves the dragged bar's whole column: its head goes under the
                        // target, so a bar grabbed from the middle still keeps the members above
                        // and below it together.
                        var root = RootOf(dragged);
                        root.DockParent = _snapTarget;
                        _snapTarget.DockChild = root;
                    }
                    else if (_snapAbove != null && dragged != null)
                    {
                        // Snapping above stacks the target column under the dragged column's tail;
                        // the dragged column's own order is left unchanged.
                        var tail = TailOf(RootOf(dragged));
                        tail.DockChild = _snapAbove;
                        _snapAbove.DockParent = tail;
                    }
                    if (dragged != null && LocalMobile != null && dragged.NetId == LocalMobile.netId)
                        UISettings.SelfBarPos = dragged.Rect.position;
                    if (dragged != null && dragged == _reorderDrag && dragged.List == BarList.Followers)
                    {
                        _followerOrder.Remove(dragged.NetId);
                        // The row pitch is a follower's height plus the 2-pixel gap PlaceList
                        // uses, so the drop slot matches where the row will be placed. For
                        // example, 84 pixels below the anchor rounds to slot 1.
                        const float pitch = FollowerHeight + 2;
                        var rowY = ListAnchor(BarList.Followers).y;
                        // The dragged id was removed first, so the highest slot is Count, which
                        // means the end of the list. A drop above the frame clamps to slot 0.
                        var slot = Mathf.Clamp(Mathf.RoundToInt((dragged.Rect.y - rowY) / pitch), 0,
                            _followerOrder.Count);
                        _followerOrder.Insert(slot, dragged.NetId);
                    }
                    else if (dragged != null && dragged == _reorderDrag && dragged.List == BarList.Hostiles)
                    {
                        // Hostiles stack fixed; only a drop clear of the frame loses the slot.
                        if (!ListFrameRect(BarList.Hostiles).Overlaps(dragged.Rect))
                        {
                            _hostileOrder.Remove(dragged.NetId);
                            dragged.List = BarList.None;
                        }
                    }
                    _reorderDrag = null;
                    _snapTarget = null;
                    _snapAbove = null;
                    _drag.End();
                }
                else
                {
                    var root = RootOf(dragged);
                    var before = dragged.Rect.position;
                    // Apply returns false when the pointer has not moved the bar, so the slot
                    // maths and the snap search run only on real motion.
                    if (_drag.Apply(dragged.NetId, ref dragged.Rect, UISettings.ToGui(mouse.position.ReadValue())))
                    {
                        // A list bar slides to its slot; the order array stays current.
                        if (dragged == _reorderDrag && dragged.List == BarList.Followers
                            && _followerOrder.Count > 0)
                        {
                            var rowAnchor = ListAnchor(BarList.Followers);
                            const float pitch = FollowerHeight + 2;
                            dragged.Rect.x = rowAnchor.x;
                            // The grabbed follower is held to the list's column and between the
                            // first and last rows, so it can only slide within the frame.
                            dragged.Rect.y = Mathf.Clamp(dragged.Rect.y, rowAnchor.y,
                                rowAnchor.y + (_followerOrder.Count - 1) * pitch);
                            var wasAt = _followerOrder.IndexOf(dragged.NetId);
                            var slot = Mathf.Clamp(
                                Mathf.RoundToInt((dragged.Rect.y - rowAnchor.y) / pitch), 0,
                                _followerOrder.Count - 1);
                            // wasAt is -1 when the id is not yet in the order; in that case
                            // nothing is swapped here, and the drop branch inserts it.
                            if (wasAt >= 0 && slot != wasAt)
                            {
                                _followerOrder.RemoveAt(wasAt);
                                _followerOrder.Insert(slot, dragged.NetId);
                            }
                        }
                        if (root != dragged)
                        {
                            // A docked member hands its motion to the column head and stays put
                            // itself; LayoutColumns then restacks every member under the moved
                            // head.
                            var move = dragged.Rect.position - before;
                            dragged.Rect.position = before;
                            root.Rect.position += move;
                        }

                        // Snap detection lives on column heads only - a middle member
                        // must not join a second column through its own moving edge.
                        _snapTarget = null;
                        _snapAbove = null;
                        if (!_dragNoSnap) foreach (var b in _bars) // Alt leaves the bar free
                        {
                            // Skipping bars already in this column keeps the drag from docking a
                            // column onto itself, which would make the parent links cycle.
                            if (InColumn(root, b)) continue;
                            // Snapping below needs a free tail (no child). Snapping above needs a
                            // head (no parent). Both compare the dragged column's head position
                            // within SnapRange on each axis.
                            if (b.DockChild == null)
                            {
                                var spot = new Vector2(b.Rect.x, b.Rect.yMax + DockGap);
                                if (Mathf.Abs(root.Rect.x - spot.x) <= SnapRange &&
                                    Mathf.Abs(root.Rect.y - spot.y) <= SnapRange)
                                { root.Rect.position = spot; _snapTarget = b; break; }
                            }
                            if (b.DockParent == null)
                            {
                                // The spot sits so that the dragged column's bottom ends one
                                // DockGap above the target. A 46-pixel single bar lands at
                                // target.y - 48.
                                var spot = new Vector2(b.Rect.x, b.Rect.y - DockGap - ColumnHeight(root));
                                if (Mathf.Abs(root.Rect.x - spot.x) <= SnapRange &&
                                    Mathf.Abs(root.Rect.y - spot.y) <= SnapRange)
                                { root.Rect.position = spot; _snapAbove = b; break; }
                            }
                        }
                    }
                }
            }

            // Drop bars whose mob left interest. Local objects still report despawned
            // networked objects as active, so the live registry is the real tracking test.
            var self = LocalMobile;
            for (int i = _bars.Count - 1; i >= 0; i--)
            {
                // The spawned registry is the tracking test. A netId that is missing or maps to
                // null closes the bar.
                bool gone = !NetworkClient.spawned.TryGetValue(_bars[i].NetId, out var identity) || identity == null;
                if (!gone && self != null && _bars[i].NetId != self.netId)
                {
                    // Past bar range a bar closes even while its mobile is still tracked;
                    // your own bar never does.
                    var other = identity.GetComponent<NetworkMobile>();
                    // Range is the Chebyshev distance in tiles, the larger of the x and y gaps,
                    // which matches the scan in OpenHostileBars. A mobile with no NetworkMobile is
                    // kept.
                    gone = other != null && Mathf.Max(Mathf.Abs(other.tile.x - self.tile.x),
                        Mathf.Abs(other.tile.y - self.tile.y)) > BarRangeTiles;
                }
                // Detach splices the bar out of its column before removal, so its parent and child
                // link to each other and no member points at a bar that is gone.
                if (gone) { Detach(_bars[i]); _bars.RemoveAt(i); }
            }
            // Order matters here. Followers are enrolled first, then columns restack under moved
            // heads, then lists place their rows, overriding any column position for list members.
            EnsureFollowerBars();
            LayoutColumns();
            LayoutLists();
            UpdateGroundMarker();
            UpdateRangeIndicator();
        }

        /// <summary>The rows' origin for a list kind (the frame's top-left, after its title strip).</summary>
        private Vector2 ListAnchor(BarList kind)
        {
            if (kind == BarList.Followers)
            {
                // A negative anchor means the anchor is not yet set, so it is filled lazily: first
                // from the saved setting, otherwise beside your own bar's default spot, 12 pixels
                // clear of it.
                if (_followerAnchor.x < 0)
                    _followerAnchor = UISettings.FollowerListPos.x >= 0
                        ? UISettings.FollowerListPos
                        : new Vector2(SelfDefaultPos().x - Width - 12, 18);
                return _followerAnchor;
            }
            if (_hostileAnchor.x < 0)
                _hostileAnchor = UISettings.HostileListPos.x >= 0
                    ? UISettings.HostileListPos
                    : new Vector2(SelfDefaultPos().x + SelfWidth + 12, 18);
            return _hostileAnchor;
        }

        /// <summary>A list's frame rect - sized to its rows (capped at six) under a title strip.</summary>
        private Rect ListFrameRect(BarList kind)
        {
            var at = ListAnchor(kind);
            const float pad = 2;
            var rowH = (kind == BarList.Followers ? FollowerHeight : Height) + pad;
            // An empty list still gets a one-row frame, so it stays visible and draggable when
            // anchors are shown. The frame grows to at most MaxListRows rows.
            var count = Mathf.Clamp(kind == BarList.Followers ? _followerOrder.Count : _hostileOrder.Count,
                1, MaxListRows);
            return new Rect(at.x - pad, at.y - ListHeaderH, Width + pad * 2,
                ListHeaderH + count * rowH + pad);
        }

        /// <summary>Places every member of a list bar at its row: title offset, scroll applied.
        /// Rows outside the capped window are shoved off-screen - they stay in order.</summary>
        private void LayoutLists()
        {
            PruneList(_followerOrder, BarList.Followers, removeDead: false);
            PruneList(_hostileOrder, BarList.Hostiles, removeDead: true);
            PlaceList(_followerOrder, BarList.Followers, ref _followerScroll, FollowerHeight);
            PlaceList(_hostileOrder, BarList.Hostiles, ref _hostileScroll, Height);
        }

        /// <summary>Keeps a list's array to its current members: drops strays and, for
        /// hostiles, the slain and the vanished (their bars fold away); adds members not yet ordered.</summary>
        private void PruneList(List<uint> order, BarList kind, bool removeDead)
        {
            for (var i = order.Count - 1; i >= 0; i--)
            {
                var bar = Find(order[i]);
                bool keep = bar != null && bar.List == kind;
                // A hostile stays only while it is spawned, non-null and not dead. A mobile
                // without a NetworkMobile counts as alive.
                if (keep && removeDead &&
                    !(NetworkClient.spawned.TryGetValue(order[i], out var net) && net != null &&
                      !(net.GetComponent<NetworkMobile>() is { } m && m.dead)))
                {
                    // Dead or vanished hostiles lose their bar outright, not only their list slot.
                    if (bar != null) { Detach(bar); _bars.Remove(bar); }
                    keep = false;
                }
                if (!keep) order.RemoveAt(i);
            }
            // Bars flagged for this list but not yet ordered are appended at the end.
            foreach (var b in _bars)
                if (b.List == kind && !order.Contains(b.NetId)) order.Add(b.NetId);
        }

        private void PlaceList(List<uint> order, BarList kind, ref int scroll, float rowH)
        {
            // Scroll is clamped to the rows that can hide. With 9 members and 6 rows it ranges
            // from 0 to 3; with 6 or fewer it stays 0.
            scroll = Mathf.Clamp(scroll, 0, Mathf.Max(0, order.Count - MaxListRows));
            var at = ListAnchor(kind);
            const float gap = 2;
            for (int i = 0; i < order.Count; i++)
            {
                var bar = Find(order[i]);
                if (bar == null || bar == _reorderDrag) continue; // the grabbed one follows the cursor
                int row = i - scroll;
                // Rows scrolled out of the window are parked far off-screen but keep their place
                // in the order.
                bar.Rect.position = (row < 0 || row >= MaxListRows)
                    ? new Vector2(-9999, -9999)
                    : at + new Vector2(0, row * (rowH + gap));
            }
        }

        /// <summary>Shows or hides the list frames and their title strips, by which they drag.</summary>
        public void ToggleAnchors()
        {
            UISettings.ShowBarAnchors = !UISettings.ShowBarAnchors;
            if (UISettings.ShowBarAnchors)
                NetHotkeys.Flash("Drag the FOLLOWERS and HOSTILE MOBS frames where you want them; " +
                                 "press the key (or the Options checkbox) to hide.");
        }

        private int _rangeWantedFrame = -1;

        /// <summary>Called every frame the range is wanted. The indicator lives and dies here,
        /// not in a latch, so a key swallowed by a dialog cannot strand it on.</summary>
        public void ShowRangeIndicator() => _rangeWantedFrame = Time.frameCount;

        // The square marks out the scan range OpenHostileBars uses to decide which mobs earn
        // a bar. Drawn as a LineRenderer through RoofFade.TileOutlinePos at every corner, so it
        // meets the neighbouring tile diamonds exactly, at any zoom.
        private static readonly Color RangeColor = new Color(0.95f, 0.85f, 0.2f, 0.7f);
        private LineRenderer _rangeLine;

        private void UpdateRangeIndicator()
        {
            // The check accepts the previous frame too, so a request made after this Update in the
            // frame still counts. Once calls stop, the line hides within a frame.
            bool want = _rangeWantedFrame >= Time.frameCount - 1 && NetworkClient.active;
            MapRenderer map = MapRenderer.Instance;
            NetworkMobile local = LocalMobile;
            if (!want || map == null || !map.Built || local == null)
            {
                if (_rangeLine != null && _rangeLine.gameObject.activeSelf)
                    _rangeLine.gameObject.SetActive(false);
                return;
            }

            // A throwaway tile outline lends its material, so the line draws like the world sprites.
            if (_rangeLine == null)
            {
                // The probe exists only to lend its material and is destroyed once the line has
                // it.
                var probe = RoofFade.NewTileOutline(transform, RangeColor, "range_probe");
                var go = new GameObject("hostile_range");
                go.transform.SetParent(transform, false);
                _rangeLine = go.AddComponent<LineRenderer>();
                _rangeLine.loop = true;
                _rangeLine.positionCount = 4;
                // Endpoints in world space; the renderer's own transform stays identity.
                _rangeLine.useWorldSpace = true;
                _rangeLine.widthMultiplier = 3f; // world units
                _rangeLine.sharedMaterial = probe.sharedMaterial;
                _rangeLine.startColor = RangeColor;
                _rangeLine.endColor = RangeColor;
                _rangeLine.sortingOrder = 30000;
                Destroy(probe.gameObject);
            }
            if (!_rangeLine.gameObject.activeSelf) _rangeLine.gameObject.SetActive(true);

            // While held, the hostile list is re-swept quietly every 0.5s (scanning per frame
            // was a spike): bars that left range drop, new ones open, no flash.
            if (Time.unscaledTimeAsDouble >= _nextHeldSweep)
            {
                _nextHeldSweep = Time.unscaledTimeAsDouble + 0.5;
                OpenHostileBars(quiet: true);
            }

            int range = UISettings.HostileScanRange.Int;
            int cx = local.tile.x, cy = local.tile.y;
            int cz = local.tile.z;
            // The four corners sit range tiles out on both axes at the player's own z, so the
            // square matches the Chebyshev test in OpenHostileBars.
            _rangeLine.SetPosition(0, RoofFade.TileOutlinePos(map, cx + range, cy - range, cz));
            _rangeLine.SetPosition(1, RoofFade.TileOutlinePos(map, cx + range, cy + range, cz));
            _rangeLine.SetPosition(2, RoofFade.TileOutlinePos(map, cx - range, cy + range, cz));
            _rangeLine.SetPosition(3, RoofFade.TileOutlinePos(map, cx - range, cy - range, cz));
        }

        private static bool IsFollowerOfLocal(uint netId, NetworkMobile local)
        {
            if (local == null || netId == local.netId) return false;
            // A follower is any spawned mobile whose ownerNetId is the local player; the local
            // player is never its own follower.
            return NetworkClient.spawned.TryGetValue(netId, out var id) && id != null &&
                id.GetComponent<NetworkMobile>() is { } m && m.ownerNetId == local.netId;
        }

        private static bool IsHostile(NetworkMobile net, NetworkMobile local)
        {
            // Dead mobiles, yourself, your own pets and vendors never count as hostile, whatever
            // their notoriety.
            if (net == null || net.dead || net.netId == local.netId || net.ownerNetId == local.netId || net.vendor != 0)
                return false;
            var n = (Notoriety)net.notoriety;
            return n == Notoriety.Enemy || n == Notoriety.Murderer || n == Notoriety.Criminal || n == Notoriety.Gray;
        }

        /// <summary>Opens a bar for every hostile within scan range, replacing what is open.</summary>
        public void OpenHostileBars(bool quiet = false)
        {
            var local = LocalMobile;
            if (local == null) return;
            int range = UISettings.HostileScanRange.Int;
            var found = new List<(int dist, uint net)>();
            foreach (var kv in NetworkClient.spawned)
            {
                if (kv.Value == null) continue;
                var net = kv.Value.GetComponent<NetworkMobile>();
                if (!IsHostile(net, local)) continue;
                int d = Mathf.Max(Mathf.Abs(net.tile.x - local.tile.x), Mathf.Abs(net.tile.y - local.tile.y));
                if (d <= range)
                    found.Add((d, net.netId));
            }
            // The list sorts nearest first. Ties keep no guaranteed order, because List.Sort is
            // not stable.
            found.Sort((a, b) => a.dist.CompareTo(b.dist));

            // Track the set as it is: the held-key sweep calls this every 0.5s, and
            // closing-then-reopening everything would flash the whole list each time.
            // Evict what left range, keep what stayed, open what is new; the order is
            // rebuilt nearest first.
            for (int i = _bars.Count - 1; i >= 0; i--)
            {
                var b = _bars[i];
                if (b.List != BarList.Hostiles) continue;
                bool stillHere = false;
                foreach (var f in found)
                    if (f.net == b.NetId) { stillHere = true; break; }
                // Hostile bars that left range are removed from the columns before the order is
                // rebuilt, so ids that stayed keep their existing Bar and position.
                if (!stillHere) { Detach(b); _bars.RemoveAt(i); }
            }
            _hostileOrder.Clear();
            if (found.Count == 0)
            {
                if (!quiet) NetHotkeys.Flash("No hostiles nearby.");
                return;
            }
            foreach (var f in found)
            {
                var netId = f.net;
                var bar = Find(netId);
                if (bar == null)
                {
                    bar = new Bar { NetId = netId, Rect = new Rect(0, 0, Width, Height) };
                    _bars.Add(bar);
                }
                else if (bar.List != BarList.Hostiles) continue; // member of another kind wins
                bar.List = BarList.Hostiles;
                _hostileOrder.Add(netId);
            }
            // A rescan resets the scroll, which brings the nearest hostiles into view.
            _hostileScroll = 0;
            LayoutLists();
        }

        /// <summary>Closes every status bar except your own and your followers'.</summary>
        public void CloseAllBars()
        {
            var local = LocalMobile;
            for (int i = _bars.Count - 1; i >= 0; i--)
            {
                var b = _bars[i];
                bool isSelf = local != null && b.NetId == local.netId;
                // Hostile list bars and free bars both close. Followers survive because the
                // follower test reads ownership, not list membership.
                if (!isSelf && !IsFollowerOfLocal(b.NetId, local)) { Detach(b); _bars.RemoveAt(i); }
            }
            _hostileOrder.Clear();
        }

        private float _nextFollowerScan;

        /// <summary>Your living pets get a bar apiece in the followers list, rescanned every
        /// half second.</summary>
        private void EnsureFollowerBars()
        {
            // Unscaled time keeps the half-second scan going even when the game's time scale is
            // changed.
            if (Time.unscaledTime < _nextFollowerScan) return;
            _nextFollowerScan = Time.unscaledTime + 0.5f;
            var local = LocalMobile;
            if (local == null) return;
            foreach (var kv in NetworkClient.spawned)
            {
                if (kv.Value == null) continue;
                var net = kv.Value.GetComponent<NetworkMobile>();
                if (net == null || net.dead || net.ownerNetId != local.netId) continue;
                var bar = Find(net.netId);
                if (bar == null)
                {
                    bar = new Bar { NetId = net.netId, Rect = new Rect(0, 0, Width, FollowerHeight) };
                    _bars.Add(bar);
                }
                if (bar.List != BarList.Followers)
                {
                    // A pet that was a free, docked bar is first spliced out of its column, then
                    // moved into the list.
                    Detach(bar);   // a follower never stays in somebody's column
                    bar.List = BarList.Followers;
                }
                // Members that are new this scan are appended at the end, so a manual order is
                // kept across scans.
                if (!_followerOrder.Contains(bar.NetId)) _followerOrder.Add(bar.NetId); // newest last
            }
        }

        private void OpenFor(MobileView view, Vector2 guiPoint, bool grab = false)
        {
            if (view == null) return;
            var bar = Find(view.netId);
            if (bar == null)
            {
                bar = new Bar
                {
                    NetId = view.netId,
                    Rect = new Rect(Mathf.Clamp(guiPoint.x - 76, 0, UISettings.ScaledScreen.x - Width),
                        Mathf.Clamp(guiPoint.y - Height / 2, 0, UISettings.ScaledScreen.y - Height),
                        Width, Height)
                };
                _bars.Add(bar);
            }
            else Raise(bar);
            if (grab)
            {
                // A list member pulled from the world only slides within its list; it never snaps
                // into a column.
                if (bar.List != BarList.None) _reorderDrag = bar; // a list member slides, only
                Detach(bar);
                _dragNoSnap = false;
                _snapTarget = null;
                _snapAbove = null;
                // A grabbed bar is placed centred under the cursor even if it already existed, so
                // the drag starts from the pointer.
                bar.Rect.position = new Vector2(guiPoint.x - 76, guiPoint.y - Height / 2);
                _drag.Begin(bar.NetId, guiPoint, bar.Rect.position);
            }
        }

        /// <summary>Opens (or raises) your own bar.</summary>
        public void OpenSelf()
        {
            var ni = NetworkClient.localPlayer;
            if (ni == null) return;
            var view = ni.GetComponent<MobileView>();
            if (view == null) return;
            var gui = UISettings.ScaledScreen;
            OpenFor(view, new Vector2(gui.x * 0.5f, gui.y * 0.45f));
        }

        public void DrawLayer()
        {
            // DrawLayer can be called more than once per frame. SkipRepeatedDrag guards against
            // repeated drag handling using _guiDragFrame.
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame)) return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("bars", Event.current, false);
            if (!NetworkClient.active || _bars.Count == 0) return;
            if (_nameStyle == null)
            {
                _nameStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter };
                _nameStyle.normal.textColor = UISettings.TextColor(new Color(0.95f, 0.95f, 0.92f));
                KillHover(_nameStyle);
            }
            var e = Event.current;
            var local = LocalMobile;
            DrawListChrome(e);
            // Bars draw in list order, so the last one sits on top; Raise moves a bar to the end,
            // and TryGetMobileAt scans backward to hit the top one first.
            // The overflow strips sit on top of the rows, so they see a press before the bars do.
            bool press = e.type == EventType.MouseDown;
            if (press)
            {
                DrawListOverflow(e, BarList.Followers, _followerOrder, ref _followerScroll, FollowerHeight);
                DrawListOverflow(e, BarList.Hostiles, _hostileOrder, ref _hostileScroll, Height);
            }
            for (int i = 0; i < _bars.Count; i++)
                DrawBar(_bars[i], e, local);
            if (!press)
            {
                DrawListOverflow(e, BarList.Followers, _followerOrder, ref _followerScroll, FollowerHeight);
                DrawListOverflow(e, BarList.Hostiles, _hostileOrder, ref _hostileScroll, Height);
            }
            BuffBar.Draw(e);
        }

        /// <summary>Strips over a list's first and last shown rows counting the rows scrolled
        /// out of sight; a click on one scrolls a row that way.</summary>
        private void DrawListOverflow(Event e, BarList kind, List<uint> order, ref int scroll, float rowH)
        {
            int above = scroll;
            // above counts rows scrolled off the top and below counts rows past the window. With 9
            // rows at scroll 1 that is 1 above and 2 below.
            int below = order.Count - scroll - MaxListRows;
            if (above <= 0 && below <= 0) return;
            if (_overflowStyle == null)
                _overflowStyle = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 9,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = UISettings.TextColor(new Color(0.95f, 0.88f, 0.62f)) },
                });
            var at = ListAnchor(kind);
            if (above > 0)
            {
                var strip = new Rect(at.x, at.y, Width, OverflowStripH);
                GuiWindows.Fill(strip, new Color(0f, 0f, 0f, 0.78f));
                GUI.Label(strip, $"^  {above} more  ^", _overflowStyle);
                if (e.type == EventType.MouseDown && e.button == 0 && strip.Contains(e.mousePosition))
                {
                    scroll--;
                    e.Use();
                }
            }
            if (below > 0)
            {
                int shown = Mathf.Min(MaxListRows, order.Count - scroll);
                // The last shown row's bottom is found by removing the trailing gap, and the strip
                // sits inside that row.
                float bottom = at.y + shown * (rowH + 2) - 2;
                var strip = new Rect(at.x, bottom - OverflowStripH, Width, OverflowStripH);
                GuiWindows.Fill(strip, new Color(0f, 0f, 0f, 0.78f));
                GUI.Label(strip, $"v  {below} more  v", _overflowStyle);
                if (e.type == EventType.MouseDown && e.button == 0 && strip.Contains(e.mousePosition))
                {
                    scroll++;
                    e.Use();
                }
            }
        }

        private void DrawListChrome(Event e)
        {
            if (_listHeaderStyle == null)
                _listHeaderStyle = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 10,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = UISettings.TextColor(new Color(0.85f, 0.8f, 0.62f)) },
                });
            DrawOneFrame(e, BarList.Followers, "FOLLOWERS", _followerOrder.Count, ref _followerScroll);
            DrawOneFrame(e, BarList.Hostiles, "HOSTILE MOBS", _hostileOrder.Count, ref _hostileScroll);
        }

        /// <summary>The wheel scrolls a full list; with anchors shown the frame paints, and a
        /// press on its title strip starts dragging it.</summary>
        private void DrawOneFrame(Event e, BarList kind, string title, int count, ref int scroll)
        {
            var frame = ListFrameRect(kind);
            if (e.type == EventType.ScrollWheel && count > MaxListRows && frame.Contains(e.mousePosition))
            {
                // Each wheel notch moves one row in the sign of delta.y and is clamped to the
                // scrollable range. Lists of six or fewer rows ignore the wheel.
                scroll = Mathf.Clamp(scroll + (int)Mathf.Sign(e.delta.y), 0, Mathf.Max(0, count - MaxListRows));
                e.Use();
            }
            if (!UISettings.ShowBarAnchors) return;
            var header = new Rect(frame.x, frame.y, frame.width, ListHeaderH);
            GuiWindows.Panel(frame, new Color(0.1f, 0.1f, 0.08f, 0.35f), new Color(0.55f, 0.48f, 0.32f), 1);
            GuiWindows.Fill(header, new Color(0.26f, 0.22f, 0.16f, 0.9f));
            GUI.Label(header, title, _listHeaderStyle);
            if (e.type == EventType.MouseDown && e.button == 0 && header.Contains(e.mousePosition))
            {
                _anchorDrag = kind;
                _anchorDragOffset = e.mousePosition - ListAnchor(kind);
                e.Use();
            }
        }

        /// <summary>Puts every free bar back at a default spot and forgets the saved places.</summary>
        public void ResetPositions()
        {
            var self = LocalMobile;
            for (int i = 0; i < _bars.Count; i++)
            {
                // List members keep their rows. Only free bars are unlinked and placed again,
                // stepped 52 pixels down by their index in the bar list.
                if (_bars[i].List != BarList.None) continue; // list members keep their rows
                _bars[i].DockParent = null;
                _bars[i].DockChild = null;
                _bars[i].Rect = (self != null && _bars[i].NetId == self.netId)
                    ? new Rect(SelfDefaultPos().x, SelfDefaultPos().y, SelfWidth, SelfHeight)
                    : new Rect(20, 100 + i * 52f, Width, Height);
            }
            // The stored spots are reset to -1, -1, the "unset" mark that SelfBarPos and
            // ListAnchor fall back from.
            UISettings.SelfBarPos = new Vector2(-1, -1);
            _followerAnchor = new Vector2(-1, -1);
            _hostileAnchor = new Vector2(-1, -1);
            // Clear the lists' saved spots too, or the updated default only shows after a relaunch.
            UISettings.FollowerListPos = new Vector2(-1, -1);
            UISettings.HostileListPos = new Vector2(-1, -1);
        }

        private Bar Find(uint netId)
        {
            foreach (var b in _bars) if (b.NetId == netId) return b;
            return null;
        }

        private int _guiDragFrame = -1;

        /// <summary>A bar dragged home goes back to its default spot: your own to the top
        /// centre, any other beside yours, stacking under a column already parked there.</summary>
        private void PopHome(Bar root, NetworkMobile local)
        {
            if (local != null && root.NetId == local.netId)
            {
                root.Rect.position = SelfDefaultPos();
                return;
            }
            var own = local != null ? Find(local.netId) : null;
            // Non-self bars go home 8 pixels right of your own bar, or of its default spot if it
            // is closed.
            var slot = own != null
                ? new Vector2(own.Rect.xMax + 8, own.Rect.y)
                : new Vector2(SelfDefaultPos().x + SelfWidth + 8, SelfDefaultPos().y);
            foreach (var cand in _bars)
            {
                if (cand == root || cand == own || cand.DockParent != null) continue;
                if (InColumn(root, cand)) continue; // our own column head waits its turn below
                // Any free column head within 12 pixels of the home spot counts as already parked
                // there, so this bar stacks under it instead of overlapping.
                if (Vector2.Distance(cand.Rect.position, slot) > 12) continue;
                var tail = TailOf(cand);
                // If that tail is already in this bar's column, linking would make a cycle, so the
                // bar just takes the slot.
                if (InColumn(root, tail)) break;
                tail.DockChild = root;
                root.DockParent = tail; // the column's layout pass settles the geometry
                return;
            }
            root.Rect.position = slot;
        }

        private void DrawBar(Bar bar, Event e, NetworkMobile local)
        {
            // Only a column head pops home - it drags its members along.
            if (bar.List == BarList.None && bar.DockParent == null &&
                GuiWindows.DraggedHome(bar.Rect))
            {
                PopHome(bar, local);
                if (_drag.Active && _drag.Serial == bar.NetId) { _drag.End(); _snapTarget = null; _snapAbove = null; }
                if (local != null && bar.NetId == local.netId) UISettings.SelfBarPos = bar.Rect.position;
            }
            // Only free column heads are clamped on screen; members follow their head, and list
            // rows may sit parked off-screen.
            if (bar.DockParent == null && bar.List == BarList.None) GuiWindows.ClampToScreen(ref bar.Rect);
            if (!NetworkClient.spawned.TryGetValue(bar.NetId, out var idObj) || idObj == null) return;
            var net = idObj.GetComponent<NetworkMobile>();
            if (net == null) return;

            bool isMe = local != null && local.netId == bar.NetId;
            // A bar counts as a follower's when it is in the list or its mobile is owned by you,
            // so the height and buttons match before the next scan.
            bool isMyFollower = bar.List == BarList.Followers ||
                (!isMe && local != null && net.ownerNetId == local.netId);
            bar.Rect.height = isMe ? SelfHeight : (isMyFollower ? FollowerHeight : Height);
            bar.Rect.width = isMe ? SelfWidth : Width;
            bool isTarget = local != null && local.attackTargetNetId == bar.NetId;
            var nc = NameLabels.ColorOf((Notoriety)net.notoriety);
            var fill = new Color(nc.r * 0.3f, nc.g * 0.3f, nc.b * 0.3f);
            var border = isTarget ? new Color(1f, 0.15f, 0.1f) : new Color(0.45f, 0.4f, 0.28f);
            GuiWindows.Panel(bar.Rect, fill, border, isTarget ? 2 : 1);
            if (bar.NetId == _releaseAskNetId && HotkeyConflictPrompt.Capturing)
                GuiWindows.Outline(new Rect(bar.Rect.x - 2, bar.Rect.y - 2, bar.Rect.width + 4, bar.Rect.height + 4),
                    new Color(1f, 0.35f, 0.25f), 2);

            // Name has its own row above the stats and track.
            float nameY = bar.Rect.y + 1;
            GUI.Label(new Rect(bar.Rect.x, nameY, bar.Rect.width, TitleHeight),
                string.IsNullOrEmpty(net.mobileName) ? "unknown" : net.mobileName, _nameStyle);

            const float statY = 4;
            float trackY = bar.Rect.y + TitleHeight + statY;

            // A zero or negative max leaves the track empty instead of dividing by zero.
            float frac = net.maxHits > 0 ? Mathf.Clamp01((float)net.hits / net.maxHits) : 0;
            var c = net.dead ? new Color(0.45f, 0.45f, 0.5f) : Color.Lerp(Color.red, Color.green, frac);
            string caption = net.dead ? "dead" : $"{net.hits}/{net.maxHits}";
            if (isMe && PaperdollWindow.LocalSheet is { } sheet)
            {
                DrawStatRow(bar.Rect, trackY, "Str", sheet.str.ToString(), frac, c, caption);
                trackY += RowPitch;
                DrawStatRow(bar.Rect, trackY, "Dex", sheet.dex.ToString(), sheet.stamMax > 0 ? Mathf.Clamp01((float)sheet.stam / sheet.stamMax) : 0,
                    new Color(0.95f, 0.8f, 0.3f), $"{sheet.stam}/{sheet.stamMax}");
                trackY += RowPitch;
                DrawStatRow(bar.Rect, trackY, "Int", sheet.intel.ToString(), sheet.manaMax > 0 ? Mathf.Clamp01((float)sheet.mana / sheet.manaMax) : 0,
                    new Color(0.35f, 0.55f, 1f), $"{sheet.mana}/{sheet.manaMax}");
                trackY += RowPitch;
                DrawWeightRow(bar.Rect, trackY, sheet.weightMax > 0 ? Mathf.Clamp01((float)sheet.weight / sheet.weightMax) : 0,
                    $"{sheet.weight}/{sheet.weightMax}");
                trackY += RowPitch;
                // The 4-pixel offset matches the gap LastTargetRect assumes between the stats and
                // the band.
                DrawLastTargetBand(bar.Rect, trackY + 4);
            }
            else
            {
                DrawTrack(new Rect(bar.Rect.x + 6, trackY, bar.Rect.width - 12, 12), frac, c, caption);
                if (isMyFollower) DrawPetButtons(bar, trackY + 14);
            }
            if (net.summonEndsNet > 0)
            {
                double left = net.summonEndsNet - NetworkTime.time;
                if (left > 0)
                {
                    // Minutes and seconds, so 125.7 seconds left reads 2:05.
                    string t = $"{(int)(left / 60)}:{(int)(left % 60):00}";
                    // The fraction sets the colour: red below 10 percent, yellow up to half, green
                    // above. A zero total is treated as 1 second.
                    double remainingFraction = left / System.Math.Max(1, net.summonTotalSecs);
                    Color tc = remainingFraction < 0.1 ? new Color(1f, 0.35f, 0.28f)
                        : remainingFraction <= 0.5 ? new Color(0.95f, 0.85f, 0.3f)
                        : new Color(0.45f, 0.9f, 0.42f);
                    _summonTimer ??= new GUIStyle(GUI.skin.label) {
                        fontSize = 9, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                    _summonTimer.normal.textColor = _summonTimer.hover.textColor = UISettings.TextColor(tc);
                    GUI.Label(GuiWindows.TextFits(new Rect(bar.Rect.x + 4,
                        bar.Rect.yMax - OverflowStripH, 40, 11), _summonTimer, t), t, _summonTimer);
                }
            }

            // A grab cursor just landed on this mobile - do not also drag its window.
            if (SpellTargetCursor.TargetClickFrame == Time.frameCount) return;

            if (e.type == EventType.MouseDown && bar.Rect.Contains(e.mousePosition) &&
                TryGetMobileAt(e.mousePosition, out var topId) && topId == bar.NetId)
            {
                if (e.button == 1) // dismiss, like closing a world gump. Followers keep theirs.
                {
                    if (bar.List == BarList.Followers)
                    {
                        NetHotkeys.Flash("Followers keep their bars. Use Release to let one go.");
                        GuiWindows.MarkRightClickConsumed();
                        e.Use();
                        return;
                    }
                    // Dismissing a hostile also drops its order slot, so PruneList does not leave
                    // a gap behind.
                    if (bar.List == BarList.Hostiles) _hostileOrder.Remove(bar.NetId);
                    Detach(bar);
                    _bars.Remove(bar);
                    GuiWindows.MarkRightClickConsumed();
                    e.Use();
                    return;
                }
                if (e.button == 0)
                {
                    // A grab cursor click is a target, never the start of a window drag.
                    bool grabDrag = SpellTargetCursor.Instance != null && SpellTargetCursor.Instance.Active;
                    // A second left press on the same bar within 0.4 seconds activates it. A
                    // grab-cursor press resets the pair, so it never becomes half of a double
                    // click.
                    if (!grabDrag && _lastClickNetId == bar.NetId && Time.unscaledTime - _lastClickTime < DoubleClickSeconds)
                    {
                        Activate(bar.NetId, local);
                        _lastClickNetId = 0;
                    }
                    else
                    {
                        _lastClickNetId = grabDrag ? 0 : bar.NetId;
                        _lastClickTime = Time.unscaledTime;
                        // List members drag without snapping; Alt frees a free bar from its column
                        // before it moves.
                        _dragNoSnap = AltHeld || bar.List != BarList.None; // Alt drags detached; list order wins
                        if (_dragNoSnap && bar.List == BarList.None) Detach(bar);
                        if (bar.List != BarList.None) _reorderDrag = bar; // a press arms the frame
                        _snapTarget = null;
                        _snapAbove = null;
                        _drag.Begin(bar.NetId, e.mousePosition, bar.Rect.position);
                        Raise(bar);
                    }
                    e.Use();
                }
            }
        }

        /// <summary>Drop hover styles (no white boxes on mouseover). Shared via UISettings.NoHover.</summary>
        private static void KillHover(GUIStyle style) { UISettings.NoHover(style); }

        /// <summary>Builds the stat label style and its right-aligned value twin once.</summary>
        private void EnsureStatStyles()
        {
            if (_statStyle != null) return;
            _statStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
            KillHover(_statStyle);
            _statValueStyle = new GUIStyle(_statStyle) { alignment = TextAnchor.MiddleRight };
            KillHover(_statValueStyle);
        }

        // One row per stat: the track with its caption, then the stat's name and value
        // sharing a column at the right.
        private void DrawStatRow(Rect window, float y, string label, string value, float frac, Color fill, string caption)
        {
            EnsureStatStyles();
            float trackW = BarWidth(window);
            DrawTrack(new Rect(window.x + 6, y, trackW, 12), frac, fill, caption);
            var col = GuiWindows.TextFits(new Rect(window.xMax - StatColumn - 6, y, StatColumn, 12), _statStyle, label);
            GUI.Label(col, label, _statStyle);
            GUI.Label(col, value, _statValueStyle); // same rect, right-aligned: the figure owns its own end
        }

        /// <summary>Weight's row: a caption, then a white track of load against the limit.</summary>
        private void DrawWeightRow(Rect window, float y, float frac, string caption)
        {
            EnsureStatStyles();
            float trackW = BarWidth(window);
            // Fixed slot for the caption.
            const float labelW = 50;
            var labelRect = GuiWindows.TextFits(new Rect(window.x + 6, y, labelW, 12), _statStyle, "Weight:");
            GUI.Label(labelRect, "Weight:", _statStyle);
            DrawTrack(new Rect(window.x + 6 + labelW, y, trackW - labelW, 12), frac, Color.white, caption);
        }

        /// <summary>The track's width once a StatColumn of value room is reserved - one place,
        /// so every row's track agrees.</summary>
        private static float BarWidth(Rect window)
        {
            // From the width take a 6-pixel left margin, the value column, 6 pixels right and the
            // caption gap. For the 210-pixel own bar that leaves 210 - 6 - 44 - 6 - 16 = 138.
            return window.width - 6 - StatColumn - 6 - StatGap;
        }

        // The band's geometry, in one place - drawing and hover both read it, so the two
        // cannot drift apart.
        private static Rect LastTargetRect(Rect window) =>
            new Rect(window.x + 1, window.y + TitleHeight + 4 + LastTargetBand + 4,
                window.width - 2, LastTargetBand);

        private static Rect LtRowRect(Rect band, int row) =>
            new Rect(band.x, band.y + 4 + row * LtRowH, band.width, LtRowH);

        /// <summary>The last-targeted band: one row per remembered target slot.</summary>
        private void DrawLastTargetBand(Rect window, float y)
        {
            if (_ltLabel == null)
            {
                _ltLabel = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 9,
                    alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = UISettings.TextColor(new Color(0.62f, 0.60f, 0.52f)) },
                });
                _ltValue = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11,
                    alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = UISettings.TextColor(new Color(0.92f, 0.92f, 0.88f)) },
                });
                _ltDim = UISettings.NoHover(new GUIStyle(_ltValue)
                {
                    normal = { textColor = UISettings.TextColor(new Color(0.55f, 0.54f, 0.50f)) },
                });
            }
            var band = LastTargetRect(window);
            GuiWindows.Fill(band, new Color(0.09f, 0.09f, 0.085f, 0.9f));
            GuiWindows.Fill(new Rect(band.x, band.y - 1, band.width, 1), new Color(0.45f, 0.4f, 0.28f, 0.7f));
            // One column of meaning: what each word does, and what it has found.
            for (int i = 0; i < LtSlots.Length; i++)
            {
                var row = LtRowRect(band, i);
                var caption = GuiWindows.TextFits(new Rect(row.x + 5, row.y, LtCaptionWidth, row.height), _ltLabel,
                    LtSlots[i].cmd);
                GUI.Label(caption, LtSlots[i].cmd, _ltLabel);
                var text = SlotCaption(LtSlots[i].ctx, out var dim);
                var style = dim ? _ltDim : _ltValue;
                var fit = GuiWindows.TextFits(new Rect(row.x + 5 + LtCaptionWidth, row.y,
                    row.width - LtCaptionWidth - 10, row.height), style, text);
                GUI.Label(fit, text, style);
            }
        }

        // Column 1 - the command words, in caps, one per remembered target slot.
        private static readonly (TargetContext ctx, string cmd)[] LtSlots =
        {
            (TargetContext.Support, "FRIENDLY"),
            (TargetContext.Combat, "COMBAT"),
            (TargetContext.Location, "GROUND"),
            (TargetContext.Item, "ITEM"),
        };

        /// <summary>Column 2 - what the slot last found, in words; dim when it is empty,
        /// out of sight or unknown.</summary>
        private static string SlotCaption(TargetContext slot, out bool dim)
        {
            dim = true;
            // An empty slot shows a dash and stays dim.
            if (!SpellTargetCursor.TryPeekSlot(slot, out var net, out var item, out var pos))
                return "—";
            // A mobile takes precedence over an item, and an item over a ground position, when
            // reading a slot.
            if (net != 0)
            {
                if (NetworkClient.spawned.TryGetValue(net, out var id) && id != null &&
                    id.GetComponent<NetworkMobile>() is { } m)
                {
                    dim = false;
                    return m.mobileName is { Length: > 0 } name ? name : "unknown";
                }
                return "gone from sight"; // out of range or culled
            }
            if (item != 0)
            {
                if (WorldItemsClient.Instance != null && WorldItemsClient.Instance.TryGet(item, out var d))
                {
                    dim = false;
                    return ItemLabels.Compose(d.name, d.graphic, d.amount, d.exceptional, d.crafter,
                        false, false);
                }
                return "an item";
            }
            dim = false;
            int z = MapRenderer.Instance != null && MapRenderer.Instance.Built
                ? MapRenderer.Instance.LandCellAt(pos.x, pos.y).Z : 0;
            return $"{pos.x}, {pos.y}, {z}";
        }

        /// <summary>Which band row the cursor rests on, or -1 - the ground marker and the
        /// world-link hover both ask here, so they cannot disagree about the band's geometry.</summary>
        private int HoveredSlotRow(Vector2 guiPoint)
        {
            var local = LocalMobile;
            if (local == null) return -1;
            // Your own status window may sit anywhere, so the band is found where it is.
            var bar = Find(local.netId);
            if (bar == null) return -1;
            var band = LastTargetRect(bar.Rect);
            for (int i = 0; i < LtSlots.Length; i++)
                if (LtRowRect(band, i).Contains(guiPoint)) return i;
            return -1;
        }

        /// <summary>The mobile or item a band row holds, for the world hover glow.
        /// <paramref name="itemSerial"/> carries an item's serial only when the slot holds
        /// no mobile. GROUND and empty slots answer false.</summary>
        public bool TrySlotHover(Vector2 guiPoint, out uint netId, out uint itemSerial)
        {
            netId = 0;
            itemSerial = 0;
            int row = HoveredSlotRow(guiPoint);
            if (row < 0) return false;
            var ctx = LtSlots[row].ctx;
            if (ctx == TargetContext.Location) return false;
            if (!SpellTargetCursor.TryPeekSlot(ctx, out var net, out var item, out _)) return false;
            netId = net;
            // The item serial is reported only when no mobile is set, so callers never see both.
            itemSerial = net == 0 ? item : 0; // never both - TryPeekSlot's precedence
            return netId != 0 || itemSerial != 0;
        }

        private SpriteRenderer _groundMarker;
        private static readonly Color GroundMarkerColor = new Color(0.95f, 0.85f, 0.2f, 0.9f);

        /// <summary>A yellow floor outline on the GROUND slot's tile, while the cursor rests
        /// on that row of the band.</summary>
        private void UpdateGroundMarker()
        {
            bool want = false;
            Vector2Int groundAt = default;
            var mouse = Mouse.current;
            var map = MapRenderer.Instance;
            if (mouse != null && map != null && map.Built && NetworkClient.active)
            {
                var gp = UISettings.ToGui(mouse.position.ReadValue());
                int row = HoveredSlotRow(gp);
                // Same layer precedence as the tooltip and the glow - an upper window's hover
                // over the band marks nothing.
                want = row >= 0 &&
                    LtSlots[row].ctx == TargetContext.Location && GuiWindows.TopLayerAt(gp) == "bars" &&
                    SpellTargetCursor.TryPeekSlot(TargetContext.Location, out _, out uint _, out groundAt);
            }
            if (want)
            {
                if (_groundMarker == null)
                    _groundMarker = RoofFade.NewTileOutline(transform, GroundMarkerColor, "last_ground_target");
                if (!_groundMarker.gameObject.activeSelf) _groundMarker.gameObject.SetActive(true);
                int z = map.LandCellAt(groundAt.x, groundAt.y).Z;
                _groundMarker.transform.position = RoofFade.TileOutlinePos(map, groundAt.x, groundAt.y, z);
            }
            else if (_groundMarker != null && _groundMarker.gameObject.activeSelf)
                _groundMarker.gameObject.SetActive(false);
        }

        // Black backing, then the fill, then the caption with a one-pixel shadow all round.
        private void DrawTrack(Rect track, float frac, Color fill, string caption)
        {
            GuiWindows.Fill(track, new Color(0.06f, 0.06f, 0.06f));
            // The fill is inset one pixel inside the black backing and scaled by frac, which lies
            // between 0 and 1.
            if (frac > 0) GuiWindows.Fill(new Rect(track.x + 1, track.y + 1, (track.width - 2) * frac, track.height - 2), fill);
            _captionShadow ??= new GUIStyle(GUI.skin.label)
            {
                fontSize = 11, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
                normal = { textColor = UISettings.TextColor(Color.black) }
            };
            KillHover(_captionShadow);
            _caption ??= new GUIStyle(_captionShadow) { normal = { textColor = UISettings.TextColor(Color.white) } };
            KillHover(_caption);
            var fit = GuiWindows.TextFits(track, _caption, caption);
            // The caption is drawn eight times shifted one pixel in black, then once in white,
            // which makes an outline readable on any fill.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (dx != 0 || dy != 0)
                        GUI.Label(new Rect(fit.x + dx, fit.y + dy, fit.width, fit.height), caption, _captionShadow);
            GUI.Label(fit, caption, _caption);
        }

        private GUIStyle _caption, _captionShadow;
        private GUIStyle _petButton, _releaseButton;
        private GUIStyle _listHeaderStyle, _overflowStyle;
        private GUIStyle _statStyle, _statValueStyle;
        private GUIStyle _ltLabel, _ltValue, _ltDim;
        private GUIStyle _summonTimer;

        private void DrawPetButtons(Bar bar, float y)
        {
            var window = bar.Rect;
            uint serial = bar.NetId;
            // Five order buttons across the row, Release on its own row below.
            _petButton ??= new GUIStyle(GUI.skin.button) { fontSize = 9 };
            _releaseButton ??= new GUIStyle(GUI.skin.button)
            {
                fontSize = 9,
                normal = { textColor = UISettings.TextColor(new Color(1f, 0.45f, 0.38f)) },
                hover = { textColor = UISettings.TextColor(new Color(1f, 0.55f, 0.48f)) },
            };
            // A press on the button band arms a drag grip at the mouse-down point. Runs
            // before the controls, so a button still presses over it; a click with no
            // movement stays a click.
            var band = new Rect(window.x, y, window.width, window.yMax - y);
            // This runs before the buttons, so it only records the press. Update turns it into a
            // drag once the mouse moves more than DragThreshold.
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 &&
                band.Contains(Event.current.mousePosition))
            {
                _bandPressBar = bar;
                _bandPressAt = Event.current.mousePosition;
            }
            var verbs = new[] { ("Atk", PetOrder.Attack), ("Grd", PetOrder.Guard),
                ("Fol", PetOrder.Follow), ("Sty", PetOrder.Stay), ("Pat", PetOrder.Patrol) };
            // A grab-cursor click is a target, never an order.
            bool capturing = SpellTargetCursor.TargetClickFrame == Time.frameCount ||
                             (SpellTargetCursor.Instance != null && SpellTargetCursor.Instance.Active);
            // Five cells fill the width less 12 pixels of margin and four 2-pixel gaps. A
            // 152-pixel bar gives 26.4-pixel cells.
            float cw = (window.width - 12 - 8) / verbs.Length; // the cells and their gaps
            for (int i = 0; i < verbs.Length; i++)
            {
                var r = new Rect(window.x + 6 + i * (cw + 2), y, cw, 14);
                // The click is drawn and consumed even while targeting, but no order is sent then.
                if (GuiWindows.Button(r, verbs[i].Item1, _petButton) && !capturing)
                    NetworkClient.Send(new PetOrderMsg { followerNetId = serial, order = (byte)verbs[i].Item2 });
            }
            // Release asks first.
            var releaseR = new Rect(window.xMax - 6 - 54, y + 14 + 4, 54, 14);
            if (GuiWindows.Button(releaseR, "Release", _releaseButton) && !capturing &&
                !HotkeyConflictPrompt.Capturing)
            {
                var fName = NameOf(serial);
                _releaseAskNetId = serial;
                HotkeyConflictPrompt.Ask("Release " + (string.IsNullOrEmpty(fName) ? "this follower" : fName) +
                    "? It will wander off on its own.", "bars",
                    () => NetworkClient.Send(new PetOrderMsg { followerNetId = serial, order = (byte)PetOrder.Release }),
                    () => { });
            }
        }

        private static string NameOf(uint netId)
        {
            return NetworkClient.spawned.TryGetValue(netId, out var id) && id != null &&
                id.GetComponent<NetworkMobile>() is { } m ? m.mobileName : "";
        }

        private void Raise(Bar bar)
        {
            // Moving the bar to the end of the list draws it last, so it is on top, and hit tests
            // take it first.
            _bars.Remove(bar);
            _bars.Add(bar);
        }

        private static void Activate(uint netId, NetworkMobile local)
        {
            if (local == null) return;
            // At war, a bar always attacks.
            if (local.warMode) { Attack(netId, local); return; }
            if (local.netId == netId)
            {
                if (local.mounted) NetworkClient.Send(new DismountMsg());
                else PaperdollWindow.Instance?.Toggle();
                return;
            }
            // Doubleclicking your own follower rides him - the server checks ownership.
            if (NetworkClient.spawned.TryGetValue(netId, out var id) && id != null)
            {
                var mm = id.GetComponent<NetworkMobile>();
                if (mm != null)
                {
                    if (mm.vendor != 0) { ShopWindow.Open(netId); return; } // a vendor shows its wares
                    if (mm.ownerNetId == local.netId) { NetworkClient.Send(new MountMsg { targetNetId = netId }); return; }
                    // Doubleclicking a human body other than your own opens that mobile's paperdoll.
                    if (!local.warMode && UOClone.UOData.AnimFile.IsHumanBody(mm.animBody))
                    { OtherPaperdollWindow.Open(netId); return; }
                }
            }
            Attack(netId, local);
        }

        private static void Attack(uint netId, NetworkMobile local)
        {
            if (local == null) return;
            if (local.netId == netId) return; // never attack yourself
            // Clicking the bar picks the mobile for the grab cursor too, like a world click.
            SpellTargetCursor.RememberMobile(netId);
            if (!local.warMode)
            {
                NetHotkeys.Flash("You are at peace. Press Tab to enter war mode.");
                return;
            }
            local.CmdAttack(netId);
        }

        public string DebugState()
        {
            var local = LocalMobile;
            var sb = new System.Text.StringBuilder();
            foreach (var b in _bars)
            {
                string name = NetworkClient.spawned.TryGetValue(b.NetId, out var id) && id != null ? id.GetComponent<NetworkMobile>().mobileName : "?";
                bool tgt = local != null && local.attackTargetNetId == b.NetId;
                sb.Append($"[{name} netId:{b.NetId}{(tgt ? " TARGET/red" : "")}] ");
            }
            return sb.Length > 0 ? sb.ToString() : "no status windows";
        }

        public string DebugOpen(uint netId)
        {
            if (!NetworkClient.spawned.TryGetValue(netId, out var id) || id == null) return "no such mobile";
            OpenFor(id.GetComponent<MobileView>(), new Vector2(UISettings.ScaledScreen.x * 0.5f, UISettings.ScaledScreen.y * 0.4f));
            return $"opened bar for {netId}";
        }

        /// <summary>Simulate a world press-and-drag by hand, no real mouse involved - mirrors a
        /// user dragging a mobile out by clicking it, moving, and releasing.</summary>
        public string DebugDragOut(uint netId)
        {
            if (!NetworkClient.spawned.TryGetValue(netId, out var id) || id == null) return "no such mobile";
            OpenFor(id.GetComponent<MobileView>(), new Vector2(UISettings.ScaledScreen.x * 0.5f, UISettings.ScaledScreen.y * 0.4f), grab: true);
            var bar = Find(netId);
            return $"bar:{(bar != null ? "created" : "MISSING")} grabbed:{_drag.Active} " +
                   $"grabTarget:{_drag.Serial} rect:{(bar != null ? bar.Rect.position.ToString() : "-")}";
        }

        public string DebugAttack(uint netId)
        {
            Attack(netId, LocalMobile);
            return $"attack requested on {netId}";
        }

        public string DebugActivate(uint netId)
        {
            Activate(netId, LocalMobile);
            return $"activated {netId}";
        }
    }
}

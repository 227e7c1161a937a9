using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UOClone.Server;
using UOClone.Shared;
using UOClone.UOData;
using UOClone.UOData.Unity;

namespace UOClone.Client
{
    /// <summary>
    /// Client-side roof fading. Statics at or above the local player's
    /// storey cut fade toward RoofAlpha. When roofs are not drawn, every
    /// roof tile fades too. With RoofFade.CircleEnabled, a transparency
    /// circle fades walls and obstacles near the player by distance.
    /// Foliage that overlaps the player's body and lies in front of it
    /// fades to FoliageAlpha.
    /// Blocked tiles on the edge of the player's reachable area can be
    /// marked when a faded obstacle covers them. An optional marker shows
    /// the player's own tile.
    /// Fades go through WorldStatic, for both map statics and server item
    /// sprites.
    /// </summary>
    public sealed class RoofFade : MonoBehaviour
    {
        public static RoofFade Instance { get; private set; }
        // forces a recompute of the roof targets on the next frame
        public static void MarkDirty()
        {
            _dirty = true;
        }
        public static bool CircleEnabled { get => UISettings.TransparencyCircle; set => UISettings.TransparencyCircle = value; }
        public static int CircleRadius => UISettings.CircleRadius.Int;
        public static float RoofAlpha => UISettings.RoofAlpha.Value;
        static bool _dirty;

        // original color per faded static, so restore puts back what the
        // world assigned when the fade started
        readonly Dictionary<WorldStatic, Color> _faded = new Dictionary<WorldStatic, Color>();
        readonly HashSet<WorldStatic> _roofTargets = new HashSet<WorldStatic>();
        // transparency circle: the statics covered this pass with the alpha
        // each wants (the lowest want wins)
        readonly Dictionary<WorldStatic, float> _circle = new Dictionary<WorldStatic, float>();
        readonly List<WorldStatic> _work = new List<WorldStatic>();
        readonly Dictionary<SpriteRenderer, WorldStatic> _itemWraps = new Dictionary<SpriteRenderer, WorldStatic>();
        readonly List<SpriteRenderer> _wrapPrune = new List<SpriteRenderer>();

        /// <summary>
        /// int.MinValue never matches a real tile, so the first Update recomputes.
        /// </summary>
        Vector3Int _lastTile = new Vector3Int(int.MinValue, 0, 0);
        /// <summary>
        /// int.MaxValue means no cut, and the checks below test for exactly this value.
        /// </summary>
        int _cut = int.MaxValue;
        int _groundCut = int.MaxValue;
        public static int StoreyCut { get; private set; } = int.MaxValue;
        // land quads masked at or above the ground cut
        readonly List<MapRenderer.LandQuad> _maskedLand = new List<MapRenderer.LandQuad>();
        bool _noDrawRoofs;
        float _recheckAt;
        float _markersAt;
        int _markersUsed;

        // marker pool and the tiles placed this refresh
        readonly List<SpriteRenderer> _markers = new List<SpriteRenderer>();
        readonly List<(SpriteRenderer sr, int x, int y)> _active =
            new List<(SpriteRenderer, int, int)>();
        readonly HashSet<long> _markedTiles = new HashSet<long>();
        // flood-filled player reachability, kept until the player moves to
        // a new tile or the sweep size changes
        readonly HashSet<long> _reachable = new HashSet<long>();
        readonly HashSet<long> _frontier = new HashSet<long>();
        readonly Queue<Point3D> _reachFlood = new Queue<Point3D>();
        Vector3Int _floodedFrom = new Vector3Int(int.MinValue, 0, 0);
        int _floodedSweep = -1;
        // BlockedTileMode (UISettings):
        //   0 off          - no markers at all
        //   1 radius + 3   - sweep = the circle radius plus 3 tiles, only
        //                    tiles under a faded obstacle are marked
        //   2 full         - AlwaysSweepTiles, every frontier tile marked
        const float FadeUnitsPerSecond = 4.901961f;
        const float FoliageAlpha = 0.29803923f;
        const float RecheckSeconds = 0.5f;
        const float MarkerRefreshSeconds = 0.1f;
        const float MarkAlpha = 0.45f;
        const int AlwaysSweepTiles = 10; // mode 2 sweep
        SpriteRenderer _selfMarker; // marker on the player's own tile

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            // Cleared only when this component is the current instance, so a newer instance is not
            // unset.
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            // Runs every frame, before the early return, so markers follow the visual z between
            // the 0.1 s refreshes and the self marker hides when there is no player or map.
            RepositionMarkers();
            var local = NetworkClient.localPlayer;
            var map = MapRenderer.Instance;
            if (local == null || map == null || !map.Built)
            {
                Restore();
                return;
            }
            if (!local.TryGetComponent<NetworkMobile>(out var mobile)) return;
            var tile = mobile.tile;
            // recompute only on move, when marked dirty or every half second
            if (tile != _lastTile || _dirty || Time.time >= _recheckAt)
            {
                _dirty = false;
                _recheckAt = Time.time + RecheckSeconds;
                // movedStorey compares against the previous tile, so _lastTile must only be
                // updated after this call.
                RecomputeRoofTargets(map, tile, movedStorey: tile != _lastTile);
                _lastTile = tile;
            }
            UpdateCircle(map, tile);
            StepFades();
            if (Time.time >= _markersAt)
            {
                _markersAt = Time.time + MarkerRefreshSeconds;
                MarkFadedObstacles(map, tile);
            }
        }

        // ----------------------------------------------------------------- targets

        void RecomputeRoofTargets(MapRenderer map, Vector3Int tile, bool movedStorey)
        {
            // Wraps whose sprite was destroyed are dropped before new wraps are made this pass, so
            // a destroyed sprite's wrap is never targeted.
            PruneItemWraps();
            int prevCut = _cut; bool prevNoDraw = _noDrawRoofs;
            _cut = map.ComputeMaxZ(tile.x, tile.y, tile.z, out _noDrawRoofs, out _groundCut);
            StoreyCut = _cut;
            // the roof toggle hides all roofs through the same path
            if (UISettings.DisableRoofs) _noDrawRoofs = true;
            // When the storey, cut or roof mode changes, new targets fade in at the normal rate.
            // Under an unchanged cut, a target first seen now (for example on the periodic
            // recheck) snaps straight to the roof alpha, so it never shows opaque first.
            bool snap = movedStorey || _cut != prevCut || _noDrawRoofs != prevNoDraw;
            RecomputeLandMask(map);

            _roofTargets.Clear();
            // no cut and no hidden roofs: nothing to fade
            if (_cut == int.MaxValue && !_noDrawRoofs) return;

            // statics at or above the cut, plus every roof tile while roofs
            // are not drawn
            foreach (var ws in map.AllStatics())
            {
                // A static qualifies by height alone or, while roofs are not drawn, by the roof
                // flag at any height.
                if (ws.Z >= _cut || (_noDrawRoofs
                    && ((uint)ws.Flags & (uint)TileFlag.Roof) != 0))
                    Target(ws, snapIfNew: !snap);
            }
            // server item sprites at or above the cut
            if (WorldItemsClient.Instance != null)
            {
                foreach (var pair in WorldItemsClient.Instance.ItemViews())
                {
                    var data = pair.item;
                    // Items are chosen by the cut only, never by the roof flag.
                    if (data.z >= _cut)
                        Target(WrapItem(pair.sprite), snapIfNew: !snap);
                }
            }
        }

        // Masks every live land quad whose average z is at or above the
        // ground cut and unmasks the others.
        void RecomputeLandMask(MapRenderer map)
        {
            bool active = _groundCut != int.MaxValue;
            // Runs once more after the ground cut goes away so the masked quads get unmasked.
            // After that it returns early.
            if (!active && _maskedLand.Count == 0) return;
            _maskedLand.Clear();
            foreach (var q in map.AllLand())
            {
                if (!q.Alive) continue;
                bool masked = active && q.AverageZ >= _groundCut;
                q.SetMasked(masked);
                if (masked) _maskedLand.Add(q);
            }
        }

        // item sprites are wrapped on demand; dead wraps are dropped
        WorldStatic WrapItem(SpriteRenderer sr)
        {
            if (_itemWraps.TryGetValue(sr, out var ws)) return ws;
            ws = WorldStatic.Wrap(sr);
            _itemWraps[sr] = ws;
            return ws;
        }

        void PruneItemWraps()
        {
            _wrapPrune.Clear();
            foreach (var kv in _itemWraps)
                if (kv.Key == null) _wrapPrune.Add(kv.Key);
            foreach (var sr in _wrapPrune) _itemWraps.Remove(sr);
        }

        // marks a static as a roof target; a newly faded one can snap
        // straight to the roof alpha
        void Target(WorldStatic ws, bool snapIfNew)
        {
            if (ws == null || !ws.Alive) return;
            bool fresh = !_faded.ContainsKey(ws);
            _roofTargets.Add(ws);
            if (!fresh) return;
            // Only the first fader to touch a static records its color. Later ones reuse that
            // record, so a partly faded alpha is never saved as the original.
            _faded[ws] = ws.color;
            ws.BeginFade();
            if (snapIfNew)
            {
                var alpha = ws.color;
                // Min keeps a static that was already more transparent than RoofAlpha from being
                // made more opaque.
                alpha.a = Mathf.Min(RoofAlpha, alpha.a);
                ws.color = alpha;
            }
        }

        // --------------------------------------------------------------- circle

        // Transparency circle around the player's body:
        //  - foliage in front of the player that overlaps the body fades to
        //    FoliageAlpha (always, even with the circle off);
        //  - with the circle on, eligible statics within the radius fade
        //    with a cubic falloff, floored at the wall or obstacle alpha.
        void UpdateCircle(MapRenderer map, Vector3Int tile)
        {
            _circle.Clear();
            var body = LocalBody();
            // With no body sprite the circle stays empty this frame, so circle and foliage fades
            // drift back to their originals.
            if (body == null || body.sprite == null) return;
            var bodyBounds = body.bounds;
            Vector2 center = bodyBounds.center;
            float playerZ = body.transform.position.z;
            bool circleAll = CircleEnabled;
            // CircleRadius 5 gives 5 * 22 * 2 = 220 units, so radiusSq is 48400.
            float radius = CircleRadius * 22 * 2f;
            float radiusSq = radius * radius;
            // The scan covers (2 * sweep + 1) squared tiles. Radius 5 gives sweep 8, which is 17 x
            // 17 = 289 tiles.
            int sweep = CircleRadius + 3;
            for (int dx = -sweep; dx <= sweep; dx++)
                for (int dy = -sweep; dy <= sweep; dy++)
                    foreach (var ws in map.StaticsWithFlagsAt(tile.x + dx, tile.y + dy))
                    {
                        // Roof targets are left out, since StepFades would apply the roof alpha to
                        // them anyway.
                        if (!ws.Alive || _roofTargets.Contains(ws)) continue;
                        if ((ws.Flags & TileFlag.Foliage) != 0)
                        {
                            if (ws.WorldDepth < playerZ && Overlaps(ws.bounds, bodyBounds))
                                CircleSet(ws, FoliageAlpha);
                            continue;
                        }
                        // With the circle off, only the foliage rule above applies.
                        if (!circleAll) continue;
                        if (!Eligible(ws.Z, ws.Height, ws.Flags, tile.z)) continue;
                        float d2 = ((Vector2)ws.bounds.center - center).sqrMagnitude;
                        if (d2 >= radiusSq) continue;
                        // r runs from 0 at the body center to 1 at the radius.
                        float r = Mathf.Sqrt(d2 / radiusSq);
                        float minAlpha = (ws.Flags & TileFlag.Wall) != 0
                            ? UISettings.CircleWallAlpha.Value
                            : UISettings.CircleObstacleAlpha.Value;
                        // r = 0.5 gives 0.125. With a wall alpha of 0.3 the floor wins and the
                        // result is 0.3. Near the edge the result approaches fully opaque.
                        CircleSet(ws, Mathf.Max(r * r * r, minAlpha));
                    }
        }

        // a static is eligible when its top reaches above the player's
        // z + 5; low (1..5 high) non-roof pieces above that level are
        // skipped unless they are walls, surface backgrounds or 5-high
        // surfaces without the background flag
        static bool Eligible(int staticZ, int height, TileFlag flags, int playerZ)
        {
            int lowLimit = playerZ + 5;
            // Player z 0 gives a limit of 5. A static at z 0 with height 5 tops out at 5 and is
            // never eligible.
            if (staticZ + height <= lowLimit) return false;
            // Player z 0 and a plain static at z 10 with height 3: it starts above 5 and is low,
            // so it is skipped.
            if (staticZ > lowLimit && height <= 5 && height != 0
                && (flags & TileFlag.Roof) == 0
                && ((flags & TileFlag.Surface) == 0 || (flags & TileFlag.Background) == 0)
                && (flags & TileFlag.Wall) == 0
                && (height != 5 || (flags & TileFlag.Surface) == 0 || (flags & TileFlag.Background) != 0))
                return false;
            return true;
        }

        // records the circle's want for a static, keeping the lowest one
        void CircleSet(WorldStatic ws, float alpha)
        {
            if (!_faded.ContainsKey(ws))
            {
                _faded[ws] = ws.color;
                ws.BeginFade();
            }
            if (!_circle.TryGetValue(ws, out var held) || alpha < held)
                _circle[ws] = alpha;
        }

        // --------------------------------------------------------------- step

        void StepFades()
        {
            // smooth fades move at a fixed rate; otherwise they snap
            float step = UISettings.SmoothFades ? FadeUnitsPerSecond * Time.deltaTime : 1f;
            _work.Clear();
            // The keys are copied first because the loop removes entries from _faded, and removing
            // while enumerating a Dictionary throws.
            foreach (var ws in _faded.Keys) _work.Add(ws);
            foreach (var ws in _work)
            {
                // A dead static is dropped without writing its color back.
                if (!ws.Alive) { _faded.Remove(ws); continue; }
                var orig = _faded[ws];
                // A roof target wins over a circle want, and a circle want wins over restoring.
                if (_roofTargets.Contains(ws))
                {
                    var c = ws.color;
                    c.a = Mathf.MoveTowards(c.a, Mathf.Min(RoofAlpha, orig.a), step);
                    ws.color = c;
                }
                else if (_circle.TryGetValue(ws, out var forced))
                {
                    // The circle snaps to its want with no smoothing. It starts from the original
                    // color and never goes above the original alpha.
                    var c = orig;
                    c.a = Mathf.Min(forced, orig.a);
                    ws.color = c;
                }
                else
                {
                    var c = ws.color;
                    c.a = Mathf.MoveTowards(c.a, orig.a, step);
                    ws.color = c;
                    // The exact original color is written once the alpha is close, then the fade
                    // ends and the entry goes, so later passes skip the static.
                    if (Mathf.Approximately(c.a, orig.a)) // back to the original alpha
                    {
                        ws.color = orig;
                        ws.EndFade();
                        _faded.Remove(ws);
                    }
                }
            }
        }

        // ------------------------------------------------------ tile markers

        // Places markers on the blocked frontier of the player's reachable
        // area: in mode 1 only where a faded obstacle stands, in mode 2 on
        // every frontier tile.
        void MarkFadedObstacles(MapRenderer map, Vector3Int tile)
        {
            _markersUsed = 0;
            _active.Clear();
            _markedTiles.Clear();

            if (UISettings.BlockedTileMode != 0)
            {
                bool full = UISettings.BlockedTileMode == 2;
                int sweep = full ? AlwaysSweepTiles : CircleRadius + 3;
                if (tile != _floodedFrom || sweep != _floodedSweep)
                {
                    // new tile or sweep size: recompute reachability once
                    RecomputeReachability(tile, sweep);
                    _floodedFrom = tile;
                    _floodedSweep = sweep;
                }
                foreach (var packed in _frontier)
                {
                    // Reverses TileKey.
                    int x = (int)(packed >> 24), y = (int)(packed & 0xFFFFFF);
                    if (!full && !FadedObstacleAt(map, x, y)) continue;
                    if (_markedTiles.Add(packed)) PlaceMarker(x, y);
                }
            }
            // The pool never shrinks. Markers past the ones used this refresh are hidden.
            for (int i = _markersUsed; i < _markers.Count; i++)
                if (_markers[i] != null && _markers[i].gameObject.activeSelf)
                    _markers[i].gameObject.SetActive(false);
            RepositionMarkers();
        }

        // an impassable static on the tile that is faded to MarkAlpha or
        // below
        bool FadedObstacleAt(MapRenderer map, int x, int y)
        {
            foreach (var ws in map.ImpassableStaticsAt(x, y))
            {
                if (ws.Alive && _faded.ContainsKey(ws) && ws.color.a <= MarkAlpha)
                    return true;
            }
            return false;
        }

        // the player counts as obscured under a storey cut or when a
        // circle want reaches MarkAlpha or below
        bool SelfObscured()
        {
            // Any storey cut means something above the player is hidden or faded.
            if (StoreyCut != int.MaxValue) return true;
            foreach (var kv in _circle)
                if (kv.Key != null && kv.Key.Alive && kv.Value <= MarkAlpha) return true;
            return false;
        }

        // packs tile coordinates into one key: x above bit 24, y below
        static long TileKey(int x, int y) => ((long)x << 24) | (uint)y;

        // 8-connected flood from the player's tile by CanStep, bounded by
        // the sweep square; blocked neighbours form the frontier
        void RecomputeReachability(Vector3Int start, int sweep)
        {
            _reachable.Clear();
            _frontier.Clear();
            _reachFlood.Clear();
            // z is narrowed to sbyte, so only values in -128..127 carry through unchanged.
            var startTile = new Point3D(start.x, start.y, (sbyte)start.z);
            _reachable.Add(TileKey(start.x, start.y));
            _reachFlood.Enqueue(startTile);
            while (_reachFlood.Count > 0)
            {
                var cur = _reachFlood.Dequeue();
                for (int dir = 0; dir < 8; dir++)
                {
                    var direction = (Direction)(byte)dir;
                    int nx = cur.X + direction.DeltaX();
                    int ny = cur.Y + direction.DeltaY();
                    // Tiles outside the sweep square are neither reachable nor frontier.
                    if (Mathf.Abs(nx - start.x) > sweep || Mathf.Abs(ny - start.y) > sweep) continue;
                    long key = TileKey(nx, ny);
                    if (PredictionMap.CanStep(cur, direction, out var next))
                    {
                        // Add returns false for a tile already reached, so each tile is queued at
                        // most once and the flood ends.
                        if (_reachable.Add(key)) _reachFlood.Enqueue(next);
                    }
                    else _frontier.Add(key);
                }
            }
            // A tile blocked from one side may be reached from another. Such tiles are removed so
            // the frontier holds only unreachable tiles.
            _frontier.ExceptWith(_reachable);
        }

        // takes a marker from the pool (growing it as needed) and queues
        // its placement
        void PlaceMarker(int x, int y)
        {
            SpriteRenderer sr;
            if (_markersUsed < _markers.Count)
            {
                sr = _markers[_markersUsed];
                // A pooled marker that was destroyed is replaced in the same slot.
                if (sr == null) _markers[_markersUsed] = sr = NewMarker();
            }
            else
            {
                sr = NewMarker();
                _markers.Add(sr);
            }
            _markersUsed++;
            _active.Add((sr, x, y));
            if (!sr.gameObject.activeSelf) sr.gameObject.SetActive(true);
        }

        // positions the self marker and the active tile markers at the
        // player's visual z
        void RepositionMarkers()
        {
            var map = MapRenderer.Instance;
            var local = NetworkClient.localPlayer;
            var mobile = local != null ? local.GetComponent<NetworkMobile>() : null;
            if (map == null || mobile == null || !map.Built)
            {
                if (_selfMarker != null && _selfMarker.gameObject.activeSelf)
                    _selfMarker.gameObject.SetActive(false);
                return;
            }
            var view = local.GetComponent<MobileView>();
            // Falls back to the tile z while there is no MobileView.
            float visualZ = view != null ? view.VisualZ : mobile.tile.z;
            // the self marker is optional and can be limited to when the
            // player is obscured
            bool showSelf = UISettings.SelfTileMarker
                && (!UISettings.SelfTileMarkerOnlyObscured || SelfObscured());
            if (showSelf && _selfMarker == null)
            {
                _selfMarker = NewMarker();
                _selfMarker.color = new Color(0.25f, 0.9f, 0.3f, 0.9f);
            }
            if (_selfMarker != null)
            {
                if (_selfMarker.gameObject.activeSelf != showSelf)
                    _selfMarker.gameObject.SetActive(showSelf);
                if (showSelf)
                {
                    var p = view != null ? view.transform.position : MarkerPos(map, mobile.tile.x, mobile.tile.y, visualZ, mobile.tile.z);
                    _selfMarker.transform.position = new Vector3(p.x,
                        p.y,
                        map.ZDepthF(MapRenderer.OrderKey(mobile.tile.x, mobile.tile.y, mobile.tile.z, 3)) - 0.001f);
                }
            }
            foreach (var entry in _active)
            {
                if (entry.sr != null)
                    entry.sr.transform.position = MarkerPos(map, entry.x, entry.y, visualZ, mobile.tile.z);
            }
        }

        // 4 units per z level
        static Vector3 MarkerPos(MapRenderer map, int x, int y, float visualZ, int keyZ)
        {
            // A visual z of 10 raises the marker by 40 units.
            return new Vector3(MapRenderer.IsoX(x, y),
                -(MapRenderer.IsoYDown(x, y) + 22) + visualZ * 4f,
                map.ZDepthF(MapRenderer.OrderKey(x, y, keyZ, 3)) - 0.001f);
        }

        SpriteRenderer NewMarker()
        {
            return NewTileOutline(transform, new Color(0.9f, 0.15f, 0.1f, 0.85f), "blocked_tile");
        }

        // shared tile-outline construction, also used outside this class
        public static SpriteRenderer NewTileOutline(Transform parent, Color color, string name = "tile_outline")
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = MarkerSprite();
            sr.color = color;
            // sortingOrder is a 16-bit value, so it stays within -32768..32767.
            sr.sortingOrder = 30000;
            MapRenderer.MakeOverlay(sr);
            // Outlines start inactive. PlaceMarker or the caller activates them.
            go.SetActive(false);
            return sr;
        }

        // shared tile-outline anchor for a tile at the given z
        public static Vector3 TileOutlinePos(MapRenderer map, int x, int y, int z)
        {
            return MarkerPos(map, x, y, z, z);
        }

        // 44x44 diamond outline, white, tinted per use
        static Sprite _markerSprite;
        static Sprite MarkerSprite()
        {
            if (_markerSprite != null) return _markerSprite;
            const int w = 44;
            const int h = 44;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture out of saved scenes and out of unused-asset
            // unloading, so the cached sprite stays valid.
            tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color32[w * h];
            var white = new Color32(255, 255, 255, 255);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // rim of the diamond, 3 px wide
                    int d = Mathf.Abs(x - 22) + Mathf.Abs(y - 22);
                    // d runs 20..22, giving a rim 3 px wide that touches the texture's edges at
                    // the diamond's points.
                    if (d <= 22 && d >= 20) px[y * w + x] = white;
                }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            // At 1 pixel per unit the sprite spans 44 x 44 world units.
            _markerSprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 1f);
            return _markerSprite;
        }

        // the local player's body sprite; drives the circle center and the
        // foliage overlap test
        static SpriteRenderer LocalBody()
        {
            var local = NetworkClient.localPlayer;
            if (local == null) return null;
            if (!local.TryGetComponent<MobileView>(out var view)) return null;
            return view.Renderer; // null until the body sprite arrives
        }

        /// <summary>
        /// Compares x and y only. Edges that just touch count as overlapping.
        /// </summary>
        static bool Overlaps(Bounds a, Bounds b)
        {
            return Mathf.Abs(a.center.x - b.center.x) <= a.extents.x + b.extents.x
                && Mathf.Abs(a.center.y - b.center.y) <= a.extents.y + b.extents.y;
        }

        void Restore()
        {
            foreach (var kv in _faded)
            {
                // Dead statics are skipped. Their entries are still cleared below.
                if (kv.Key.Alive)
                {
                    kv.Key.color = kv.Value;
                    kv.Key.EndFade();
                }
            }
            _faded.Clear();
            foreach (var q in _maskedLand) q.SetMasked(false);
            _maskedLand.Clear();
            _roofTargets.Clear();
            _circle.Clear();
            // Reset so the next Update with a player recomputes everything.
            _lastTile = new Vector3Int(int.MinValue, 0, 0); // force recompute next time
            _cut = int.MaxValue;
            _groundCut = int.MaxValue;
            StoreyCut = int.MaxValue;
            _noDrawRoofs = false;
            // markers go hidden and the flood cache is reset
            _active.Clear();
            _floodedFrom = new Vector3Int(int.MinValue, 0, 0);
            _floodedSweep = -1;
            foreach (var sr in _markers)
                if (sr != null && sr.gameObject.activeSelf) sr.gameObject.SetActive(false);
        }

        /// <summary>
        /// Disabling the component puts every faded static and masked land quad back.
        /// </summary>
        void OnDisable() { Restore(); }
    }
}

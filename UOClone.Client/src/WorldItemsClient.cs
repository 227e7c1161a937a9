/*
 * Keeps the client's copy of ground items and draws each one as a sprite. Network handlers, bound
 * in Update once the client is active, feed sector batches, single adds and removals through
 * Upsert and Forget, which keep the item data and the view objects keyed by serial. Depth comes
 * from MapRenderer's order key and is recomputed whenever the renderer rebases. Drag hiding, the
 * hover highlight and the deposit ring only change the existing views and add child overlays to
 * them. When the client goes inactive, all views and records are thrown away so the next
 * connection starts empty.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UOClone.Server;

namespace UOClone.Client
{
    /// <summary>
    /// Draws the ground items streamed by the interest manager. Each one is an
    /// art sprite sorted like everything in this world: back-to-front on y/x,
    /// then above the tile it sits on.
    /// </summary>
    public sealed class WorldItemsClient : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component, so a
        /// newer instance is never unset by an older one.
        /// </summary>
        public static WorldItemsClient Instance { get; private set; }

        /// <summary>
        /// Item data by serial. An item can be here without an entry in _views when no sprite could
        /// be found for its art.
        /// </summary>
        private readonly Dictionary<uint, WorldItemData> _items = new Dictionary<uint, WorldItemData>();
        private readonly Dictionary<uint, GameObject> _views = new Dictionary<uint, GameObject>();
        // Last graphic seen, per door: a different one next time is a toggle.
        private readonly Dictionary<uint, ushort> _doorGraphics = new Dictionary<uint, ushort>();
        /// <summary>
        /// True while the message handlers are registered for the current connection; reset on
        /// disconnect so a later connection registers them again.
        /// </summary>
        private bool _handlersBound;
        private bool _rebaseBound;

        /// <summary>
        /// Serials of the carried item, the drop target and the hovered item, with 0 meaning none.
        /// </summary>
        private uint _dragged;
        private uint _deposited;
        private GameObject _depositGo;
        private uint _highlighted;
        private GameObject _highlightGo;
        /// <summary>
        /// The source sprite the current hover outline was cut from; LateUpdate compares against it
        /// to tell when to rebuild the outline.
        /// </summary>
        private Sprite _highlightBuiltFrom;

        private void Awake() { Instance = this; }

        private void Update()
        {
            // ReplaceHandler is used so that registering again on a new connection overwrites the
            // earlier handlers rather than adding to them.
            if (NetworkClient.active && !_handlersBound)
            {
                NetworkClient.ReplaceHandler<SectorItemsMsg>(OnSectorItems);
                NetworkClient.ReplaceHandler<WorldItemAddMsg>(OnItemAdd);
                NetworkClient.ReplaceHandler<WorldItemRemoveMsg>(OnItemRemove);
                NetworkClient.ReplaceHandler<WorldItemsRemoveMsg>(OnItemsRemove);
                _handlersBound = true;
            }
            // MapRenderer may not exist yet on the first frames, so the subscription is retried
            // each frame until it succeeds, and only then once.
            if (!_rebaseBound && MapRenderer.Instance != null)
            {
                MapRenderer.Instance.Rebased += RefreshDepths;
                _rebaseBound = true;
            }
            // This runs after the binding check, so a frame with the client inactive drops every
            // item and door record seen on the previous connection.
            if (!NetworkClient.active && _handlersBound)
            {
                _handlersBound = false;
                foreach (var view in _views.Values) Destroy(view);
                _views.Clear();
                _items.Clear();
                _doorGraphics.Clear();
            }
        }

        private void OnDestroy()
        {
            if (_rebaseBound && MapRenderer.Instance != null)
                MapRenderer.Instance.Rebased -= RefreshDepths;
            if (Instance == this) Instance = null;
        }

        /// <summary>The origin moved; every depth already written is now out
        /// of date.</summary>
        private void RefreshDepths()
        {
            // Only z is rewritten; x and y stay as Upsert set them. Views that were destroyed or
            // have no item record are skipped.
            foreach (var kvp in _views)
            {
                if (kvp.Value == null || !_items.TryGetValue(kvp.Key, out var item)) continue;
                var pos = kvp.Value.transform.localPosition;
                kvp.Value.transform.localPosition = new Vector3(pos.x, pos.y,
                    MapRenderer.Instance.ZDepth(MapRenderer.OrderKey(item.x, item.y,
                        MapRenderer.Instance.ItemPriority(item.graphic, item.z), 2)));
            }
        }

        private void OnSectorItems(SectorItemsMsg msg)
        {
            foreach (var item in msg.items)
            {
                // A sector batch only records door graphics and plays no sound, so the first
                // sighting sets the baseline that later adds compare against.
                if (item.graphic >= 1701 && item.graphic <= 1716) _doorGraphics[item.serial] = item.graphic;
                Upsert(item);
            }
        }

        private void OnItemAdd(WorldItemAddMsg msg)
        {
            // Must run before Upsert so it still sees the previous graphic: the sound plays only
            // when an earlier graphic is known and differs.
            DoorCreak(msg.item);
            Upsert(msg.item);
            RoofFade.MarkDirty();
        }

        private void DoorCreak(WorldItemData item)
        {
            if (item.graphic < 1701 || item.graphic > 1716) return;
            if (_doorGraphics.TryGetValue(item.serial, out var before) && before != item.graphic)
                SoundPlayer.Instance.PlayAt((item.graphic - 1701) % 2 == 1 ? 234 : 241, item.x, item.y, UISettings.EffectVolume.Value);
            _doorGraphics[item.serial] = item.graphic;
        }

        private static ushort ArtFor(WorldItemData item)
        {
            return ItemArt.For(item.graphic, item.amount);
        }

        private void OnItemRemove(WorldItemRemoveMsg msg)
        {
            Forget(msg.serial);
            RoofFade.MarkDirty();
        }

        private void OnItemsRemove(WorldItemsRemoveMsg msg)
        {
            if (msg.serials == null) return;
            foreach (var serial in msg.serials)
            {
                Forget(serial);
                // Walking into range again is the first sighting; anything left
                // here would play the other door's sound the next time one of
                // them changed.
                _doorGraphics.Remove(serial);
            }
            RoofFade.MarkDirty();
        }

        /// <summary>
        /// Removes both the record and its view; an unknown serial does nothing.
        /// </summary>
        private void Forget(uint serial)
        {
            _items.Remove(serial);
            if (_views.TryGetValue(serial, out var view))
            {
                Destroy(view);
                _views.Remove(serial);
            }
        }

        public IEnumerable<WorldItemData> AllItems => _items.Values;

        public bool IsItemVisible(uint serial)
        {
            // Counts as visible only with a live view whose renderer is enabled (not hidden by
            // dragging) and whose alpha is at least 0.05, the same cut-off PickAt uses.
            return _views.TryGetValue(serial, out var go) && go != null
                && go.TryGetComponent<SpriteRenderer>(out var sr) && sr.enabled && sr.color.a >= 0.05f;
        }

        public IEnumerable<(WorldItemData item, SpriteRenderer sprite)> ItemViews()
        {
            foreach (var kvp in _views)
            {
                if (kvp.Value == null || !_items.TryGetValue(kvp.Key, out var item)) continue;
                var sr = kvp.Value.GetComponent<SpriteRenderer>();
                if (sr != null) yield return (item, sr);
            }
        }

        /// <summary>
        /// Only items with nonzero notoriety and a non-empty name are yielded.
        /// </summary>
        public IEnumerable<WorldItemData> Labelled
        {
            get
            {
                foreach (var item in _items.Values)
                    if (item.notoriety != 0 && !string.IsNullOrEmpty(item.name)) yield return item;
            }
        }

        /// <summary>
        /// Every update rebuilds the view from scratch: the old object is destroyed and a new one
        /// made, so overlays parented to it go away with it.
        /// </summary>
        private void Upsert(WorldItemData item)
        {
            _items[item.serial] = item;
            if (_views.TryGetValue(item.serial, out var old))
            {
                Destroy(old);
                _views.Remove(item.serial);
            }

            var art = ArtFor(item);
            Sprite sprite = ItemArt.SpriteFor(MapRenderer.Instance?.GetStaticSprite(art), item.graphic, item.amount);
            // With no sprite the item stays in _items but has no view, so picking, outlines and
            // visibility checks ignore it.
            if (sprite == null) return;

            var go = new GameObject($"item_{item.serial}_{item.graphic:x4}");
            // The isometric pivot at its world position: no baked pitch, no
            // camera rotation, depth through Z.
            go.transform.SetParent(transform, false);
            // Each z step lifts the sprite 4 units and 44 more is taken off the iso row position;
            // an item at z = 10 sits 40 units above the same tile at z = 0.
            go.transform.localPosition = new Vector3(
                MapRenderer.IsoX(item.x, item.y),
                -(MapRenderer.IsoYDown(item.x, item.y) + 44) + item.z * 4,
                MapRenderer.Instance.ZDepth(MapRenderer.OrderKey(item.x, item.y,
                    MapRenderer.Instance.ItemPriority(item.graphic, item.z), 2)));

            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            if (item.hue != 0)
            {
                // A hue material is used when MapRenderer supplies one; otherwise a sprite
                // re-coloured with the hue takes its place, and if neither exists the item keeps
                // its unhued look.
                Material mat = MapRenderer.Instance.HuedMaterial(item.hue, MapRenderer.Instance.IsPartialHue(art));
                if (mat != null) sr.sharedMaterial = mat;
                else
                {
                    var recolored = ItemArt.SpriteFor(MapRenderer.Instance.GetStaticSprite(art, item.hue), item.graphic, item.amount);
                    if (recolored != null) sr.sprite = recolored;
                }
            }

            MapRenderer.Instance.RegisterAnimated(art, sr);

            _views[item.serial] = go;
        }

        /// <summary>Picks the topmost item sprite under a point.</summary>
        public uint PickAt(Vector2 worldPoint)
        {
            // The view with the smallest world z among those hit wins. Sprites with alpha under
            // 0.05 are passed over, and 0 comes back when nothing is hit.
            float best = float.MaxValue;
            uint bestSerial = 0;
            foreach (var kvp in _views)
            {
                var sr = kvp.Value.GetComponent<SpriteRenderer>();
                if (sr == null || sr.sprite == null || !MobileView.SpriteHit(sr, worldPoint, 8)) continue;
                if (sr.color.a < 0.05f) continue;
                float z = kvp.Value.transform.position.z;
                if (z < best) { best = z; bestSerial = kvp.Key; }
            }
            return bestSerial;
        }

        /// <summary>Hides the dragged item's sprite while it is carried and
        /// shows the previous one again.</summary>
        public void SetDragged(uint serial)
        {
            // Restores the previously carried item before hiding the new one; passing 0 just shows
            // the last one again, since Show ignores serial 0.
            if (_dragged == serial) return;
            Show(_dragged, true);
            _dragged = serial;
            Show(_dragged, false);
        }

        private void Show(uint serial, bool visible)
        {
            if (serial == 0 || !_views.TryGetValue(serial, out var go) || go == null) return;
            var sr = go.GetComponent<SpriteRenderer>();
            if (sr != null) sr.enabled = visible;
        }

        /// <summary>Gold outline on the item under the cursor.</summary>
        public void SetHighlight(uint serial)
        {
            // Repeated calls for the same serial do nothing while its outline still exists, but
            // once the view has been rebuilt by Upsert the outline is made again.
            if (serial == _highlighted && _highlightGo != null) return;
            _highlighted = serial;
            if (_highlightGo != null) Destroy(_highlightGo);
            _highlightGo = null;
            if (serial == 0 || !_views.TryGetValue(serial, out var go) || go == null) return;
            var art = go.GetComponent<SpriteRenderer>();
            if (art == null || art.sprite == null) return;
            _highlightGo = new GameObject("hover");
            _highlightGo.transform.SetParent(go.transform, false);
            var sr = _highlightGo.AddComponent<SpriteRenderer>();
            // Thickness is rounded and kept at least 1 pixel: a setting of 0.4 rounds to 0 and
            // becomes 1.
            int px = Mathf.Max(1, Mathf.RoundToInt(UISettings.OutlineThickness.Value));
            sr.sprite = MobileView.OutlineSprite(art.sprite, px, false);
            _highlightBuiltFrom = art.sprite;
            sr.color = new Color(1f, 0.84f, 0.25f);
            // 29999 against the deposit ring's 29998 puts the gold outline above the green one
            // when both sit on the same item.
            sr.sortingOrder = 29999;
            MapRenderer.MakeOverlay(sr);
            // Small local z offsets keep the overlays just behind their parent sprite, with the
            // deposit ring 0.0001 further back than the highlight.
            _highlightGo.transform.localPosition = new Vector3(0f, 0f, 0.0005f);
        }

        /// <summary>Green outline on the visible item a drop would land on.</summary>
        public void SetDepositRing(uint serial)
        {
            if (serial == _deposited && _depositGo != null) return;
            _deposited = serial;
            if (_depositGo != null) Destroy(_depositGo);
            _depositGo = null;
            // Unlike the highlight, the ring needs the item to pass IsItemVisible, so a hidden or
            // nearly transparent item gets no ring.
            if (serial == 0 || !IsItemVisible(serial) || !_views.TryGetValue(serial, out var go) || go == null) return;
            var art = go.GetComponent<SpriteRenderer>();
            if (art == null || art.sprite == null) return;
            _depositGo = new GameObject("deposit");
            _depositGo.transform.SetParent(go.transform, false);
            var sr = _depositGo.AddComponent<SpriteRenderer>();
            int px = Mathf.Max(1, Mathf.RoundToInt(UISettings.OutlineThickness.Value));
            sr.sprite = MobileView.OutlineSprite(art.sprite, px, false);
            sr.color = new Color(0.36f, 0.84f, 0.55f);
            sr.sortingOrder = 29998;
            MapRenderer.MakeOverlay(sr);
            _depositGo.transform.localPosition = new Vector3(0f, 0f, 0.0006f);
        }

        public uint HighlightedSerial => _highlighted;

        /// <summary>Re-crops only when the source art itself changes (a door
        /// swinging open swaps the graphic).</summary>
        private void LateUpdate()
        {
            // Only the hover outline is kept in step with its source sprite here; the deposit ring
            // is never rebuilt.
            if (_highlightGo == null) return;
            var parent = _highlightGo.transform.parent;
            var src = parent != null ? parent.GetComponent<SpriteRenderer>() : null;
            var ov = _highlightGo.GetComponent<SpriteRenderer>();
            if (src == null || src.sprite == null || ov == null) return;
            if (src.sprite != _highlightBuiltFrom)
            {
                int px = Mathf.Max(1, Mathf.RoundToInt(UISettings.OutlineThickness.Value));
                ov.sprite = MobileView.OutlineSprite(src.sprite, px, false);
                _highlightBuiltFrom = src.sprite;
            }
        }

        public bool TryGet(uint serial, out WorldItemData item)
        {
            return _items.TryGetValue(serial, out item);
        }

        public string DebugOpenNearestCorpse()
        {
            var local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<NetworkMobile>() : null;
            if (local == null) return "no local player";
            uint nearest = 0;
            int best = int.MaxValue;
            foreach (var kvp in _items)
            {
                if (!kvp.Value.isContainer) continue;
                // Distance is the larger of the x and y tile differences, so diagonal steps count
                // as one; on ties the first item found is kept.
                int dist = Mathf.Max(Mathf.Abs(kvp.Value.x - local.tile.x), Mathf.Abs(kvp.Value.y - local.tile.y));
                if (dist < best) { best = dist; nearest = kvp.Key; }
            }
            // A serial of 0 doubles as the "nothing found" marker for both debug searches.
            if (nearest == 0) return "no containers on the ground";
            NetworkClient.Send(new OpenContainerMsg { serial = nearest });
            return $"opening container {nearest} at distance {best}";
        }

        public string DebugPickNearest()
        {
            var local = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<NetworkMobile>() : null;
            if (local == null) return "no local player";
            uint nearest = 0;
            int best = int.MaxValue;
            foreach (var kvp in _items)
            {
                int dist = Mathf.Max(Mathf.Abs(kvp.Value.x - local.tile.x), Mathf.Abs(kvp.Value.y - local.tile.y));
                if (dist < best) { best = dist; nearest = kvp.Key; }
            }
            if (nearest == 0) return "no items";
            NetworkClient.Send(new PickUpRequestMsg { serial = nearest });
            return $"requested pickup of {nearest} at distance {best}";
        }
    }
}

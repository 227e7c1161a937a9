using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UOClone.Server;
using UOClone.Shared;
using UOClone.UOData;

namespace UOClone.Client
{
    /// <summary>
    /// Renders a Mirror-spawned mobile as an iso sprite, interpolating between the
    /// discrete tile steps the server syncs, with its worn equipment layered on top.
    /// </summary>
    [RequireComponent(typeof(NetworkMobile))]
    public sealed class MobileView : NetworkBehaviour
    {
        private const int MapRadiusBlocks = 10;   // 20×20 blocks around the observer
        private const int MobileSubOrder = 3;
        private NetworkMobile _net;
        private SpriteRenderer _sprite;
        private Transform _barRoot;
        private SpriteRenderer _barFg;
        private Vector2 _fromIso, _toIso;
        /// <summary>Depth keys of the step's start and destination poses, carried through
        /// the lerp so the body's Z steps with its own walk.</summary>
        private float _fromKey, _toKey;
        /// <summary>Interpolated position key at the instant the current segment began.</summary>
        private float _fromPositionKey;
        private float _fromZ, _toZ;
        private float _stepStart;
        private const float MovingGrace = 1.35f;
        private const float MovingGraceFloor = 0.08f;
        private bool _stepPending;
        private float _observed;
        private float _stepDuration;
        /// <summary>
        /// Time the current segment's step arrived. While steps keep arriving within the
        /// step duration (plus grace) the walk animation plays; otherwise the idle pose is used.
        /// </summary>
        private float _lastStepArrival;
        private bool _highlighted;
        private SpriteRenderer _capsule;
        /// <summary>The current action's sprite frames.</summary>
        private Sprite[] _clip;
        private float _frameTime;
        private int _frame;
        private bool _stepRunning = true;
        private int _clipAction = -1, _clipDirection = -1, _clipHue = -1;

        private readonly List<WornPiece> _wornPieces = new();
        private readonly Dictionary<Layer, ushort> _wornGraphics = new();
        private int _labelBody = -1;
        private float _labelTop;

        /// <summary>Debug: if not -1, forces this facing (0..7), ignoring the server's.</summary>
        public int FacingOverride = -1;

        /// <summary>If not -1, a locally set war mode (0/1) used until the replicated state matches it.</summary>
        public int WarModeOverride = -1;

        /// <summary>When set, steps are driven by local prediction instead of replicated tile changes.</summary>
        public bool PredictionDriven;

        private static readonly List<MobileView> Visible = new();
        private static readonly HashSet<int> FramelessAnimIds = new();
        private static readonly System.Func<ushort, int> AnimIdOf = graphic => MapRenderer.Instance.StaticData(graphic).AnimId;

        public static IReadOnlyList<MobileView> All => Visible;

        /// <summary>Height of the sprite's top above the mobile's anchor, for the name label;
        /// 52 until a sprite has been measured for the current body.</summary>
        public float LabelTop
        {
            get
            {
                if (_net.body != _labelBody)
                {
                    _labelBody = _net.body;
                    _labelTop = 0f;
                }
                if (_sprite != null && _sprite.sprite != null)
                    _labelTop = Mathf.Max(_labelTop, _sprite.bounds.max.y - transform.position.y);
                // This returns 52 until a sprite taller than the anchor has been measured.
                return _labelTop > 0f ? _labelTop : 52f;
            }
        }

        public bool Highlighted => _highlighted;

        /// <summary>
        /// Syncs equipment sprite children with the replicated worn list. Rebuilt on a
        /// change only.
        /// </summary>
        private void EnsureWorn()
        {
            // This is a reference comparison with the last applied string, not a content
            // comparison. Any newly synced string triggers a rebuild, but re-reading the same
            // instance costs nothing.
            if (ReferenceEquals(_wornApplied, _net.worn))
                return;
            RebuildWorn();
        }

        /// <summary>War-mode standing pose: the two-handed stance when a two-handed weapon
        /// (and no one-handed one) is worn and its animation asks for it.</summary>
        private AnimFile.AnimAction WarStanceFor()
        {
            if (_wornGraphics.ContainsKey(Layer.OneHanded) || !_wornGraphics.TryGetValue(Layer.TwoHanded, out ushort weapon))
                return AnimFile.AnimAction.WarStand;
            return AnimationGroups.IsTwoHandedStance(AnimIdOf(weapon)) ? AnimFile.AnimAction.WarStandTwoHanded : AnimFile.AnimAction.WarStand;
        }

        /// <summary>
        /// Rebuilds one child sprite per worn item from the serialized "graphic,layer,hue"
        /// list. The mount uses its mount body's animation, every other layer its item's
        /// animation; items without animation are tracked but not drawn.
        /// </summary>
        private void RebuildWorn()
        {
            // The string is recorded before the early return, so an empty list or a missing
            // renderer doesn't retry every frame.
            _wornApplied = _net.worn;
            foreach (WornPiece old in _wornPieces)
            {
                if (old.Sr != null)
                    Destroy(old.Sr.gameObject);
                if (old.Outline != null)
                    Destroy(old.Outline.gameObject);
            }
            _wornPieces.Clear();
            _wornGraphics.Clear();
            if (string.IsNullOrEmpty(_wornApplied) || MapRenderer.Instance == null)
                return;

            foreach (string entry in _wornApplied.Split(';'))
            {
                string[] tok = entry.Split(',');
                // Malformed entries, including the empty one a trailing ';' produces, are skipped
                // silently.
                if (tok.Length != 3
                    || !ushort.TryParse(tok[0], out ushort graphic)
                    || !byte.TryParse(tok[1], out byte layer)
                    || !ushort.TryParse(tok[2], out ushort hue))
                    continue;
                // A mount is drawn with a body animation derived from its item graphic. Every
                // other layer uses its item's tile-data animation.
                int animId = (Layer)layer == Layer.Mount
                    ? EquipmentLayers.MountAnimBody(graphic)
                    : MapRenderer.Instance.StaticData(graphic).AnimId;
                var piece = new WornPiece { Layer = (Layer)layer, Graphic = graphic, Hue = hue, AnimId = animId };
                // A later entry on the same layer overwrites the graphic looked up here, but both
                // pieces stay in the list.
                _wornGraphics[piece.Layer] = graphic;
                _wornPieces.Add(piece);
                // Pieces with no animation stay in the lookup and list. They still count for
                // covering rules, the armed check and the war stance, but get no renderer.
                if (animId == 0)
                    continue;

                var go = new GameObject($"worn_{(int)piece.Layer}_{graphic:x4}");
                go.transform.SetParent(_sprite.transform, false);
                piece.Sr = go.AddComponent<SpriteRenderer>();   // depth set per frame, in UpdateWorn
                if (hue != 0)
                {
                    Material m = MapRenderer.Instance.HuedMaterial(hue, MapRenderer.Instance.IsPartialHue(graphic));
                    if (m != null)
                        piece.Sr.sharedMaterial = m;
                }
            }
        }

        /// <summary>
        /// Draws each worn piece with the body's current action, direction and frame. The
        /// mount plays its own walk/run/stand group; other layers fall back to the peace
        /// equivalent when their animation lacks the pose, and stack in the facing's layer order.
        /// </summary>
        private void UpdateWorn(int body, int action, int direction, int frame, AnimFile.AnimAction want)
        {
            EnsureWorn();
            if (_wornPieces.Count == 0)
                return;
            bool human = AnimFile.IsHumanBody(body) && _clip != null;
            Layer[] order = EquipmentLayers.OrderFor(direction);
            foreach (WornPiece piece in _wornPieces)
            {
                if (piece.Sr == null)
                    continue;
                // Equipment is drawn only on human bodies with a loaded clip. A piece hidden under
                // another worn layer is switched off rather than destroyed.
                bool draw = human && !EquipmentLayers.IsCovered(_wornGraphics, piece.Layer, AnimIdOf);
                int pieceAction = action;
                float pieceDepth = 0f;
                if (piece.Layer == Layer.Mount)
                {
                    int mountAnimId = piece.AnimId;
                    AnimFile.AnimAction act = want switch
                    {
                        AnimFile.AnimAction.Walk or AnimFile.AnimAction.WarWalk
                            or AnimFile.AnimAction.ArmedWalk or AnimFile.AnimAction.RideWalk => AnimFile.AnimAction.Walk,
                        AnimFile.AnimAction.Run or AnimFile.AnimAction.ArmedRun
                            or AnimFile.AnimAction.RideRun => AnimFile.AnimAction.Run,
                        _ => AnimFile.AnimAction.Stand,
                    };
                    // The mount sits just behind the rider's body.
                    pieceAction = AnimFile.GroupFor(mountAnimId, act);
                    // A positive depth puts the mount behind the body. Other layers take negative
                    // depths and sit in front.
                    pieceDepth = WornLayerPitch;
                }
                else if (!MapRenderer.Instance.HasAnimation(piece.AnimId, pieceAction))
                {
                    // No clip for this pose: use its peace-mode equivalent.
                    pieceAction = AnimationGroups.PeaceEquivalent(pieceAction);
                }
                Sprite[] clip = null;
                if (draw)
                {
                    clip = MapRenderer.Instance.GetAnimation(piece.AnimId, pieceAction, direction);
                    if (clip == null || clip.Length == 0)
                    {
                        draw = false;   // no frames for this piece
                        // This logs only once per animation id, not once per frame.
                        if (FramelessAnimIds.Add(piece.AnimId))
                            Debug.Log($"MobileView: no frames for equipment anim 0x{piece.AnimId:X} "
                                      + $"(item 0x{piece.Graphic:X4}); layer skipped");
                    }
                }
                if (piece.Sr.gameObject.activeSelf != draw)
                    piece.Sr.gameObject.SetActive(draw);
                if (!draw)
                {
                    if (piece.Outline != null && piece.Outline.gameObject.activeSelf)
                        piece.Outline.gameObject.SetActive(false);
                    continue;
                }
                // The body's frame index wraps into this piece's clip length, since equipment
                // clips can be shorter than the body's.
                piece.Sr.sprite = clip[frame % clip.Length];
                // The body's own tint (hidden, dead) reaches the equipment too.
                piece.Sr.color = _sprite.color;
                // In front of the body, in the layer order of the current facing.
                if (piece.Layer != Layer.Mount)
                    pieceDepth = -(System.Array.IndexOf(order, piece.Layer) + 1) * WornLayerPitch;
                piece.Sr.transform.localPosition = new Vector3(0f, 0f, pieceDepth);
                UpdateWornOutline(piece);
            }
        }

        /// <summary>The hover outline, per equipment sprite.</summary>
        private void UpdateWornOutline(WornPiece piece)
        {
            if (!_highlighted || piece.Sr.sprite == null)
            {
                if (piece.Outline != null && piece.Outline.gameObject.activeSelf)
                    piece.Outline.gameObject.SetActive(false);
                return;
            }
            if (piece.Outline == null)
            {
                var go = new GameObject("hover");
                go.transform.SetParent(_sprite.transform, false);
                piece.Outline = go.AddComponent<SpriteRenderer>();
            }
            if (!piece.Outline.gameObject.activeSelf)
                piece.Outline.gameObject.SetActive(true);
            piece.Outline.color = _net.vendor != 0 ? NameLabels.VendorColor : NameLabels.ColorOf((Notoriety)_net.notoriety);
            int thickness = Mathf.Max(1, Mathf.RoundToInt(UISettings.OutlineThickness.Value));
            piece.Outline.sprite = OutlineSprite(piece.Sr.sprite, thickness);
            // The ring sits just behind the body. The mount's ring at 0.00053 sits a little
            // further back, behind the body's ring.
            piece.Outline.transform.localPosition = new Vector3(0, 0, 0.0005f);
        }

        /// <summary>The pose's ground cast — the body's current sprite drawn with the shadow
        /// shader just behind it; hidden while dead, hidden or storey-hidden. The material is
        /// created once and shared.</summary>
        private void UpdateShadow()
        {
            // The shadow needs a loaded clip, not just the placeholder sprite.
            bool want = _sprite != null && _sprite.sprite != null && _clip != null && !_net.dead && !_net.hidden && !StoreyHidden;
            if (_shadow == null)
            {
                if (!want)
                    return;
                if (_shadowMaterial == null)
                {
                    Shader shader = Resources.Load<Shader>("UOShadowSprite");
                    // This returns before creating anything, so the load is retried on each later
                    // call.
                    if (shader == null)
                        return;   // builds without the shader asset have no shadow
                    _shadowMaterial = new Material(shader);
                }
                var go = new GameObject("shadow");
                go.transform.SetParent(_sprite.transform, false);
                go.transform.localPosition = new Vector3(0f, 0f, ShadowDepthOffset);
                _shadow = go.AddComponent<SpriteRenderer>();
                _shadow.sharedMaterial = _shadowMaterial;
                _shadow.color = new Color(0f, 0f, 0f, 0.4f);
            }
            if (_shadow.gameObject.activeSelf != want)
                _shadow.gameObject.SetActive(want);
            if (want)
                _shadow.sprite = _sprite.sprite;
        }

        /// <summary>Swaps the body's material for the hued one, or back to the original
        /// material when the hue is 0 or no hued material is available.</summary>
        private void ApplyHueMaterial(int hue)
        {
            if (_sprite == null || _appliedHue == hue)
                return;
            // The original material is captured before the first swap, so returning to hue 0
            // restores it.
            if (_unhuedMaterial == null)
                _unhuedMaterial = _sprite.sharedMaterial;
            Material m = hue > 0 ? MapRenderer.Instance.HuedMaterial(hue) : null;
            _sprite.sharedMaterial = m != null ? m : _unhuedMaterial;
            // When no hued material exists, the applied hue is recorded as 0. The next call with
            // the same hue therefore retries instead of being skipped.
            _appliedHue = m != null ? hue : 0;
        }

        /// <summary>The wrapped mobile.</summary>
        public NetworkMobile Net => _net;

        public Sprite AvatarSprite => _sprite != null ? _sprite.sprite : null;

        /// <summary>The body's own renderer, for per-pixel picking (<see cref="SpriteHit"/>).</summary>
        public SpriteRenderer Renderer => _sprite;

        private void Awake()
        {
            _net = GetComponent<NetworkMobile>();
            _net.TileChanged += OnTileChanged;
            _net.DeadChanged += OnDeadChanged;
        }

        public override void OnStartClient()
        {
            var child = new GameObject("avatar");
            child.transform.SetParent(transform, false);
            _sprite = child.AddComponent<SpriteRenderer>();
            _sprite.sprite = PlaceholderAvatar.Get(netId, _net.body);
            OnDeadChanged(_net.dead);
            BuildHealthBar();
            Visible.Add(this);
            _fromIso = _toIso = MapRenderer.StandingIso(_net.tile.x, _net.tile.y, _net.tile.z);
            // All depth keys start at the spawn tile, so the first step interpolates from there.
            _fromKey = _toKey = _fromPositionKey = KeyOf(_net.tile);
            _fromZ = _toZ = _net.tile.z;
            _stepDuration = 0f;
            _stepPending = false;
            _lastStepArrival = 0f;
            SnapToIso();
        }

        public override void OnStartLocalPlayer()
        {
            if (MapRenderer.Instance != null && !MapRenderer.Instance.Built)
            {
                try
                {
                    // Streaming happens once here, before the map is built. Later frames re-stream
                    // from Update only after Built.
                    MapRenderer.Instance.Stream(_net.tile.x, _net.tile.y, MapRadiusBlocks);
                    Debug.Log($"MobileView: map streaming around spawn {_net.tile}");
                }
                catch (System.InvalidOperationException e)
                {
                    // The streaming error is kept for display, and spawning continues without the
                    // map.
                    NetHotkeys.LastError = e.Message;
                    Debug.LogError(e.Message);
                }
            }
            // The player body is what the camera holds on.
            Camera.main?.GetComponent<CameraFollow>()?.SetTarget(transform);
            // Ready to have items streamed in.
            NetworkClient.Send(new ItemsReadyMsg());
            // These messages go every time the local player starts, once per spawn.
            NetworkClient.Send(new SetCastOptionsMsg { moveCancelsCast = UISettings.MoveCancelsCast });
        }

        /// <summary>The topmost mobile under the cursor, nameplate-first. A hidden mobile is
        /// unpickable unless it is the local player.</summary>
        public static MobileView PickAt(Vector2 world)
        {
            // A hit on a nameplate beats any sprite beneath it.
            MobileView plate = NameLabels.PlateAt(world);
            if (plate != null)
                return plate;
            MobileView best = null;
            foreach (MobileView v in Visible)
            {
                if (v == null || v._sprite == null)
                    continue;
                if (!v.HitAnyPart(world))
                    continue;
                // The visibility checks come after the pixel test, so hidden mobiles cost the hit
                // test but never win.
                if (v._net != null && v._net.hidden && !v._net.isLocalPlayer)
                    continue;   // invisible
                if (v.StoreyHidden)
                    continue;   // on a storey above the player
                // Among hit mobiles the one with the smaller Z wins. Smaller Z is drawn nearer the
                // camera here.
                if (best == null || v.transform.position.z < best.transform.position.z)
                    best = v;
            }
            return best;
        }

        /// <summary>True when the world point hits any visible part of this mobile —
        /// its body or any worn item drawn in its child renderers.</summary>
        public bool HitAnyPart(Vector2 world)
        {
            if (_sprite != null && SpriteHit(_sprite, world))
                return true;
            foreach (WornPiece piece in _wornPieces)
                if (piece.Sr != null && piece.Sr.gameObject.activeSelf && piece.Sr.sprite != null
                        && SpriteHit(piece.Sr, world))
                    return true;
            return false;
        }

        /// <summary>
        /// True if the world point lands on an opaque pixel of the rendered sprite. Needs a
        /// readable texture; anything unreadable falls back to the renderer's bounds.
        /// </summary>
        public static bool SpriteHit(SpriteRenderer sr, Vector2 world, byte alphaThreshold = 8)
        {
            Bounds b = sr.bounds;
            if (world.x < b.min.x || world.x > b.max.x || world.y < b.min.y || world.y > b.max.y)
                return false;
            Sprite sprite = sr.sprite;
            if (sprite == null)
                return false;
            Texture2D tex = sprite.texture;
            // An unreadable texture can't be sampled, so a hit inside the bounds counts. Picking
            // then becomes rectangle-based for that sprite.
            if (tex == null || !tex.isReadable)
                return true;
            Rect tr = sprite.textureRect;
            // u and v are the point's 0..1 position inside the world bounds, mapped onto the
            // sprite's rect in the atlas. This assumes the sprite isn't flipped or rotated.
            float u = (world.x - b.min.x) / b.size.x;
            float v = (world.y - b.min.y) / b.size.y;
            // The clamps keep the sample inside the texture when the point lies exactly on the
            // bounds' max edge.
            int px = Mathf.Clamp(Mathf.FloorToInt(tr.x + u * tr.width), 0, tex.width - 1);
            int py = Mathf.Clamp(Mathf.FloorToInt(tr.y + v * tr.height), 0, tex.height - 1);
            // The default threshold of 8 of 255 ignores near-transparent fringe pixels. Scaling
            // alpha by 255 lets the threshold be given in byte units.
            return tex.GetPixel(px, py).a * 255f >= alphaThreshold;
        }

        public void SetHighlighted(bool on)
        {
            if (_highlighted == on)
                return;
            _highlighted = on;
            ApplyTint();
            UpdateCapsule();
        }

        // ---- hover / select outline ----
        // A flat ring around the sprite, drawn behind it in the notoriety colour.

        private void BuildCapsule()
        {
            if (_capsule != null || _sprite == null)
                return;
            var go = new GameObject("hover");
            go.transform.SetParent(_sprite.transform, false);
            _capsule = go.AddComponent<SpriteRenderer>();
            go.SetActive(false);
        }

        private void UpdateCapsule()
        {
            if (_highlighted)
                BuildCapsule();
            Sprite body = _sprite != null ? _sprite.sprite : null;
            bool on = _highlighted && body != null;
            Color colour = _net.vendor != 0 ? NameLabels.VendorColor : NameLabels.ColorOf((Notoriety)_net.notoriety);
            int thickness = Mathf.Max(1, Mathf.RoundToInt(UISettings.OutlineThickness.Value));
            // A mounted mobile's horse gets its own outline.
            UpdateMountOutline(on, colour, thickness);
            if (_capsule == null)
                return;
            if (_capsule.gameObject.activeSelf != on)
                _capsule.gameObject.SetActive(on);
            if (!on)
                return;
            _capsule.color = colour;
            _capsule.sprite = OutlineSprite(body, thickness);   // memoized on the body sprite + thickness
            _capsule.transform.localPosition = new Vector3(0, 0, 0.0005f);
        }

        /// <summary>The mounted horse's own outline, hung behind the body's — the
        /// horse shows around the rider, so the hover outlines what is actually drawn.</summary>
        private void UpdateMountOutline(bool highlighted, Color colour, int thickness)
        {
            Sprite horse = null;
            foreach (WornPiece piece in _wornPieces)
                if (piece.Layer == Layer.Mount)
                {
                    // Only the first mount piece is looked at. If it is inactive, the horse gets
                    // no outline.
                    if (piece.Sr == null || !piece.Sr.gameObject.activeSelf)
                        break;
                    horse = piece.Sr.sprite;
                    break;
                }
            bool on = highlighted && horse != null && _sprite != null;
            if (on && _mountOutline == null)
            {
                var go = new GameObject("hoverMount");
                go.transform.SetParent(_sprite.transform, false);
                _mountOutline = go.AddComponent<SpriteRenderer>();
                go.SetActive(false);
            }
            if (_mountOutline == null)
                return;
            if (_mountOutline.gameObject.activeSelf != on)
                _mountOutline.gameObject.SetActive(on);
            if (!on)
                return;
            _mountOutline.color = colour;
            _mountOutline.sprite = OutlineSprite(horse, thickness);
            _mountOutline.transform.localPosition = new Vector3(0, 0, 0.00053f);
        }

        /// <summary>
        /// A white ring around the sprite, up to <paramref name="t"/> pixels out in every
        /// direction: the background pixels within reach of the body that a flood from the
        /// border reaches. "Not the body" is transparent, or — when
        /// <paramref name="ignoreFlatBlack"/> is set and the frame has colour — the art's flat black.
        /// Memoized per (sprite, thickness, flag), so a repeated hover costs a dictionary hit.
        /// </summary>
        public static Sprite OutlineSprite(Sprite body, int t, bool ignoreFlatBlack = false)
        {
            if (Outlines.TryGetValue((body, t, ignoreFlatBlack), out Sprite cached))
                return cached;
            Rect r = body.rect;
            int w = (int)r.width;
            int h = (int)r.height;
            Color[] src = body.texture.GetPixels((int)r.x, (int)r.y, w, h);   // bottom-up rows, like the output
            // Flat black is treated as background only when the frame has some colour. An
            // all-black frame keeps its black pixels as body, so it still gets a ring.
            bool ignoreBlack = ignoreFlatBlack && HasColour(src);
            var solid = new bool[w * h];
            for (int i = 0; i < src.Length; i++)
                solid[i] = src[i].a > 0.03f && (!ignoreBlack || IsColour(src[i]));

            int pw = w + 2 * t;
            bool Mask(int cx, int cy) => cx >= 0 && cx < w && cy >= 0 && cy < h && solid[cy * w + cx];
            // 1. The background reachable from the border — a flood fill, not a dilation.
            var open = new bool[pw * (h + 2 * t)];
            var stack = new Stack<int>();
            void Seed(int fx, int fy)
            {
                int id = fy * pw + fx;
                if (open[id] || Mask(fx - t, fy - t))
                    return;
                // Each pixel is marked before it is pushed, so no pixel enters the stack twice.
                // The fill stays linear in the padded area.
                open[id] = true;
                stack.Push(id);
            }
            int ph = h + 2 * t;
            // Pixels within t of the body (diagonals included) form the ring.
            var blocked = new bool[pw * ph];
            // This marks every non-body pixel with a body pixel inside the (2t+1)² square around
            // it. That is a square reach, so diagonals count at the full distance t.
            for (int cy = 0; cy < ph; cy++)
                for (int cx = 0; cx < pw; cx++)
                    if (!Mask(cx - t, cy - t))
                        for (int dy = -t; dy <= t; dy++)
                            for (int dx = -t; dx <= t; dx++)
                                if (Mask(cx - t + dx, cy - t + dy))
                                {
                                    blocked[cy * pw + cx] = true;
                                    // Setting dy past its bound, together with the break, leaves
                                    // both inner loops once one body pixel is found.
                                    dy = t + 1;   // out of both loops
                                    break;
                                }
            for (int x = 0; x < pw; x++)
            {
                Seed(x, 0);
                Seed(x, ph - 1);
            }
            for (int y = 0; y < ph; y++)
            {
                Seed(0, y);
                Seed(pw - 1, y);
            }
            // Background far from the body is seeded too, including holes enclosed by the body.
            // Such a hole gets its own inner ring, spreading outward from its far-off pixels. Gaps
            // narrower than about 2t, where every pixel is within reach of the body, have no seed
            // and stay unfilled, so small slits inside the silhouette aren't outlined.
            for (int y = 0; y < ph; y++)
                for (int x = 0; x < pw; x++)
                    if (!blocked[y * pw + x])
                        Seed(x, y);
            // The flood spreads through 4-neighbours only, and only into background pixels. It
            // crosses ring pixels but never body pixels.
            while (stack.Count > 0)
            {
                int id = stack.Pop();
                int cx = id % pw;
                int cy = id / pw;
                if (cx > 0) Seed(cx - 1, cy);
                if (cx < pw - 1) Seed(cx + 1, cy);
                if (cy > 0) Seed(cx, cy - 1);
                if (cy < ph - 1) Seed(cx, cy + 1);
            }
            // 2. The ring: reached background pixels within reach of the body.
            var pixels = new Color32[pw * (h + 2 * t)];
            var white = new Color32(255, 255, 255, 255);
            for (int i = 0; i < pixels.Length; i++)
                if (blocked[i] && open[i])
                    pixels[i] = white;
            var tex = new Texture2D(pw, h + 2 * t, TextureFormat.RGBA32, mipChain: false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            tex.SetPixels32(pixels);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);   // stays readable for SpriteHit picking
            Vector2 pivot = body.pivot;   // the ring sits exactly on the body
            // Worked example: a 10×20 body with pivot (5, 0) and t = 2 gives a 14×24 ring with
            // pivot (7/14, 2/24). That lines up pixel for pixel with the body at one unit per
            // pixel.
            var hull = Sprite.Create(tex, new Rect(0, 0, pw, h + 2 * t), new Vector2((pivot.x + t) / pw, (pivot.y + t) / (h + 2 * t)), pixelsPerUnit: 1);
            // The cache key is the sprite instance, so each animation frame gets its own ring
            // once. The cache entries and textures live for the whole session.
            Outlines[(body, t, ignoreFlatBlack)] = hull;
            return hull;
        }

        // Channels at or below this read as the art's flat black.
        private const float FlatBlack = 1f / 30f;

        private static bool IsColour(Color c) => c.r > FlatBlack || c.g > FlatBlack || c.b > FlatBlack;

        private static bool HasColour(Color[] src)
        {
            foreach (Color c in src)
                if (c.a > 0.03f && IsColour(c))
                    return true;
            return false;
        }

        private static Material _shadowMaterial;
        private const float ShadowDepthOffset = 0.003f;
        private static readonly Dictionary<(Sprite body, int t, bool ignoreFlatBlack), Sprite> Outlines = new();

        /// <summary>The pose's cast, lying behind the body.</summary>
        private SpriteRenderer _shadow;
        /// <summary>Base material before hue, captured once.</summary>
        private Material _unhuedMaterial;
        private int _appliedHue;
        /// <summary>The serialized equipment list the current worn pieces were built from.</summary>
        private string _wornApplied;
        private const float WornLayerPitch = 0.00003f;
        private const int PlayerBody = 400;
        /// <summary>How long one swing animation lasts.</summary>
        private const float AttackSeconds = 0.6f;
        private byte _lastSwing;
        private float _attackUntil;

        /// <summary>Outline of the equipped horse; null until first needed.</summary>
        private SpriteRenderer _mountOutline;

        /// <summary>True for another mobile standing at or above the storey cut. The local
        /// player never counts.</summary>
        public bool StoreyHidden => !isLocalPlayer && _net != null && _net.tile.z >= RoofFade.StoreyCut;

        /// <summary>Dead bodies wash blue (the player's ghost view).</summary>
        private void ApplyTint()
        {
            if (_sprite == null)
                return;
            Color color = _net.dead ? new Color(0.75f, 0.85f, 1f, 0.4f) : Color.white;
            // A hidden mobile is invisible — the local player sees itself faintly.
            if (_net.hidden)
                color.a = isLocalPlayer ? 0.35f : 0f;
            // This applies after the hidden alpha, so even the local player's faint self is
            // cleared. StoreyHidden already excludes the local player.
            if (StoreyHidden)
                color.a = 0f;
            // The highlight brightens each channel (×1.6 + 0.25, capped at 1) and keeps alpha, so
            // a hidden mobile stays invisible when hovered.
            if (_highlighted)
                color = new Color(
                    Mathf.Min(1f, color.r * 1.6f + 0.25f),
                    Mathf.Min(1f, color.g * 1.6f + 0.25f),
                    Mathf.Min(1f, color.b * 1.6f + 0.25f),
                    color.a);
            _sprite.color = color;
        }

        /// <summary>Footstep sounds, alternating between the pair; a running mount gallops.</summary>
        private static readonly int[] FootstepSounds = { 299, 300 };
        private static readonly int[] GallopSounds = { 297, 298 };
        private bool _footstepFlip;

        /// <summary>Plays a step sound at the tile for living, visible humanoid bodies.</summary>
        private void PlayFootstep(Vector3Int at, bool run)
        {
            // Bodies below 400 never play footsteps. An unset animBody is treated as the player
            // body, so it does.
            int effectiveBody = _net.animBody != 0 ? _net.animBody : PlayerBody;
            if (effectiveBody < PlayerBody || _net.dead || _net.hidden)
                return;
            int sound;
            // A running mount alternates the two gallop sounds, and unmounted steps alternate the
            // two footstep sounds. A walking mount always plays one fixed sound and leaves the
            // flip untouched.
            if (_net.mounted && run)
            {
                _footstepFlip = !_footstepFlip;
                sound = GallopSounds[_footstepFlip ? 0 : 1];
            }
            else if (_net.mounted)
            {
                sound = 299;
            }
            else
            {
                _footstepFlip = !_footstepFlip;
                sound = FootstepSounds[_footstepFlip ? 0 : 1];
            }
            SoundPlayer.Instance.PlayAt(sound, at.x, at.y, UISettings.FootstepVolume.Value);
        }

        /// <summary>Predicted step for the local player — begins immediately, without waiting
        /// for the server's tile update.</summary>
        public void BeginPredictedStep(Vector3Int from, Vector3Int to, bool run, float duration)
        {
            // This uses the same adjacency rule as replicated steps, so predicted teleports make
            // no sound either.
            if (Mathf.Abs(to.x - from.x) <= 1 && Mathf.Abs(to.y - from.y) <= 1)
                PlayFootstep(from, run);
            // The new segment starts from where the lerp is drawing now, not from the old tile. A
            // step that arrives mid-stride therefore continues smoothly instead of jumping.
            _fromIso = CurrentIso();
            _fromPositionKey = PositionKey();
            // The start key is the tile being left, while _fromPositionKey keeps the interpolated
            // key. CurrentKey needs both.
            _fromKey = KeyOf(from);
            _fromZ = VisualZ;
            _toIso = MapRenderer.StandingIso(to.x, to.y, to.z);
            _toKey = KeyOf(to);
            _toZ = to.z;
            _stepStart = Time.time;
            _lastStepArrival = Time.time;
            _stepDuration = duration;
            _stepRunning = run;
            _stepPending = false;
        }

        public void SnapPredicted(Vector3Int tile)
        {
            _fromIso = _toIso = MapRenderer.StandingIso(tile.x, tile.y, tile.z);
            _fromKey = _toKey = _fromPositionKey = KeyOf(tile);
            _fromZ = _toZ = tile.z;
            _stepDuration = 0f;
            _stepPending = false;
            SnapToIso();
        }

        private void OnTileChanged(Vector3Int oldTile, Vector3Int newTile)
        {
            if (PredictionDriven)
                return;
            // Only a move to an adjacent tile (including a diagonal) plays a footstep. A teleport
            // or a resync over several tiles is silent.
            if (Mathf.Abs(newTile.x - oldTile.x) <= 1 && Mathf.Abs(newTile.y - oldTile.y) <= 1)
                PlayFootstep(oldTile, _net.stepMs > 0 && _net.stepMs <= 150);
            // This starts from the current drawn position and depth for the same reason: a late or
            // early tick must not make the body jump.
            _fromIso = CurrentIso();
            _fromPositionKey = PositionKey();
            _fromKey = KeyOf(oldTile);   // the pose still drawn at the switch instant
            // VisualZ is sampled before _toZ changes, so the height also continues from what is on
            // screen.
            _fromZ = VisualZ;
            _toIso = MapRenderer.StandingIso(newTile.x, newTile.y, newTile.z);
            _toKey = KeyOf(newTile);     // the pose the new segment walks into
            _toZ = newTile.z;
            float now = Time.time;
            // The first step has no earlier arrival to measure from, so it assumes a 0.2 s gap.
            // LatchStep then clamps that into the demanded range.
            float gap = _lastStepArrival > 0f ? now - _lastStepArrival : 0.2f;
            _lastStepArrival = now;
            _stepStart = now;
            // Latched on the next Update, after the tick's other fields (run flag,
            // step duration) have been applied.
            _observed = gap;
            // The duration isn't computed here. The run flag and stepMs from the same tick may not
            // have been applied yet when this callback fires.
            _stepPending = true;
        }

        private void OnDeadChanged(bool dead)
        {
            ApplyTint();
            if (isLocalPlayer)
                UODeathGrayscaleFeature.Amount = dead ? 1f : 0f;
        }

        /// <summary>Latches the pending step's duration once the tick has fully landed: the
        /// observed gap between steps, clamped between the demanded step time and twice it.
        /// The demanded time is the server's step duration, or the standard walk/run pace.</summary>
        private void LatchStep()
        {
            if (!_stepPending)
                return;
            _stepPending = false;
            _stepRunning = _net.running;
            float demand = _net.stepMs > 0 ? _net.stepMs / 1000f
                                           : (float)MoveConstants.StepSecondsFor(_stepRunning, _net.mounted);
            // Worked example: a walk with stepMs 200 gives a demand of 0.2 s. An observed gap of
            // 0.5 s latches 0.4 s, and a gap of 0.1 s latches 0.2 s. Clamping this way means a
            // late tick can't stretch a step past twice its pace, and a burst of early ticks can't
            // make the body move faster than the server's pace.
            _stepDuration = Mathf.Clamp(_observed, demand, demand * 2f);
        }

        private void Update()
        {
            if (isLocalPlayer && MapRenderer.Instance != null && MapRenderer.Instance.Built)
                MapRenderer.Instance.Stream(_net.tile.x, _net.tile.y, MapRadiusBlocks);
            if (_sprite == null)
                return;
            LatchStep();
            SnapToIso();
            UpdateAnimation();
            ApplyTint();
            UpdateShadow();
            UpdateHealthBar();
        }

        /// <summary>Step progress clamped to [0,1]; 1 (no in-flight step) snaps to the target.</summary>
        private float T => _stepDuration > 0f ? Mathf.Clamp01((Time.time - _stepStart) / _stepDuration) : 1f;

        private Vector2 CurrentIso() => Vector2.Lerp(_fromIso, _toIso, T);

        /// <summary>Animated visual Z (server Z only changes at the step destination).</summary>
        public float VisualZ => Mathf.Lerp(_fromZ, _toZ, T);

        /// <summary>
        /// The depth key used for the body's Z. At rest it is the destination key; during a
        /// step it is the largest of both endpoints' keys and the interpolated position key,
        /// so the body keeps in front of what either pose was in front of.
        /// </summary>
        private float CurrentKey()
        {
            // At T = 1 only the destination key counts. A finished step must not keep the start
            // tile's larger key.
            if (T >= 1f)
                return _toKey;
            // While a step is in flight the largest key wins. That keeps the body in front of
            // anything either the start or the end pose was in front of, so it doesn't dip behind
            // a wall corner mid-stride.
            return Mathf.Max(Mathf.Max(_fromKey, _toKey), PositionKey());
        }

        /// <summary>
        /// The depth key of the pose the lerp is currently drawing, interpolated from the
        /// segment's start towards the destination.
        /// </summary>
        private float PositionKey() => Mathf.Lerp(_fromPositionKey, _toKey, T);

        /// <summary>
        /// The key is taken one Z above the standing tile and at the mobile sub-order, so the
        /// mobile sorts above the ground and statics of its own tile.
        /// </summary>
        private static float KeyOf(Vector3Int tile) => MapRenderer.OrderKey(tile.x, tile.y, tile.z + 1, MobileSubOrder);

        /// <summary>
        /// Writes the transform position from the current lerp and depth key.
        /// </summary>
        private void SnapToIso()
        {
            Vector2 iso = CurrentIso();
            float z = MapRenderer.Instance != null ? MapRenderer.Instance.ZDepthF(CurrentKey()) : 0f;
            transform.position = new Vector3(iso.x, iso.y, z);
        }

        private void UpdateAnimation()
        {
            if (MapRenderer.Instance == null)
                return;
            int body = _net.animBody != 0 ? _net.animBody : PlayerBody;
            // The resolved body may carry a default hue, used when the mobile has none.
            body = MapRenderer.Instance.ResolveAnimBody(body, out int defaultHue);
            int hue = _net.hue != 0 ? _net.hue : defaultHue;
            // With the hue shader up, hue is applied by material; otherwise the frames are recoloured.
            bool gpuHue = MapRenderer.Instance.HueShaderReady;
            ApplyHueMaterial(gpuHue ? hue : 0);
            // When the GPU hue is on, the clip is fetched unhued. The frame cache then holds one
            // set per body, not one per hue.
            if (gpuHue)
                hue = 0;
            // The walk pose lingers a little past the step's end so that back-to-back steps don't
            // flicker to idle between ticks. Worked example: a 0.4 s step stays "moving" for 0.4 ×
            // 1.35 + 0.08 = 0.62 s after it arrived.
            bool moving = _stepDuration > 0f && Time.time - _lastStepArrival < _stepDuration * MovingGrace + MovingGraceFloor;

            // A new swing restarts the attack pose and plays its sound.
            if (_net.swingSeq != _lastSwing)
            {
                _lastSwing = _net.swingSeq;
                if (_net.swingSound != 0)
                    SoundPlayer.Instance.PlayAt(_net.swingSound, _net.tile.x, _net.tile.y, UISettings.CombatVolume.Value);
                _attackUntil = Time.time + AttackSeconds;
            }
            bool attacking = !_net.dead && Time.time < _attackUntil;

            bool runLoco = _stepRunning;
            EnsureWorn();
            bool human = AnimFile.IsHumanBody(body);
            bool mounted = _net.mounted && human;
            // A swing pose is shown only while standing. Moving keeps the walk or run pose even
            // inside the attack window.
            bool swing = attacking && !moving;   // holding still wins the pose
            // A local war-mode override is dropped the moment the replicated value agrees with it.
            // Until then it wins over the server.
            if (WarModeOverride >= 0 && (WarModeOverride != 0) == _net.warMode)
                WarModeOverride = -1;   // the server caught up — honour the replicated state
            bool inWarMode = WarModeOverride >= 0 ? WarModeOverride != 0 : _net.warMode;
            // Mounted, dead or non-human bodies never take war poses.
            bool war = human && inWarMode && !_net.dead && !mounted;
            bool armed = _wornGraphics.ContainsKey(Layer.TwoHanded);
            AnimFile.AnimAction want = _net.dead ? AnimFile.AnimAction.Stand
                : mounted
                    ? swing ? AnimFile.AnimAction.RideAttack
                    : moving ? (runLoco ? AnimFile.AnimAction.RideRun : AnimFile.AnimAction.RideWalk)
                    : AnimFile.AnimAction.RideStand
                : swing
                    ? AnimFile.AnimAction.Attack
                : war && moving && !runLoco
                    ? AnimFile.AnimAction.WarWalk
                : war && !moving
                    ? WarStanceFor()
                : moving
                    ? (runLoco ? (armed ? AnimFile.AnimAction.ArmedRun : AnimFile.AnimAction.Run)
                                : armed ? AnimFile.AnimAction.ArmedWalk : AnimFile.AnimAction.Walk)
                    : AnimFile.AnimAction.Stand;
            // War and armed poses fall back to the plain walk, run or stand when the body
            // has no clip for them.
            int group = AnimFile.GroupFor(body, want);
            if (want is AnimFile.AnimAction.WarStand or AnimFile.AnimAction.WarStandTwoHanded or AnimFile.AnimAction.WarWalk
                or AnimFile.AnimAction.ArmedWalk or AnimFile.AnimAction.ArmedRun)
            {
                // Only these optional poses fall back. The walk and stand fallbacks are never
                // checked again.
                if (!MapRenderer.Instance.HasAnimation(body, group))
                {
                    want = want is AnimFile.AnimAction.WarWalk or AnimFile.AnimAction.ArmedWalk
                        ? AnimFile.AnimAction.Walk
                        : want is AnimFile.AnimAction.ArmedRun ? AnimFile.AnimAction.Run
                        : AnimFile.AnimAction.Stand;
                    group = AnimFile.GroupFor(body, want);
                }
            }
            // The weapon's own swing animation replaces the generic swing group.
            if (human && _net.swingAnim != 0)
            {
                if (want == AnimFile.AnimAction.Attack)
                    group = _net.swingAnim;
                else if (want == AnimFile.AnimAction.RideAttack)
                    group = AnimFile.MountedSwing(_net.swingAnim);
            }
            // The facing is masked to 0..7, so running and other high bits are ignored.
            int dir = FacingOverride >= 0 ? FacingOverride : _net.facing & 7;
            // The clip is reloaded only when group, direction or hue change, and the frame
            // restarts at 0.
            if (group != _clipAction || dir != _clipDirection || hue != _clipHue || _clip == null)
            {
                Sprite[] clip = MapRenderer.Instance.GetAnimation(body, group, dir, hue);
                if (clip == null || clip.Length == 0)
                    return;   // no art for this (body, action, direction) — keep the old pose
                _clip = clip;
                _clipAction = group;
                _clipDirection = dir;
                _clipHue = hue;
                _frame = 0;
                _frameTime = 0f;
            }

            // Moving, attacking and the war stances play through their frames at a fixed
            // frame time; other poses hold their first frame.
            bool warStance = want == AnimFile.AnimAction.WarStand || want == AnimFile.AnimAction.WarStandTwoHanded;
            if (moving || attacking || warStance)
            {
                _frameTime += Time.deltaTime;
                // Frames advance every 0.08 s (12.5 fps), reusing the grace floor constant. The
                // loop catches up on several frames after a long frame, and the leftover time
                // carries over.
                while (_frameTime >= MovingGraceFloor)
                {
                    _frameTime -= MovingGraceFloor;
                    _frame = (_frame + 1) % _clip.Length;
                }
            }
            else
                _frame = 0;

            if (_sprite != null && _clip.Length > 0)
            {
                _sprite.sprite = _clip[_frame % _clip.Length];
                ApplyTint();
                UpdateWorn(body, group, dir, _frame, want);
                if (_highlighted)
                    UpdateCapsule();
            }
        }

        // ---- health bar (only while injured or in combat, above the head) ----

        private void BuildHealthBar()
        {
            _barRoot = new GameObject("hpbar").transform;
            _barRoot.SetParent(transform, false);
            _barRoot.localPosition = new Vector3(0f, 44f, 0f);

            var bg = new GameObject("bg").AddComponent<SpriteRenderer>();
            bg.transform.SetParent(_barRoot, false);
            bg.sprite = WhitePixel;
            bg.color = new Color(0.08f, 0.08f, 0.08f, 0.85f);
            bg.sortingOrder = 1;
            bg.transform.localScale = new Vector3(30f, 4f, 1f);
            MapRenderer.MakeOverlay(bg);

            _barFg = new GameObject("fg").AddComponent<SpriteRenderer>();
            _barFg.transform.SetParent(_barRoot, false);
            _barFg.sprite = WhitePixel;
            _barFg.sortingOrder = 2;
            MapRenderer.MakeOverlay(_barFg);

            _barRoot.gameObject.SetActive(false);
        }

        private void UpdateHealthBar()
        {
            if (_barRoot == null)
                return;
            // Worked example: 30 of 60 hits gives 0.5. An unknown max of 0 reads as full and hides
            // the bar.
            float frac = _net.maxHits > 0 ? (float)_net.hits / _net.maxHits : 1f;
            bool show = _net.maxHits > 0 && !_net.dead && !StoreyHidden
                        && (frac < 1f || _net.inCombat);   // shown while engaged, full or not
            if (_barRoot.gameObject.activeSelf != show)
                _barRoot.gameObject.SetActive(show);
            if (!show)
                return;
            // Worked example: at 0.5 the fill is 14 wide and shifted −7. Its left edge stays at
            // −14, the inside of the 30-wide background.
            _barFg.transform.localScale = new Vector3(28f * frac, 2.5f, 1f);
            _barFg.transform.localPosition = new Vector3(-14f * (1f - frac), 0f, 0f);
            _barFg.color = Color.Lerp(Color.red, Color.green, frac);
        }

        private static Sprite _whitePixel;

        private static Sprite WhitePixel
        {
            get
            {
                if (_whitePixel == null)
                {
                    var tex = new Texture2D(1, 1, TextureFormat.RGBA32, mipChain: false);
                    tex.SetPixel(0, 0, Color.white);
                    tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                    _whitePixel = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
                }
                return _whitePixel;
            }
        }

        private void OnDestroy()
        {
            // The static list must drop the view, or picking would touch destroyed objects.
            Visible.Remove(this);
            if (isLocalPlayer)
                UODeathGrayscaleFeature.Amount = 0f;
            if (_net != null)
            {
                // The handlers are removed from the NetworkMobile, which may outlive this
                // component, so they don't call into a destroyed view.
                _net.TileChanged -= OnTileChanged;
                _net.DeadChanged -= OnDeadChanged;
            }
        }

        private sealed class WornPiece
        {
            public Layer Layer;
            public ushort Graphic;
            public ushort Hue;
            public int AnimId;
            public SpriteRenderer Sr;
            public SpriteRenderer Outline;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UOClone.Client;
using UOClone.Sim;

namespace UOClone.UOData.Unity
{
    /// <summary>
    /// The world view and the client's one look-up for art. It streams the map blocks around a
    /// centre tile into the scene — land and flat ground statics as one <see cref="WorldBlockMesh"/>
    /// per block, every other static as a sprite — and reads statics' art, gumps, hues and
    /// animations from the client files (<see cref="UOClientFiles"/>). The engine here is a
    /// stand-in: the objects made hold their sprites and draw nothing. The projection, the depth
    /// keys and every look-up are real.
    /// </summary>
    public sealed class MapRenderer : MonoBehaviour
    {
        /// <summary>Half a tile's diamond, and the lift of one z unit, in world units (one art
        /// pixel each).</summary>
        const float Half = 22f, ZUnit = 4f;
        /// <summary>Depth of one order key: 2048 keys to a row of tiles, about two units.</summary>
        const float DepthPerKey = 1f / 1024f;
        /// <summary>Rows the centre may move from the depth origin before depths are rebased, so
        /// every depth stays well inside the camera's clip range.</summary>
        const int RebaseRows = 96;

        public static MapRenderer Instance { get; private set; }

        /// <summary>True once the first blocks are in the scene.</summary>
        public bool Built { get; private set; }
        /// <summary>The depth origin moved: depths written before are out of date.</summary>
        public event Action Rebased;

        public Material WorldOpaqueMaterial { get; private set; }
        public Material WorldFadeMaterial { get; private set; }
        /// <summary>No hue shader in the stand-in engine: hues are applied to the pixels.</summary>
        public bool HueShaderReady => false;

        static Material _overlay;
        int _keyOrigin, _radius;
        Vector2Int _centreBlock = new Vector2Int(int.MinValue, 0);
        readonly Dictionary<long, Block> _blocks = new Dictionary<long, Block>();
        readonly Dictionary<long, List<WorldStatic>> _byTile = new Dictionary<long, List<WorldStatic>>();
        readonly List<(SpriteRenderer sr, int[] frames, float period)> _animated = new List<(SpriteRenderer, int[], float)>();
        readonly Dictionary<(int, int), Sprite> _art = new Dictionary<(int, int), Sprite>();
        readonly Dictionary<(int, int, bool), Texture2D> _gumps = new Dictionary<(int, int, bool), Texture2D>();
        readonly Dictionary<(int, int, int, int), Sprite[]> _anims = new Dictionary<(int, int, int, int), Sprite[]>();
        UopArchive _artFile, _gumpFile;
        HueFile _hues;
        AnimFile _animFile;
        BodyDef _bodies;
        AnimDataFile _animData;
        bool _filesTried;

        sealed class Block
        {
            public WorldBlockMesh Mesh;
            public int Key;
            public readonly List<LandQuad> Land = new List<LandQuad>();
            public readonly List<long> Tiles = new List<long>();
        }

        /// <summary>One land cell: a quad of its block's mesh.</summary>
        public readonly struct LandQuad
        {
            readonly WorldBlockMesh _mesh;
            readonly int _quad;
            /// <summary>The cell's average height, what a storey cut compares.</summary>
            public readonly int AverageZ;

            public LandQuad(WorldBlockMesh mesh, int quad, int averageZ) { _mesh = mesh; _quad = quad; AverageZ = averageZ; }

            public bool Alive => _mesh.Root != null;
            public void SetMasked(bool masked) => _mesh.SetMasked(_quad, masked);
        }

        void Awake()
        {
            Instance = this;
            WorldOpaqueMaterial = new Material(Shader.Find("UOClone/World"));
            WorldFadeMaterial = new Material(Shader.Find("UOClone/WorldFade"));
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // ---- projection and depth ----

        public static float IsoX(int x, int y) => (x - y) * Half;
        /// <summary>Top of the tile's diamond, counted down the screen.</summary>
        public static float IsoYDown(int x, int y) => (x + y) * Half;

        /// <summary>Where a body standing on the tile at height z has its feet: the diamond's
        /// centre, lifted by z.</summary>
        public static Vector2 StandingIso(int x, int y, int z) => new Vector2(IsoX(x, y), -(IsoYDown(x, y) + Half) + z * ZUnit);

        /// <summary>The tile whose diamond, lifted to height z, holds the world point.</summary>
        public static Vector2Int TileAt(Vector2 world, int z)
        {
            float u = world.x / Half, v = (-world.y + z * ZUnit - Half) / Half;
            return new Vector2Int(Mathf.RoundToInt((u + v) / 2f), Mathf.RoundToInt((v - u) / 2f));
        }

        /// <summary>Draw order: back rows first, then height, then the kind of thing
        /// (land 0, statics 1, items 2, mobiles and effects 3).</summary>
        public static int OrderKey(int x, int y, int z, int sub) => ((x + y) * 256 + z + 128) * 8 + sub;

        public float ZDepth(int key) => ZDepthF(key);
        /// <summary>World z for an order key: later keys nearer the camera.</summary>
        public float ZDepthF(float key) => (_keyOrigin - key) * DepthPerKey;

        /// <summary>Draws the renderer above the world, as markers and bars do.</summary>
        public static void MakeOverlay(SpriteRenderer sr)
        {
            _overlay ??= new Material(Shader.Find("UOClone/Overlay"));
            sr.sharedMaterial = _overlay;
        }

        // ---- building and streaming ----

        /// <summary>Builds the blocks within radiusBlocks of the centre tile and returns how
        /// many objects they hold. Throws InvalidOperationException without client files.</summary>
        public int Build(int centerX, int centerY, int radiusBlocks)
        {
            _keyOrigin = OrderKey(centerX, centerY, 0, 0);
            _radius = radiusBlocks;
            int objects = StreamBlocks(centerX >> 3, centerY >> 3);
            Built = true;
            return objects;
        }

        /// <summary>Keeps the blocks around the tile built (building the first time), drops
        /// those that left the radius, and rebases depths once the centre has moved far.</summary>
        public void Stream(int x, int y, int radiusBlocks)
        {
            if (!Built) { Build(x, y, radiusBlocks); return; }
            _radius = radiusBlocks;
            if (_centreBlock == new Vector2Int(x >> 3, y >> 3)) return;
            StreamBlocks(x >> 3, y >> 3);
            if (Math.Abs(OrderKey(x, y, 0, 0) - _keyOrigin) / 2048 > RebaseRows)
            {
                _keyOrigin = OrderKey(x, y, 0, 0);
                foreach (var b in _blocks.Values) PlaceRoot(b);
                Rebased?.Invoke();
            }
        }

        int StreamBlocks(int cbx, int cby)
        {
            var map = PredictionMap.Map;
            _centreBlock = new Vector2Int(cbx, cby);
            var drop = new List<long>();
            foreach (var kv in _blocks)
                if (Math.Abs((int)(kv.Key >> 24) - cbx) > _radius + 1 || Math.Abs((int)(kv.Key & 0xFFFFFF) - cby) > _radius + 1)
                    drop.Add(kv.Key);
            foreach (long k in drop) DropBlock(k);
            int objects = 0;
            for (int bx = cbx - _radius; bx <= cbx + _radius; bx++)
                for (int by = cby - _radius; by <= cby + _radius; by++)
                    if (bx >= 0 && by >= 0 && bx < map.Map.BlocksWidth && by < map.Map.BlocksHeight && !_blocks.ContainsKey(Key(bx, by)))
                        objects += BuildBlock(map, bx, by);
            return objects;
        }

        static long Key(int x, int y) => ((long)x << 24) | (uint)y;

        int BuildBlock(WorldMap map, int bx, int by)
        {
            var block = new Block { Key = OrderKey(bx * 8, by * 8, 0, 0) };
            var root = new GameObject($"block_{bx}_{by}");
            root.transform.SetParent(transform, false);
            block.Mesh = new WorldBlockMesh(root);
            PlaceRoot(block);
            for (int i = 0; i < 64; i++)
                block.Land.Add(new LandQuad(block.Mesh, block.Mesh.AddQuad(), map.LandAverageZ(bx * 8 + (i & 7), by * 8 + (i >> 3))));
            int objects = 64;
            foreach (var st in map.StaticsAt(bx, by))
            {
                int x = bx * 8 + st.X, y = by * 8 + st.Y;
                var data = StaticData(st.Id);
                int key = OrderKey(x, y, st.Z, 1);
                var local = new Vector3(IsoX(x, y), -(IsoYDown(x, y) + 2 * Half) + st.Z * ZUnit, (block.Key - key) * DepthPerKey);
                var sprite = GetStaticSprite(st.Id, st.Hue);
                WorldStatic ws;
                if (data.Height == 0 && (data.Flags & TileFlag.Background) != 0)
                {
                    Vector2 size = sprite != null ? new Vector2(sprite.rect.width, sprite.rect.height) : new Vector2(2 * Half, 2 * Half);
                    ws = new WorldStatic(x, y, st.Z, 0, data.Flags, st.Id, block.Mesh, block.Mesh.AddQuad(), local,
                        new Vector2(local.x, local.y + size.y / 2f), size / 2f);
                }
                else
                {
                    var go = new GameObject($"static_{st.Id:x4}");
                    go.transform.SetParent(root.transform, false);
                    go.transform.localPosition = local;
                    var sr = go.AddComponent<SpriteRenderer>();
                    sr.sprite = sprite;
                    sr.sharedMaterial = WorldOpaqueMaterial;
                    RegisterAnimated(st.Id, sr);
                    ws = new WorldStatic(x, y, st.Z, data.Height, data.Flags, st.Id, sr);
                }
                long tile = Key(x, y);
                if (!_byTile.TryGetValue(tile, out var list)) { _byTile[tile] = list = new List<WorldStatic>(); block.Tiles.Add(tile); }
                list.Add(ws);
                objects++;
            }
            _blocks[Key(bx, by)] = block;
            return objects;
        }

        void PlaceRoot(Block b) => b.Mesh.Root.transform.position = new Vector3(0f, 0f, ZDepthF(b.Key));

        void DropBlock(long key)
        {
            var b = _blocks[key];
            foreach (long t in b.Tiles) _byTile.Remove(t);
            Destroy(b.Mesh.Root);
            _blocks.Remove(key);
        }

        // ---- what the built area holds ----

        static readonly List<WorldStatic> None = new List<WorldStatic>();

        public IEnumerable<WorldStatic> AllStatics()
        {
            foreach (var list in _byTile.Values)
                foreach (var ws in list) yield return ws;
        }

        public IEnumerable<LandQuad> AllLand()
        {
            foreach (var b in _blocks.Values)
                foreach (var q in b.Land) yield return q;
        }

        /// <summary>The built statics on the tile, each with its tile flags.</summary>
        public List<WorldStatic> StaticsWithFlagsAt(int x, int y) => _byTile.TryGetValue(Key(x, y), out var list) ? list : None;

        public IEnumerable<WorldStatic> ImpassableStaticsAt(int x, int y)
        {
            foreach (var ws in StaticsWithFlagsAt(x, y))
                if ((ws.Flags & TileFlag.Impassable) != 0) yield return ws;
        }

        public LandCell LandCellAt(int x, int y) => PredictionMap.Map.Map.GetLandCell(x, y);

        /// <summary>
        /// The storey cut for a body at (x, y, z): the lowest static or land above its head on
        /// its tile (int.MaxValue when open sky). A roof there means roofs are not drawn; land
        /// there (a cave) also cuts the ground.
        /// </summary>
        public int ComputeMaxZ(int x, int y, int z, out bool noDrawRoofs, out int groundCut)
        {
            int head = z + UOClone.Shared.MoveBlockers.BodyHeight, cut = int.MaxValue;
            noDrawRoofs = false;
            groundCut = int.MaxValue;
            if (LandCellAt(x, y).Z >= head) cut = groundCut = head;
            foreach (var ws in StaticsWithFlagsAt(x, y))
                if (ws.Z >= head && ws.Z < cut)
                {
                    cut = ws.Z;
                    noDrawRoofs |= (ws.Flags & TileFlag.Roof) != 0;
                }
            return cut;
        }

        /// <summary>The tile of the nearest built static whose sprite holds the world point,
        /// looked for within three tiles of the point's tile at height z.</summary>
        public bool TryPickStaticTile(Vector2 world, int z, out Vector2Int tile)
        {
            var at = TileAt(world, z);
            tile = at;
            float best = float.MaxValue;
            for (int dx = -3; dx <= 3; dx++)
                for (int dy = -3; dy <= 3; dy++)
                    foreach (var ws in StaticsWithFlagsAt(at.x + dx, at.y + dy))
                    {
                        var b = ws.bounds;
                        if (!ws.Alive || ws.WorldDepth >= best || Mathf.Abs(world.x - b.center.x) > b.extents.x
                            || Mathf.Abs(world.y - b.center.y) > b.extents.y) continue;
                        best = ws.WorldDepth;
                        tile = new Vector2Int(ws.X, ws.Y);
                    }
            return best < float.MaxValue;
        }

        /// <summary>The height an item sorts at: flat background art under what stands on it.</summary>
        public int ItemPriority(ushort graphic, int z) => (StaticData(graphic).Flags & TileFlag.Background) != 0 ? z : z + 1;

        /// <summary>A sprite of the static laid over a fading mesh quad, at its stand-in place.</summary>
        public SpriteRenderer CreatePulledSprite(ushort id, Transform parent, Vector3 standIn)
        {
            var go = new GameObject($"pulled_{id:x4}");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = standIn;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = GetStaticSprite(id);
            sr.sharedMaterial = WorldFadeMaterial;
            return sr;
        }

        /// <summary>Animated art (the tile's Animation flag with animdata frames) cycles its
        /// frames on this renderer.</summary>
        public void RegisterAnimated(ushort graphic, SpriteRenderer sr)
        {
            if ((StaticData(graphic).Flags & TileFlag.Animation) == 0 || AnimData == null
                || !AnimData.TryGet(graphic, out var frames, out byte interval)) return;
            _animated.Add((sr, frames, Mathf.Max(1, (int)interval) * 0.1f));
        }

        void Update()
        {
            for (int i = _animated.Count - 1; i >= 0; i--)
            {
                var (sr, frames, period) = _animated[i];
                if (sr == null) { _animated.RemoveAt(i); continue; }
                var s = GetStaticSprite(frames[(int)(Time.time / period) % frames.Length]);
                if (s != null) sr.sprite = s;
            }
        }

        // ---- tile data ----

        public StaticTileData StaticData(int graphic) => PredictionMap.Map.TileData.Statics[graphic & 0xFFFF];

        public bool IsPartialHue(int graphic) => (StaticData(graphic).Flags & TileFlag.PartialHue) != 0;

        /// <summary>The tile data's name, its plural part (<c>%s%</c>, <c>%ves/f%</c>) chosen by
        /// the amount.</summary>
        public string StaticName(int graphic, int amount = 1)
        {
            string name = StaticData(graphic).Name ?? "";
            int open = name.IndexOf('%'), close = open < 0 ? -1 : name.IndexOf('%', open + 1);
            if (close < 0) return name;
            string[] forms = name.Substring(open + 1, close - open - 1).Split('/');
            string part = amount > 1 ? forms[0] : forms.Length > 1 ? forms[1] : "";
            return name.Substring(0, open) + part + name.Substring(close + 1);
        }

        // ---- art, gumps, hues and animations ----

        /// <summary>The optional files are opened once; a missing one leaves its art blank.</summary>
        void OpenFiles()
        {
            if (_filesTried) return;
            _filesTried = true;
            string dir = UOClientFiles.Resolve();
            T Open<T>(string name, Func<string, T> open) where T : class
            {
                string path = Path.Combine(dir, name);
                if (File.Exists(path)) return open(path);
                Debug.LogWarning($"MapRenderer: no {name} at {path}; that art stays blank");
                return null;
            }
            _artFile = Open("artLegacyMUL.uop", p => new UopArchive(p));
            _gumpFile = Open("gumpartLegacyMUL.uop", p => new UopArchive(p));
            _hues = Open("hues.mul", p => new HueFile(p));
            _animFile = Open("anim.mul", p => new AnimFile(Path.Combine(dir, "anim.idx"), p));
            _animData = Open("animdata.mul", p => new AnimDataFile(p));
            _bodies = BodyDef.Load(Path.Combine(dir, "body.def"));
            AnimFile.Types ??= MobTypes.Load(Path.Combine(dir, "mobtypes.txt"));
        }

        public AnimDataFile AnimData { get { OpenFiles(); return _animData; } }

        /// <summary>A static's art, hued (only its grey pixels when the tile is partial-hue);
        /// its pivot at the bottom centre, the tile's foot. Null when it has no art.</summary>
        public Sprite GetStaticSprite(int graphic, int hue = 0)
        {
            if (_art.TryGetValue((graphic, hue), out var cached)) return cached;
            OpenFiles();
            Sprite sprite = null;
            byte[] d = _artFile != null ? Entry(_artFile, $"build/artlegacymul/{graphic + 0x4000:D8}.tga") : null;
            if (d != null && d.Length >= 8)
            {
                int w = BitConverter.ToUInt16(d, 4), h = BitConverter.ToUInt16(d, 6), rows = 8 + h * 2;
                var px = new ushort[w * h];
                for (int y = 0; y < h && 10 + y * 2 <= d.Length; y++)
                {
                    // Each row is runs of (skip, length, pixels), ended by (0, 0).
                    int at = rows + BitConverter.ToUInt16(d, 8 + y * 2) * 2, x = 0;
                    while (at + 4 <= d.Length)
                    {
                        int skip = BitConverter.ToUInt16(d, at), run = BitConverter.ToUInt16(d, at + 2);
                        at += 4;
                        if (skip == 0 && run == 0) break;
                        x += skip;
                        for (int i = 0; i < run && at + 2 <= d.Length; i++, at += 2, x++)
                            if (x < w) px[y * w + x] = (ushort)(BitConverter.ToUInt16(d, at) | 0x8000);
                    }
                }
                if (w > 0 && h > 0)
                    sprite = Sprite.Create(ToTexture(px, w, h, hue, IsPartialHue(graphic), false), new Rect(0, 0, w, h), new Vector2(0.5f, 0f), 1f);
            }
            return _art[(graphic, hue)] = sprite;
        }

        /// <summary>A gump's art, hued like static art; null when there is none.</summary>
        public Texture2D GetGump(int id, int hue = 0, bool partial = false)
        {
            if (_gumps.TryGetValue((id, hue, partial), out var cached)) return cached;
            OpenFiles();
            Texture2D tex = null;
            byte[] d = _gumpFile != null ? Entry(_gumpFile, $"build/gumpartlegacymul/{id:D8}.tga") : null;
            if (d != null && d.Length >= 8)
            {
                int w = BitConverter.ToInt32(d, 0), h = BitConverter.ToInt32(d, 4);
                if (w > 0 && h > 0 && w <= 4096 && h <= 4096 && 8 + h * 4 <= d.Length)
                {
                    var px = new ushort[w * h];
                    for (int y = 0; y < h; y++)
                    {
                        // Each row is (colour, run) pairs filling its width; colour 0 is clear.
                        int at = 8 + BitConverter.ToInt32(d, 8 + y * 4) * 4;
                        for (int x = 0; x < w && at >= 8 && at + 4 <= d.Length; at += 4)
                        {
                            ushort c = BitConverter.ToUInt16(d, at);
                            for (int run = BitConverter.ToUInt16(d, at + 2); run > 0 && x < w; run--, x++)
                                if (c != 0) px[y * w + x] = (ushort)(c | 0x8000);
                        }
                    }
                    tex = ToTexture(px, w, h, hue, partial, false);
                }
            }
            return _gumps[(id, hue, partial)] = tex;
        }

        public Sprite GetGumpSprite(int id)
        {
            var tex = GetGump(id);
            return tex == null ? null : Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), 1f);
        }

        static byte[] Entry(UopArchive file, string name) => file.TryGetEntry(name, out var e) ? file.Extract(e) : null;

        /// <summary>Top-down 1555 pixels (bit 15 marks the drawn ones) into a texture, whose
        /// rows run bottom-up; mirrored for the facings the files hold only once.</summary>
        Texture2D ToTexture(ushort[] px, int w, int h, int hue, bool partial, bool mirror)
        {
            var colours = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    ushort c = px[y * w + (mirror ? w - 1 - x : x)];
                    if ((c & 0x8000) == 0) continue;
                    c &= 0x7FFF;
                    if (hue > 0 && _hues != null && (!partial || HueFile.IsGray(c))) c = _hues.Apply(c, hue);
                    colours[(h - 1 - y) * w + x] = new Color32((byte)((c >> 10 & 31) * 255 / 31), (byte)((c >> 5 & 31) * 255 / 31), (byte)((c & 31) * 255 / 31), 255);
                }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
            tex.SetPixels32(colours);
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>The body an alias in body.def stands for, with its hue.</summary>
        public int ResolveAnimBody(int body, out int hue)
        {
            OpenFiles();
            hue = 0;
            return _bodies != null ? _bodies.Resolve(body, out hue) : body;
        }

        public bool HasAnimation(int body, int group)
        {
            OpenFiles();
            return _animFile != null && _animFile.HasAnimation(body, group, 0);
        }

        /// <summary>
        /// A group's frames for a facing (0 north .. 7 north-west), anchored at the feet. The
        /// files hold the five facings from up round to down; the other three are their mirrors.
        /// Null when the body has no such group.
        /// </summary>
        public Sprite[] GetAnimation(int body, int group, int direction, int hue = 0)
        {
            direction &= 7;
            if (_anims.TryGetValue((body, group, direction, hue), out var cached)) return cached;
            OpenFiles();
            // Up (7) 0, north/west 1, north-east/south-west 2, east/south 3, down (3) 4.
            int stored = direction == 7 ? 0 : direction == 3 ? 4 : direction is 0 or 6 ? 1 : direction is 1 or 5 ? 2 : 3;
            bool mirror = direction is 0 or 1 or 2;
            var frames = _animFile?.Read(body, group, stored) ?? Array.Empty<AnimFrame>();
            var sprites = new List<Sprite>();
            foreach (var f in frames)
            {
                if (f.Width <= 0 || f.Height <= 0 || f.Pixels.Length == 0) continue;
                var px = new ushort[f.Pixels.Length];
                for (int i = 0; i < px.Length; i++) px[i] = f.Pixels[i] != 0 ? (ushort)(f.Pixels[i] | 0x8000) : (ushort)0;
                float cx = mirror ? f.Width - f.CenterX : f.CenterX;
                sprites.Add(Sprite.Create(ToTexture(px, f.Width, f.Height, hue, false, mirror),
                    new Rect(0, 0, f.Width, f.Height), new Vector2(cx / f.Width, -f.CenterY / (float)f.Height), 1f));
            }
            return _anims[(body, group, direction, hue)] = sprites.Count > 0 ? sprites.ToArray() : null;
        }

        /// <summary>No hue shader in the stand-in engine, so no hued material: callers recolour
        /// the art itself.</summary>
        public Material HuedMaterial(int hue, bool partial = false) => null;
    }

    /// <summary>
    /// Stand-in for the engine's combined mesh of one map block: its land cells and flat ground
    /// statics, one quad each. It keeps which quads are masked and draws nothing.
    /// </summary>
    public sealed class WorldBlockMesh
    {
        readonly List<bool> _masked = new List<bool>();

        public WorldBlockMesh(GameObject root) => Root = root;

        /// <summary>The block's scene object; null once the block is dropped.</summary>
        public GameObject Root { get; }

        public int AddQuad()
        {
            _masked.Add(false);
            return _masked.Count - 1;
        }

        public void SetMasked(int quad, bool masked) => _masked[quad] = masked;
    }
}

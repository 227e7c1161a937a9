using UnityEngine;

namespace UOClone.Client
{
    /// <summary>
    /// One world static, either a quad of a combined block mesh or a live
    /// sprite. Readers ask it where a world sprite would have answered; a
    /// static that keeps its sprite is wrapped (see <see cref="Wrap(SpriteRenderer)"/>).
    /// </summary>
    public sealed class WorldStatic
    {
        public readonly int X, Y, Z;
        /// <summary>The tile's real height, which the mesh's silhouette
        /// only ever approximates.</summary>
        public readonly int Height;
        public readonly ushort Id;
        public readonly UOClone.UOData.TileFlag Flags;

        // Mesh identity, for ground.
        private readonly WorldBlockMesh _mesh;
        private readonly int _quad;
        private readonly Vector3 _standIn;

        // Geometry that outlives the renderer it described.
        private readonly Vector2 _center, _extents;

        private readonly SpriteRenderer _sprite;
        private SpriteRenderer _pulled;

        public WorldStatic(int x, int y, int z, int height, UOClone.UOData.TileFlag flags, ushort id,
            WorldBlockMesh mesh, int quad, Vector3 standIn,
            Vector2 center, Vector2 extents)
        {
            X = x; Y = y; Z = z; Height = height; Flags = flags; Id = id;
            _mesh = mesh; _quad = quad; _standIn = standIn;
            _center = center; _extents = extents;
        }

        public WorldStatic(int x, int y, int z, int height, UOClone.UOData.TileFlag flags, ushort id, SpriteRenderer live)
        {
            X = x; Y = y; Z = z; Height = height; Flags = flags; Id = id; _sprite = live;
            _center = live.bounds.center; _extents = live.bounds.extents;
        }

        /// <summary>Wraps a static that keeps its Unity object.</summary>
        public static WorldStatic Wrap(SpriteRenderer live)
        {
            // Position, height, flags and id are all zero in a wrapped static; only the live
            // sprite carries meaning.
            return new WorldStatic(0, 0, 0, 0, 0, 0, live);
        }

        /// <summary>
        /// A mesh-backed static is alive while its block mesh root exists; a sprite-backed one is
        /// alive while its renderer exists.
        /// </summary>
        public bool Alive => _mesh != null ? _mesh.Root != null : _sprite != null;

        public Color color
        {
            // A mesh quad has no colour of its own, so it reads as white unless a pulled sprite is
            // fading it.
            get => _mesh != null
                ? (_pulled != null ? _pulled.color : Color.white)
                : (_sprite != null ? _sprite.color : Color.white);
            set
            {
                if (_mesh != null)
                {
                    // A pulled sprite is disabled once its alpha falls below one 8-bit step
                    // (1/255), so a fully faded quad costs no draw.
                    if (_pulled != null) { _pulled.color = value; _pulled.enabled = value.a > 0.003921569f; }
                    return;
                }
                if (_sprite != null) _sprite.color = value;
            }
        }

        /// <summary>
        /// Cached centre and extents stand in for a mesh quad, with a thin z size because only the
        /// 2D overlap matters.
        /// </summary>
        public Bounds bounds => _sprite != null
            ? _sprite.bounds
            : new Bounds(new Vector3(_center.x, _center.y, 0f),
                new Vector3(_extents.x * 2f, _extents.y * 2f, 0.001f));

        /// <summary>Where the object sits for overlap tests against mobiles:
        /// the mesh root's depth plus the standing-tile stand-in.</summary>
        public float WorldDepth
        {
            get
            {
                if (_sprite != null) return _sprite.transform.position.z;
                // Returns 0 when the mesh root is gone, since there is no depth left to report.
                return _mesh == null || _mesh.Root == null ? 0f : _mesh.Root.transform.position.z + _standIn.z;
            }
        }

        public void BeginFade()
        {
            // A mesh quad is masked out and a pulled sprite carries the fade.
            if (_mesh != null)
            {
                // Fading twice would stack pulled sprites, so a second call returns while one
                // already exists.
                if (_pulled != null || _mesh.Root == null || MapRenderer.Instance == null) return;
                // The quad is masked first so the pulled sprite replaces it instead of drawing
                // over it.
                _mesh.SetMasked(_quad, true);
                _pulled = MapRenderer.Instance.CreatePulledSprite(Id, _mesh.Root.transform, _standIn);
                return;
            }
            MapRenderer mr = MapRenderer.Instance;
            // Only the opaque world material is swapped for the fade material, so a sprite with
            // any other material keeps it.
            if (mr != null && _sprite != null && _sprite.sharedMaterial == mr.WorldOpaqueMaterial)
                _sprite.sharedMaterial = mr.WorldFadeMaterial;
        }

        public void EndFade()
        {
            if (_mesh != null)
            {
                // The pulled sprite goes before the quad is unmasked, so the two are never drawn
                // together.
                if (_pulled != null) { Object.Destroy(_pulled.gameObject); _pulled = null; }
                if (_mesh.Root != null) _mesh.SetMasked(_quad, false);
                return;
            }
            MapRenderer mr = MapRenderer.Instance;
            if (mr != null && _sprite != null && _sprite.sharedMaterial == mr.WorldFadeMaterial)
                _sprite.sharedMaterial = mr.WorldOpaqueMaterial;
        }
    }
}

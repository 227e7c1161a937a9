using System;
using System.Collections.Generic;
using UnityEngine;
using UOClone.Server;
using UOClone.UOData;

namespace UOClone.Client
{
    /// <summary>
    /// Which art an item draws with: corpses get placeholder art, gold coins the gold
    /// pile, and stacks of generic-flagged graphics a baked pile sprite. The decisions
    /// live here, not in callers, so every drawing site draws the same thing.
    /// </summary>
    public static class ItemArt
    {
        /// <summary>
        /// Gold is public so that callers can recognise coins. Its own pile art replaces the
        /// generic pile.
        /// </summary>
        public const ushort Gold = 0xEED;
        const ushort CorpsePlaceholder = 0xECA;
        const ushort GoldPile = 0xEEF;
        const ushort Corpse = 0x2006;
        /// <summary>Art pixels the pile sprite is shifted by; its widened pivot
        /// compensates, so every caller still only swaps the sprite.</summary>
        public const float PileOffset = 5f;

        /// <summary>The art a graphic draws with: corpses draw a placeholder graphic and
        /// gold coins draw as the gold pile; everything else keeps its own art.</summary>
        public static ushort For(ushort graphic, int amount = 1)
        {
            if (graphic == Corpse) return CorpsePlaceholder;
            if (graphic == Gold) return GoldPile;
            return graphic;
        }

        /// <summary>Pile art for a stack of more than one of a graphic carrying the
        /// generic tile flag (gold has its own pile art).</summary>
        public static bool DrawsAsPile(ushort graphic, int amount)
            => amount > 1 && graphic != Gold
               && MapRenderer.Instance != null
               && (MapRenderer.Instance.StaticData(graphic).Flags & TileFlag.Generic) != 0;

        /// <summary>
        /// Baked pile counterpart of a single-tile sprite: the original pixels drawn
        /// twice, once shifted up and once shifted right by five pixels.
        /// Cached per source sprite; a source whose pixels cannot be read keeps the
        /// original sprite.
        /// </summary>
        public static Sprite PileSprite(Sprite single)
        {
            if (single == null) return null;
            if (Piles.TryGetValue(single, out var cached)) return cached;
            var src = single.texture;
            // Canvas 5px wider and taller than the source so both copies fit.
            int w = src.width + 5, h = src.height + 5;
            // The new array is fully transparent, so anything outside the two copies stays clear.
            var px = new Color32[w * h];
            Color32[] s;
            void Blit(int ox, int oy)
            {
                for (int y = 0; y < src.height; y++)
                    for (int x = 0; x < src.width; x++)
                    {
                        var c = s[y * src.width + x];
                        // Only opaque source pixels are written. The second copy covers the first
                        // only where it has pixels of its own.
                        if (c.a != 0) px[(y + oy) * w + (x + ox)] = c;
                    }
            }
            // GetPixels32 throws on a texture that is not readable. The fallback is cached, so the
            // failure happens only once per sprite.
            try { s = src.GetPixels32(); }
            catch (UnityException) { Piles[single] = single; return single; } // unreadable source: fall back unshifted
            // The up-shifted copy is drawn first, so the right-shifted copy ends up on top.
            Blit(0, 5);   // copy shifted up
            Blit(5, 0);   // copy shifted right
            // Point filtering and clamp keep the pixel art sharp and stop edge bleeding.
            // HideAndDontSave keeps the baked texture out of the scene and any save.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels32(px);
            tex.Apply(false, false);
            // Pivot moved with the shift so callers keep only a sprite swap.
            var pivot = single.pivot;
            // The pivot x moves right by 5 to match the shift, so the right-hand copy lines up
            // with the original art. The pixels-per-unit value of 1 assumes the source sprites use
            // the same scale.
            var pile = Sprite.Create(tex, new Rect(0, 0, w, h),
                new Vector2((pivot.x + 5f) / w, pivot.y / h), 1f);
            Piles[single] = pile;
            return pile;
        }
        /// <summary>
        /// The cache is keyed by sprite reference and never emptied, so each baked pile lasts as
        /// long as the app.
        /// </summary>
        static readonly Dictionary<Sprite, Sprite> Piles = new Dictionary<Sprite, Sprite>();

        /// <summary>
        /// The single sprite stays the same object for ordinary stacks; pile-worthy
        /// stacks get the baked pile sprite. An amount change swaps the reference, so
        /// callers' sprite-changed detection picks the art change up.
        /// </summary>
        public static Sprite SpriteFor(Sprite single, ushort graphic, int amount)
            => DrawsAsPile(graphic, amount) ? PileSprite(single) : single;
    }
}

using System.IO;
using UnityEngine;
using UOClone.Tests.UOData;
using UOClone.UOData.Unity;
using Xunit;

namespace UOClone.Tests.Client;

/// <summary>The world view's projection, which picking rests on, and the art it reads.</summary>
public class MapRendererTests
{
    [Fact]
    public void APointOnScreenPicksTheTileDrawnThere()
    {
        Vector2 at = MapRenderer.StandingIso(1500, 1600, 10);
        Assert.Equal(new Vector2Int(1500, 1600), MapRenderer.TileAt(at, 10));
        Assert.Equal(new Vector2Int(1500, 1600), MapRenderer.TileAt(at + new Vector2(20f, 0f), 10));
        // Past the diamond's right corner lies the tile to the east-north-east.
        Assert.Equal(new Vector2Int(1501, 1599), MapRenderer.TileAt(at + new Vector2(24f, 0f), 10));
        // Two z steps higher, the same tile is drawn 8 units higher.
        Assert.Equal(new Vector2Int(1500, 1600), MapRenderer.TileAt(at + new Vector2(0f, 8f), 12));
    }

    [Fact]
    public void StaticArtAndGumpsAreReadFromTheClientFiles()
    {
        if (FreshStart.Phase == null)
        {
            using var dir = new TempDir();
            FreshStart.Run(this, nameof(StaticArtAndGumpsAreReadFromTheClientFiles), "art", dir.Path);
            return;
        }
        string data = ClientFiles.Write(Path.GetFullPath("data"));
        // Static art: header, width 3, height 2, each row's start, then runs of (skip, length,
        // pixels) ended by (0, 0).
        ushort[] art = { 0, 0, 3, 2, 0, 6, 1, 2, 0x7C00, 0x03E0, 0, 0, 0, 1, 0x001F, 0, 0 };
        Uop.Write(Path.Combine(data, "artLegacyMUL.uop"), ($"build/artlegacymul/{0x4000 + 0x1234:D8}.tga", Bytes(art), true));
        // A gump: width 2, height 2, each row's start in fours, then (colour, run) pairs.
        ushort[] gump = { 2, 0, 2, 0, 2, 0, 4, 0, 0x7C00, 1, 0, 1, 0x001F, 2 };
        Uop.Write(Path.Combine(data, "gumpartLegacyMUL.uop"), ("build/gumpartlegacymul/00000007.tga", Bytes(gump), false));
        var map = new GameObject("Map").AddComponent<MapRenderer>();

        Sprite s = map.GetStaticSprite(0x1234);
        Color32 Px(Texture2D t, int x, int y) => t.GetPixels32()[y * t.width + x];
        // Rows run bottom-up in a texture; the pivot is the art's bottom centre.
        Assert.Equal((3, 2, new Vector2(1.5f, 0f)), (s.texture.width, s.texture.height, s.pivot));
        Assert.Equal(new[] { 0, 255, 0, 255 }, new int[] { Px(s.texture, 0, 1).a, Px(s.texture, 1, 1).r, Px(s.texture, 2, 1).r, Px(s.texture, 2, 1).g });
        Assert.Equal((255, 0), (Px(s.texture, 0, 0).b, (int)Px(s.texture, 1, 0).a));
        Assert.Null(map.GetStaticSprite(0x1235));

        Texture2D g = map.GetGump(7);
        Assert.Equal((255, 0, 255, 255), (Px(g, 0, 1).r, (int)Px(g, 1, 1).a, Px(g, 0, 0).b, Px(g, 1, 0).b));
    }

    static byte[] Bytes(ushort[] words)
    {
        var b = new byte[words.Length * 2];
        System.Buffer.BlockCopy(words, 0, b, 0, b.Length);
        return b;
    }
}

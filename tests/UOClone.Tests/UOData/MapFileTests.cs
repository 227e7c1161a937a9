using System;
using System.IO;
using UOClone.UOData;
using Xunit;

namespace UOClone.Tests.UOData;

public class MapFileTests
{
    // A 2x3-block map: block k (column-major, bx * 3 + by) holds cell i as id k * 64 + i at z k - 3.
    // The stream is split into two chunks at byte 300, inside block 1.
    private static MapFile Open(TempDir dir, int blocksHeight = 3)
    {
        var stream = new byte[6 * MapFile.BlockSize];
        for (int k = 0; k < 6; k++)
            for (int i = 0; i < 64; i++)
            {
                int o = k * MapFile.BlockSize + 4 + i * 3;
                BitConverter.TryWriteBytes(stream.AsSpan(o), (ushort)(k * 64 + i));
                stream[o + 2] = (byte)(sbyte)(k - 3);
            }
        Uop.Write(dir.File("map.uop"), ("build/testmap/00000000.dat", stream[..300], false),
            ("build/testmap/00000001.dat", stream[300..], false));

        // Block 4 (1, 1) has two statics and a stray byte at 3 in statics.mul; the rest have none.
        var idx = new byte[6 * 12];
        for (int k = 0; k < 6; k++) BitConverter.TryWriteBytes(idx.AsSpan(k * 12), uint.MaxValue);
        BitConverter.TryWriteBytes(idx.AsSpan(0), 0u);
        BitConverter.TryWriteBytes(idx.AsSpan(4 * 12), 3u);
        BitConverter.TryWriteBytes(idx.AsSpan(4 * 12 + 4), 15);
        dir.Write("staidx.mul", idx);
        dir.Write("statics.mul", new byte[] { 0, 0, 0, 0x34, 0x12, 7, 2, 0xFB, 0x21, 0, 0, 1, 0, 3, 4, 5, 0, 0x77 });
        return new MapFile(dir.File("map.uop"), "testmap", dir.File("staidx.mul"), dir.File("statics.mul"), 2, blocksHeight);
    }

    [Theory]
    [InlineData(0, 8, 64, -2)]      // block 1, cell 0: from the first chunk
    [InlineData(3, 12, 99, -2)]     // block 1, cell 35: from the second chunk
    [InlineData(9, 2, 209, 0)]      // bx 1 is block 3: blocks run down a column first
    [InlineData(-5, 999, 184, -1)]  // clamped to (0, 23): block 2, cell 56
    public void GetLandCell_ReadsColumnMajorBlocksAcrossChunks(int x, int y, int id, int z)
    {
        using var dir = new TempDir();
        using var map = Open(dir);
        var cell = map.GetLandCell(x, y);
        Assert.Equal((id, z), ((int)cell.Id, (int)cell.Z));
    }

    [Fact]
    public void ReadStatics_ReadsWholeRecordsAndEmptyBlocks()
    {
        using var dir = new TempDir();
        using var map = Open(dir);
        var tiles = map.ReadStatics(1, 1);
        Assert.Equal(2, tiles.Length);
        Assert.Equal((0x1234, 7, 2, -5, 0x21), Fields(tiles[0]));
        Assert.Equal((0x100, 0, 3, 4, 5), Fields(tiles[1]));
        Assert.Empty(map.ReadStatics(0, 0));
        Assert.Empty(map.ReadStatics(0, 1));

        static (int, int, int, int, int) Fields(StaticTile t) => (t.Id, t.X, t.Y, t.Z, t.Hue);
    }

    [Fact]
    public void Open_RejectsAStreamShorterThanTheMap()
    {
        using var dir = new TempDir();
        Assert.Throws<InvalidDataException>(() => Open(dir, blocksHeight: 4));
    }
}

/*
 * Builds a tiledata file of the expected size, checks the land and static records read back, then
 * checks that a file of another size is rejected.
 */
using System;
using System.IO;
using System.Text;
using UOClone.UOData;
using Xunit;

namespace UOClone.Tests.UOData;

public class TileDataTests
{
    /// <summary>
    /// 512 land groups, each a 4-byte header followed by 32 records of 30 bytes: flags (8), texture
    /// (2) and name (20).
    /// </summary>
    private const int LandBytes = 512 * (4 + 32 * 30);

    [Fact]
    public void Load_ReadsLandAndStaticRecordsPastTheGroupHeaders()
    {
        var buf = new byte[LandBytes + 2048 * (4 + 32 * 41)];
        // Land 33: second group, second record.
        int land = 964 + 4 + 30;
        BitConverter.TryWriteBytes(buf.AsSpan(land), (ulong)(TileFlag.Impassable | TileFlag.Wet));
        BitConverter.TryWriteBytes(buf.AsSpan(land + 8), (ushort)0x1234);
        Encoding.ASCII.GetBytes("grass\0sand").CopyTo(buf, land + 10);
        // Static 40: second group, ninth record; its name fills all 20 bytes.
        int st = LandBytes + (4 + 32 * 41) + 4 + 8 * 41;
        // Static 40 is group 1, record 8 of 41-byte records: weight at 8, layer at 9, anim at 14,
        // height at 20, name at 21. Bit 40 comes back in Flags too.
        BitConverter.TryWriteBytes(buf.AsSpan(st), (ulong)(TileFlag.Wearable | TileFlag.StairRight) | 1UL << 40);
        buf[st + 8] = 5; buf[st + 9] = 13;
        BitConverter.TryWriteBytes(buf.AsSpan(st + 14), (ushort)0x0203);
        buf[st + 20] = 7;
        Encoding.ASCII.GetBytes("a very long tile nam").CopyTo(buf, st + 21);

        using var dir = new TempDir();
        var td = new TileData(dir.Write("tiledata.mul", buf));

        Assert.Equal(TileFlag.Impassable | TileFlag.Wet, td.Land[33].Flags);
        Assert.Equal((0x1234, "grass"), ((int)td.Land[33].TextureId, td.Land[33].Name));
        var s = td.Statics[40];
        Assert.Equal((ulong)(TileFlag.Wearable | TileFlag.StairRight) | 1UL << 40, (ulong)s.Flags);
        Assert.Equal((5, 13, 0x0203, 7, "a very long tile nam"), ((int)s.Weight, (int)s.Layer, (int)s.AnimId, (int)s.Height, s.Name));
        // A name that fills all 20 bytes keeps every character, and a zeroed record's name is
        // empty.
        Assert.Equal("", td.Statics[41].Name);
    }

    [Fact]
    public void Load_RejectsAFileOfAnotherSize()
    {
        using var dir = new TempDir();
        // Static records of 37 bytes give the file the wrong size.
        Assert.Throws<NotSupportedException>(() => new TileData(dir.Write("tiledata.mul", new byte[LandBytes + 2048 * (4 + 32 * 37)])));
    }
}

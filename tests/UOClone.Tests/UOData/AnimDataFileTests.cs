/*
 * Reads one animdata entry from a hand-built file and checks its frames, its interval, an empty
 * entry and an entry past the end.
 */
using UOClone.UOData;
using Xunit;

namespace UOClone.Tests.UOData;

public class AnimDataFileTests
{
    [Fact]
    public void TryGet_ReadsSignedFrameOffsetsPastTheGroupHeaders()
    {
        // Two groups of 8; entry 9 sits at 9 * 68 + 2 * 4.
        var buf = new byte[2 * (4 + 8 * 68)];
        // 9 * 68 + 8 = 620, because two 4-byte group headers come before entry 9. The signed bytes
        // 0, -2 and 3 are added to 9, giving frames 9, 7 and 12.
        int e = 9 * 68 + 8;
        buf[e] = 0; buf[e + 1] = unchecked((byte)-2); buf[e + 2] = 3;
        buf[e + 65] = 3; buf[e + 66] = 7;
        using var dir = new TempDir();
        var data = new AnimDataFile(dir.Write("animdata.mul", buf));

        Assert.True(data.TryGet(9, out var frames, out byte interval));
        Assert.Equal(new[] { 9, 7, 12 }, frames);
        Assert.Equal(7, interval);
        Assert.False(data.TryGet(10, out frames, out _));   // no frames
        Assert.Empty(frames);
        Assert.False(data.TryGet(16, out _, out _));        // past the file
    }
}

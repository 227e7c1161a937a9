using System;
using UOClone.UOData;
using Xunit;

namespace UOClone.Tests.UOData;

public class HueFileTests
{
    private const ushort Grey5 = 5 << 10 | 5 << 5 | 5;

    // One whole group (hue 2's ramp is 0x100 + j) and a partial group that is dropped.
    private static HueFile Load(TempDir dir)
    {
        var buf = new byte[708 + 100];
        for (int j = 0; j < 32; j++) BitConverter.TryWriteBytes(buf.AsSpan(4 + 2 * 88 + j * 2), (ushort)(0x100 + j));
        return new HueFile(dir.Write("hues.mul", buf));
    }

    [Fact]
    public void Load_ReadsEachHuesRampPastTheGroupHeader()
    {
        using var dir = new TempDir();
        var hues = Load(dir);
        Assert.Equal(8, hues.Count);
        Assert.Equal(0x11F, hues.Ramp(2)[31]);
        Assert.Null(hues.Ramp(8));
    }

    [Theory]
    [InlineData(Grey5, 3, 0x105)]   // 1-based hue 3 is ramp 2, slot from the red channel
    [InlineData(Grey5, 0, Grey5)]   // hue 0: unhued
    [InlineData(0, 3, 0)]           // colour 0 stays transparent
    [InlineData(Grey5, 9, Grey5)]   // past the last hue
    public void Apply_MapsThroughTheOneBasedHue(int colour, int hue, int expected)
    {
        using var dir = new TempDir();
        Assert.Equal(expected, Load(dir).Apply((ushort)colour, hue));
    }

    [Theory]
    [InlineData(0x8000 | Grey5, true)]
    [InlineData(5 << 10 | 4 << 5 | 5, false)]
    public void IsGray_ComparesTheThreeChannels(int colour, bool grey) => Assert.Equal(grey, HueFile.IsGray((ushort)colour));
}

/*
 * Checks radar colour lookups. Land(0x4001) reads entry 1 and Static(1) reads entry 0x4001, so
 * statics start at entry 0x4000.
 */
using System;
using UOClone.UOData;
using Xunit;

namespace UOClone.Tests.UOData;

public class RadarColFileTests
{
    [Fact]
    public void LandAndStatic_ReadTheirHalvesWidenedTo8Bits()
    {
        var buf = new byte[(0x4001 + 1) * 2];
        BitConverter.TryWriteBytes(buf.AsSpan(1 * 2), (ushort)(31 << 10 | 1));
        BitConverter.TryWriteBytes(buf.AsSpan(0x4001 * 2), (ushort)(16 << 5));
        using var dir = new TempDir();
        var radar = new RadarColFile(dir.Write("radarcol.mul", buf));

        // Each 5-bit channel widens to 8 bits, e.g. 31 becomes 255, 1 becomes 8 and 16 becomes
        // 132.
        Assert.Equal(((byte)255, (byte)0, (byte)8), radar.Land(0x4001));
        Assert.Equal(((byte)0, (byte)132, (byte)0), radar.Static(1));
        Assert.Equal(((byte)0, (byte)0, (byte)0), radar.Static(2));   // past the short file
    }
}

/*
 * Checks the animation helpers: slot indices from body, action and direction, frame decoding from
 * a hand-built idx/mul pair, action-to-group columns per body type, and body classing. A loaded
 * mob types table overrides that classing through the static AnimFile.Types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UOClone.UOData;
using Xunit;
using static UOClone.UOData.AnimFile;

namespace UOClone.Tests.UOData;

public class AnimFileTests
{
    /// <summary>
    /// The expected slots fit 110 per body below 200, 65 per body from 200 and 175 from 400, with
    /// five per action, e.g. 100 * 110 + 1 * 5 + 2 = 11007.
    /// </summary>
    [Theory]
    [InlineData(100, 1, 2, 11007)]
    [InlineData(201, 2, 3, 22078)]
    [InlineData(401, 34, 4, 35349)]
    public void IndexOf_UsesTheLayoutOfTheBodysRange(int body, int action, int dir, int index) =>
        Assert.Equal(index, AnimFile.IndexOf(body, action, dir));

    /// <summary>
    /// Packs a run header: x and y as 10-bit two's complement in bits 22-31 and 12-21, with the
    /// pixel count below them. Run(-1, -2, 3) stores x as 0x3FF.
    /// </summary>
    private static uint Run(int x, int y, int length) => (uint)((x & 0x3FF) << 22 | (y & 0x3FF) << 12 | length);

    [Fact]
    public void Read_DecodesRunsAgainstTheAnchor()
    {
        // Entry (body 1, action 2, direction 3) = 123: palette 1..3, a 3x2 frame anchored at (1, 0)
        // whose rows sit at y -2 and -1, and a second frame whose offset lies past the entry.
        var entry = new List<byte>();
        var palette = new ushort[256];
        palette[1] = 0x1111; palette[2] = 0x2222; palette[3] = 0x3333;
        foreach (var c in palette) entry.AddRange(BitConverter.GetBytes(c));
        // Frame count 2, then offsets 12 and 5000 measured from this count field. An offset of 12
        // skips the count and both offsets to reach the first frame header.
        entry.AddRange(BitConverter.GetBytes(2));
        entry.AddRange(BitConverter.GetBytes(12));
        entry.AddRange(BitConverter.GetBytes(5000));
        // Anchor (1, 0), width 3, height 2. Run y values -2 and -1 become rows 0 and 1, and x -1
        // becomes column 0.
        foreach (short v in new short[] { 1, 0, 3, 2 }) entry.AddRange(BitConverter.GetBytes(v));
        entry.AddRange(BitConverter.GetBytes(Run(-1, -2, 3))); entry.AddRange(new byte[] { 1, 0, 2 });
        // Starts at row 1, column 1; its third pixel would fall in column 3, past the width. The
        // next run writes column 0 of that row as 0x2222.
        entry.AddRange(BitConverter.GetBytes(Run(0, -1, 3))); entry.AddRange(new byte[] { 3, 3, 3 });   // last pixel clipped
        entry.AddRange(BitConverter.GetBytes(Run(-1, -1, 1))); entry.Add(2);
        entry.AddRange(BitConverter.GetBytes(0x7FFF7FFF));

        // 124 records of 12 bytes, so slot 123 exists. It points 16 bytes into the mul and carries
        // the entry's length.
        var idx = new byte[124 * 12];
        BitConverter.TryWriteBytes(idx.AsSpan(123 * 12), 16);
        BitConverter.TryWriteBytes(idx.AsSpan(123 * 12 + 4), entry.Count);
        using var dir = new TempDir();
        var mul = new byte[16];
        using var anim = new AnimFile(dir.Write("anim.idx", idx), dir.Write("anim.mul", [.. mul, .. entry]));

        var frames = anim.Read(1, 2, 3);
        Assert.Equal(2, frames.Length);
        Assert.Equal((1, 0, 3, 2), (frames[0].CenterX, frames[0].CenterY, frames[0].Width, frames[0].Height));
        Assert.Equal(new ushort[] { 0x1111, 0, 0x2222, 0x2222, 0x3333, 0x3333 }, frames[0].Pixels);
        // The second frame's offset lies past the entry, so that frame reads back empty, with
        // width 0.
        Assert.Equal(0, frames[1].Width);
        Assert.True(anim.HasAnimation(1, 2, 3));
        Assert.False(anim.HasAnimation(1, 2, 2));
        Assert.Empty(anim.Read(1, 2, 2));
        Assert.Empty(anim.Read(500, 0, 0));   // past the index
    }

    [Fact]
    public void Read_AnEntryShorterThanItsPaletteHoldsNoFrames()
    {
        // One record whose 100-byte entry is shorter than the 512-byte palette.
        var idx = new byte[12];
        BitConverter.TryWriteBytes(idx.AsSpan(4), 100);
        using var dir = new TempDir();
        BitConverter.TryWriteBytes(idx.AsSpan(0), 16);
        using var anim = new AnimFile(dir.Write("anim.idx", idx), dir.Write("anim.mul", new byte[116]));
        Assert.Empty(anim.Read(0, 0, 0));
    }

    [Theory]
    [InlineData(AnimBodyType.Monster, AnimAction.RideRun, 0)]
    [InlineData(AnimBodyType.Monster, AnimAction.RideAttack, 4)]
    [InlineData(AnimBodyType.Monster, AnimAction.WarStand, 1)]
    [InlineData(AnimBodyType.SeaMonster, AnimAction.ArmedRun, 1)]
    [InlineData(AnimBodyType.Animal, AnimAction.Attack, 5)]
    [InlineData(AnimBodyType.Animal, AnimAction.RideStand, 2)]
    [InlineData(AnimBodyType.Human, AnimAction.WarStandTwoHanded, AnimationGroups.StandTwoHandedAttack)]
    [InlineData(AnimBodyType.Equipment, AnimAction.RideWalk, AnimationGroups.OnMountRideSlow)]
    public void GroupFor_PicksTheColumnOfTheBodyType(AnimBodyType type, AnimAction action, int group) =>
        Assert.Equal(group, AnimFile.GroupFor(type, action));

    [Fact]
    public void ClassOf_PrefersTheMobTypesOverTheRanges()
    {
        Assert.Equal((AnimBodyType.Monster, AnimBodyType.Animal, AnimBodyType.Human), (ClassOf(199), ClassOf(250), ClassOf(400)));
        using var dir = new TempDir();
        File.WriteAllText(dir.File("mobtypes.txt"), "250 HUMAN\n");
        // Types is static; the finally block clears it so that mapping 250 to Human does not carry
        // into other tests.
        AnimFile.Types = MobTypes.Load(dir.File("mobtypes.txt"));
        try
        {
            Assert.True(AnimFile.IsHumanBody(250));
            Assert.Equal(AnimationGroups.Stand, AnimFile.GroupFor(250, AnimAction.Stand));
        }
        finally { AnimFile.Types = null; }
    }

    [Theory]
    [InlineData(AnimationGroups.AttackBow, AnimationGroups.OnMountAttackBow)]
    [InlineData(AnimationGroups.AttackCrossbow, AnimationGroups.OnMountAttackCrossbow)]
    [InlineData(AnimationGroups.AttackTwoHandedWide, AnimationGroups.OnMountAttack)]
    public void MountedSwing_KeepsTheBowAndCrossbowGroups(int onFoot, int mounted) =>
        Assert.Equal(mounted, AnimFile.MountedSwing(onFoot));
}

/*
 * Checks where container slots are drawn and how a drop position is kept inside a layout's region,
 * for a known bag, for unknown graphics that fall back to the default, and for a narrow region.
 */
using UOClone.Shared;
using Xunit;

namespace UOClone.Tests.Shared;

public class ContainerLayoutsTests
{
    [Theory]
    [InlineData(3701, 5, 83, 112)]   // a 4x2 grid centred 7 and 15 pixels into (44, 65)-(186, 159)
    [InlineData(3701, -9, 83, 80)]   // a negative slot past the grid wraps
    [InlineData(9999, 0, 51, 80)]    // unknown graphics use the default layout
    public void SlotPosition_LaysSlotsOnTheCentredGrid(int graphic, int slot, int x, int y)
    {
        // Slot -9 lands on the cell of slot 1. It shares slot 5's column (x 83) but sits in the
        // first row (y 80).
        ContainerLayouts.SlotPosition(ContainerLayouts.For((ushort)graphic), slot, out int sx, out int sy);
        Assert.Equal((x, y), (sx, sy));
    }

    [Fact]
    public void ClampAndFits_KeepASocketInsideTheRegion()
    {
        var bag = ContainerLayouts.For(3701);
        int x = 500, y = 0;
        // An x of 500 is pulled back to 154, the largest x that still fits, and a y of 0 is raised
        // to the region's top at 65.
        ContainerLayouts.Clamp(bag, ref x, ref y);
        Assert.Equal((154, 65), (x, y));
        Assert.True(ContainerLayouts.Fits(bag, x, y));
        Assert.False(ContainerLayouts.Fits(bag, x + 1, y));

        // In this narrow layout slot 3 falls on (10, 10), the point where the region starts, and
        // that point still counts as fitting.
        var narrow = new ContainerLayout(1, 10, 10, 30, 20);
        ContainerLayouts.SlotPosition(narrow, 3, out x, out y);
        Assert.Equal((10, 10), (x, y));
        Assert.True(ContainerLayouts.Fits(narrow, 10, 10));
    }
}

/*
 * Checks the carving table: yields are looked up by the exact template name, case included, and
 * the blade graphics include the skinning knife along with other blades.
 */
using UOClone.Shared;
using Xunit;

namespace UOClone.Tests.Shared;

public class CarveTableTests
{
    [Fact]
    public void TryGet_FindsTheYieldByExactTemplate()
    {
        Assert.True(CarveTable.TryGet("sheep", out var sheep));
        Assert.Equal((0, 3, MeatKind.LambLeg, 0, 3), (sheep.Hides, sheep.Meat, sheep.Meal, sheep.Feathers, sheep.Wool));
        // A miss returns false with an empty yield, and a name that differs only in case counts as
        // a miss. A null template also just returns false.
        Assert.False(CarveTable.TryGet("Sheep", out var miss));
        Assert.True(miss.IsEmpty);
        Assert.False(CarveTable.TryGet(null, out _));
    }

    [Theory]
    [InlineData(0x0EC5, true, true)]
    [InlineData(0x0F61, true, false)]
    [InlineData(0x0F50, false, false)]
    public void Blades_IncludeTheSkinningKnife(int graphic, bool blade, bool knife) =>
        Assert.Equal((blade, knife), (CarveTable.IsBlade(graphic), CarveTable.IsSkinningKnife(graphic)));
}

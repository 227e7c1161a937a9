/*
 * Tests the crafting tables. It covers which tool graphics open which recipe book, the alchemy
 * book built from the potion table, the odds of an exceptional result, and the material lost on
 * failure. It also covers which recipes melt back to ingots and for how much, and the shape of the
 * success curve for each skill.
 */
using System.Linq;
using UOClone.Shared;
using Xunit;

namespace UOClone.Tests.Shared;

public class CraftTableTests
{
    [Theory]
    [InlineData(0x13E4, CraftTable.SmithHammer)]
    [InlineData(CraftTable.Tongs, CraftTable.SmithHammer)]
    [InlineData(0x1035, CraftTable.Saw)]
    [InlineData(0x1EBD, CraftTable.TinkerTools)]
    [InlineData(0x1023, CraftTable.FletcherTools)]
    public void For_MapsToolVariantsToTheirBook(int variant, int tool)
    {
        // Assert.Same compares references, so each variant must return the very same array
        // instance as the main tool, not an equal copy.
        Assert.NotNull(CraftTable.For((ushort)tool));
        Assert.Same(CraftTable.For((ushort)tool), CraftTable.For((ushort)variant));
    }

    [Fact]
    public void For_BuildsAlchemyFromThePotionsAndKnowsNoOtherTool()
    {
        // Alchemy holds one recipe per potion, while the scribe pen gets null, so callers of For
        // must handle a tool that has no book.
        var alchemy = CraftTable.For(CraftTable.MortarPestle);
        Assert.Equal(PotionTable.All.Count, alchemy.Length);
        var heal = alchemy.Single(r => r.Output == 0x0F0C);
        Assert.Equal((SkillName.Alchemy, 0x0F85, 1), (heal.Skill, (int)heal.Materials[0].id, (int)heal.Materials[0].amount));
        Assert.Null(CraftTable.For(CraftTable.ScribePen));
        Assert.True(CraftTable.IsCraftTool(0x0FC0));
        Assert.False(CraftTable.IsCraftTool(0x1234));
        Assert.True(CraftTable.IsToolFor(CraftTable.Skillet, SkillName.Cooking));
        Assert.False(CraftTable.IsToolFor(CraftTable.Saw, SkillName.Tinkering));
        Assert.True(CraftTable.IsCookable(CraftTable.RawFish));
        Assert.False(CraftTable.IsCookable(CraftTable.FishSteak));
    }

    /// <summary>
    /// The chance is success minus a threshold that falls with skill and is held between 0.45 and
    /// 0.6. At skill 98 the threshold is 0.51, so a success of 0.9 gives 0.39.
    /// </summary>
    [Theory]
    [InlineData(0.9, 98, 0.39)]
    [InlineData(0.5, 90, 0.0)]    // threshold held at 0.6, and never negative
    [InlineData(0.9, 120, 0.45)]  // threshold held at 0.45
    public void ExceptionalChance_FallsWithTheThreshold(double success, double skill, double chance) =>
        Assert.Equal(chance, CraftTable.ExceptionalChance(success, skill), 9);

    /// <summary>
    /// The loss is the need times a fraction, rounded up and never below one. With skill 100 and
    /// roll 0 the fraction is 0.375, so 3.75 becomes 4.
    /// </summary>
    [Theory]
    [InlineData(10, 100, 0, 4)]     // 10 x 0.375 rounds up
    [InlineData(0, 50, 0.5, 1)]     // never less than one
    public void FailureLoss_RoundsUpTheWaste(int need, double skill, double roll, int lost) =>
        Assert.Equal(lost, CraftTable.FailureLoss(need, skill, roll));

    [Fact]
    public void Recyclable_TakesForgedIngotItemsOnly()
    {
        var smith = CraftTable.For(CraftTable.SmithHammer);
        // Every smithing recipe is recyclable and no tinkering recipe is, while a null book gives
        // an empty list instead of throwing.
        Assert.Equal(smith.Length, CraftTable.Recyclable(smith).Count);
        Assert.Empty(CraftTable.Recyclable(CraftTable.For(CraftTable.TinkerTools)));
        Assert.Empty(CraftTable.Recyclable(null));
        var plate = smith.Single(r => r.Output == 0x1415);
        // A plate tunic returns 12 ingots, and a recipe that uses a single ingot still returns
        // one.
        Assert.Equal(12, CraftTable.RecycleReturn(plate));
        Assert.Equal(1, CraftTable.RecycleReturn(new Recipe(SkillName.Blacksmith, "a nail", 0, 1, 1, [(CraftTable.Ingot, 1)], true)));
    }

    /// <summary>
    /// Tailoring and fletching start at a 0.5 chance at a recipe's minimum, cooking and smithing
    /// start at zero, and each skill has its own span.
    /// </summary>
    [Theory]
    [InlineData(SkillName.Tailoring, 25, 0.5)]
    [InlineData(SkillName.Fletching, 40, 0.5)]
    [InlineData(SkillName.Cooking, 100, 0)]
    [InlineData(SkillName.Blacksmith, 50, 0)]
    public void SkillSpanOfAndChanceAtMin_ShapeTheSuccessCurve(SkillName skill, double span, double atMin)
    {
        Assert.Equal(span, CraftTable.SkillSpanOf(skill), 9);
        Assert.Equal(atMin, CraftTable.ChanceAtMin(skill));
    }

    [Theory]
    [InlineData(0x0F52, true)]   // dagger
    [InlineData(0x1415, true)]   // plate tunic
    [InlineData(0x0F9F, false)]  // scissors
    public void CanBeExceptional_OnlyWeaponsAndArmor(int graphic, bool can) =>
        Assert.Equal(can, CraftTable.CanBeExceptional((ushort)graphic));
}

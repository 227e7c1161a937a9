/*
 * Checks the armor table: hit-location chances must add up to one, each chance must equal the
 * coverage reported for that layer, and base ratings belong only to graphics counted as armor.
 */
using System.Linq;
using UOClone.Shared;
using Xunit;

namespace UOClone.Tests.Shared;

public class ArmorTableTests
{
    [Fact]
    public void HitLocations_SumToOneAndMatchCoverage()
    {
        Assert.Equal(1.0, ArmorTable.HitLocations.Sum(h => h.chance), 9);
        foreach (var (layer, chance) in ArmorTable.HitLocations)
            Assert.Equal(chance, ArmorTable.CoverageOf(layer));
        // Spot values: outer legs cover 0.22 and the shirt 0.35, while a ring covers nothing.
        Assert.Equal((0.22, 0.35, 0.0), (ArmorTable.CoverageOf(Layer.OuterLegs), ArmorTable.CoverageOf(Layer.Shirt), ArmorTable.CoverageOf(Layer.Ring)));
    }

    [Theory]
    [InlineData(0x1415, 40, true)]
    [InlineData(0x0F51, 0, false)]
    public void BaseOf_RatesArmorAndNothingElse(int graphic, int rating, bool armor) =>
        Assert.Equal((rating, armor), (ArmorTable.BaseOf((ushort)graphic), ArmorTable.IsArmor((ushort)graphic)));
}

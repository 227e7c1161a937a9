/*
 * Checks two AnimationGroups lookups: the listed two-handed stance ids, and the mapping of each
 * group to its peaceful form.
 */
using UOClone.UOData;
using Xunit;
using static UOClone.UOData.AnimationGroups;

namespace UOClone.Tests.UOData;

public class AnimationGroupsTests
{
    [Theory]
    [InlineData(0x0263, true)]
    [InlineData(0x026A, false)]   // inside the range, not listed
    [InlineData(0x0100, false)]
    public void IsTwoHandedStance_MatchesTheListedIds(int animId, bool twoHanded) =>
        Assert.Equal(twoHanded, AnimationGroups.IsTwoHandedStance(animId));

    /// <summary>
    /// War, armed and two-handed forms fall back to their plain groups. GetHit has no such form and
    /// maps to itself.
    /// </summary>
    [Theory]
    [InlineData(WalkWarMode, WalkUnarmed)]
    [InlineData(RunArmed, RunUnarmed)]
    [InlineData(StandTwoHandedAttack, Stand)]
    [InlineData(GetHit, GetHit)]
    public void PeaceEquivalent_DropsTheArmedForms(int group, int peaceful) =>
        Assert.Equal(peaceful, AnimationGroups.PeaceEquivalent(group));
}

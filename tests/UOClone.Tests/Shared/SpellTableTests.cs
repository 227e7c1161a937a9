/*
 * Checks the spell table. Every spell except None must be known, listed in id order with eight per
 * circle, and its mana and minimum skill must be set by its circle. Each spell also needs a
 * nonzero sound, and each outcome needs its own result sentence.
 */
using System;
using System.Linq;
using UOClone.Shared;
using Xunit;

namespace UOClone.Tests.Shared;

public class SpellTableTests
{
    [Fact]
    public void TryGet_KnowsEverySpellInIdOrderEightToACircle()
    {
        // The starter book must list every spell id except None, in enum order.
        var ids = Enum.GetValues<SpellId>().Where(id => id != SpellId.None).ToArray();
        Assert.Equal(ids, SpellTable.StarterBook);
        foreach (var id in ids)
        {
            Assert.True(SpellTable.TryGet(id, out var info), id.ToString());
            // The circle is (id - 1) / 8 + 1 in integer division, so ids 1 to 8 form circle 1 and
            // id 9 starts circle 2.
            Assert.Equal((id, ((int)id - 1) / 8 + 1), (info.Id, info.Circle));
            Assert.Equal((SpellTable.ManaForCircle(info.Circle), SpellTable.MinSkillForCircle(info.Circle)), (info.Mana, info.MinSkill));
            Assert.NotEqual(0, SpellTable.SoundOf(id));
        }
        Assert.False(SpellTable.TryGet(SpellId.None, out _));
    }

    /// <summary>
    /// Minimum skill rises by 100 / 7 per circle and reaches 80 at circle 7. Counted down from
    /// there, circle 1 would be -5.71, so it is held at 0.
    /// </summary>
    [Theory]
    [InlineData(1, 4, 0.0)]            // -5.71 held at 0
    [InlineData(7, 40, 80.0)]
    [InlineData(8, 50, 94.285714286)]
    public void ManaAndMinSkill_RiseWithTheCircle(int circle, int mana, double minSkill)
    {
        Assert.Equal(mana, SpellTable.ManaForCircle(circle));
        Assert.Equal(minSkill, SpellTable.MinSkillForCircle(circle), 6);
    }

    /// <summary>
    /// The sentence depends on the target name, self-targeting and the effect amount. For an area
    /// spell with a null target, effect 0 reads as finding nobody and a count names the foes
    /// struck. A heal on oneself reads as "themselves".
    /// </summary>
    [Theory]
    [InlineData(SpellId.MagicArrow, "Bob", false, 7, "strikes Bob with Magic Arrow for 7 damage.")]
    [InlineData(SpellId.Earthquake, null, false, 0, "casts Earthquake, and it finds nobody.")]
    [InlineData(SpellId.Earthquake, null, false, 1, "strikes 1 foe with Earthquake.")]
    [InlineData(SpellId.Heal, "Bob", true, 3, "heals themselves for 3 hit points.")]
    [InlineData(SpellId.Heal, "Bob", false, 0, "casts Heal on Bob, already whole.")]
    [InlineData(SpellId.Poison, null, false, 0, "casts Poison at nobody, who resists it.")]
    [InlineData(SpellId.Curse, "Bob", false, 2, "casts Curse on Bob.")]
    [InlineData(SpellId.Invisibility, "Bob", true, 0, "fades from sight.")]
    [InlineData(SpellId.FireField, null, false, 0, "lays Fire Field across the ground.")]
    [InlineData(SpellId.NightSight, null, false, 1, "casts Night Sight on themselves.")]
    public void ResultSentence_NamesTargetAndOutcome(SpellId id, string target, bool self, int effect, string sentence)
    {
        SpellTable.TryGet(id, out var info);
        Assert.Equal(sentence, SpellTable.ResultSentence(info, target, self, effect));
    }
}

/*
 * Exercises the character-creation rules. Every built-in template must pass Validate, and each
 * broken rule must be refused with a message that names it. Rebalance must move one stat to a
 * wanted value while the sum of all three stays the same.
 */
using System;
using System.Linq;
using UOClone.Shared;
using Xunit;

namespace UOClone.Tests.Shared;

public class CharacterCreationTests
{
    [Fact]
    public void Templates_AllPassValidation()
    {
        foreach (var t in CharacterCreation.Templates)
            Assert.True(CharacterCreation.Validate("Tester", t.Str, t.Dex, t.Int, t.Skills, CharacterCreation.SkinHueFirst, out string error),
                t.Name + ": " + error);
    }

    /// <summary>
    /// Turns "Name:points,..." into skill picks. A numeric name such as "200" still parses, because
    /// Enum.Parse accepts numbers, and that gives the undefined skill used in the "not a skill"
    /// row.
    /// </summary>
    private static SkillPick[] Picks(string spec) => spec.Split(',')
        .Select(p => p.Split(':')).Select(p => new SkillPick(Enum.Parse<SkillName>(p[0]), int.Parse(p[1]))).ToArray();

    /// <summary>
    /// Each row breaks one rule and keeps the rest valid. The reason is matched as a substring of
    /// the error, so rewording those phrases breaks these rows.
    /// </summary>
    [Theory]
    [InlineData(" ", 50, 20, 10, "Swords:50,Tactics:30,Healing:20", 1002, "needs a name")]
    [InlineData("Bob ", 50, 20, 10, "Swords:50,Tactics:30,Healing:20", 1002, "begin or end with a space")]
    [InlineData("Bo", 50, 20, 10, "Swords:50,Tactics:30,Healing:20", 1002, "3 to 24 characters")]
    [InlineData("1Bob", 50, 20, 10, "Swords:50,Tactics:30,Healing:20", 1002, "begin with a letter")]
    [InlineData("Bob!", 50, 20, 10, "Swords:50,Tactics:30,Healing:20", 1002, "apostrophes and hyphens only")]
    [InlineData("O'-Neil", 50, 20, 10, "Swords:50,Tactics:30,Healing:20", 1002, "two separators")]
    [InlineData("Bob", 70, 5, 5, "Swords:50,Tactics:30,Healing:20", 1002, "Each stat must be 10 to 60")]
    [InlineData("Bob", 30, 30, 30, "Swords:50,Tactics:30,Healing:20", 1002, "total exactly 80")]
    [InlineData("Bob", 50, 20, 10, "Swords:50,Tactics:50", 1002, "exactly 3 skills")]
    [InlineData("Bob", 50, 20, 10, "Swords:50,200:30,Healing:20", 1002, "not a skill")]
    [InlineData("Bob", 50, 20, 10, "Swords:60,Tactics:20,Healing:20", 1002, "cannot pass 50")]
    [InlineData("Bob", 50, 20, 10, "AnimalLore:50,Tactics:30,AnimalLore:20", 1002, "Animal Lore is chosen twice")]
    [InlineData("Bob", 50, 20, 10, "Swords:50,Tactics:30,Healing:10", 1002, "total exactly 100")]
    [InlineData("Bob", 50, 20, 10, "Swords:50,Tactics:30,Healing:20", 1059, "not a skin tone")]
    public void Validate_RefusesWithTheReason(string name, int str, int dex, int intel, string skills, int hue, string reason)
    {
        Assert.False(CharacterCreation.Validate(name, str, dex, intel, Picks(skills), hue, out string error));
        Assert.Contains(reason, error);
    }

    /// <summary>
    /// Traced with StatMin and StatMax as bounds. In the first row index 0 needs 30 more, so index
    /// 1 gives 20 down to 10 and index 2 gives the last 10. In the third row only index 2 may give,
    /// and it has 20 to spare, so index 0 reaches 40 instead of 60.
    /// </summary>
    [Theory]
    [InlineData("20,30,30", 0, 50, "", "50,10,20")]    // ties go to the lower index
    [InlineData("50,10,20", 0, 10, "", "10,50,20")]    // lowering hands the points out
    [InlineData("20,30,30", 0, 60, "FTF", "40,30,10")] // locked slots give nothing; the rest is handed back
    [InlineData("20,30,30", 0, 50, "TFF", "20,30,30")] // a locked target stays
    public void Rebalance_KeepsTheTotal(string values, int index, int want, string locked, string expected)
    {
        int[] v = values.Split(',').Select(int.Parse).ToArray();
        // An empty lock string passes null, so every slot may give or take.
        bool[] lk = locked.Length == 0 ? null : locked.Select(c => c == 'T').ToArray();
        CharacterCreation.Rebalance(v, index, want, CharacterCreation.StatMin, CharacterCreation.StatMax, lk);
        Assert.Equal(expected, string.Join(",", v));
    }
}

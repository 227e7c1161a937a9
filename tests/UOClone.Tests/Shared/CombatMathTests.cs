/*
 * Pins the combat formulas: swing delay in half-second steps, hit chance from attack skill against
 * defense skill, and damage scaled by tactics, strength, anatomy and lumberjacking.
 */
using UOClone.Shared;
using Xunit;

namespace UOClone.Tests.Shared;

public class CombatMathTests
{
    /// <summary>
    /// Both rows fit a divisor of (stamina + 100) x speed. In the first row that is 201 x 50 =
    /// 10050. Stamina -100 makes it zero, so the result is 40000 half-seconds, which is 20000
    /// seconds.
    /// </summary>
    [Theory]
    [InlineData(101, 50, 1.5)]       // 40000 / 10050 = 3.98, floored to 3 half-seconds
    [InlineData(-100, 50, 20000.0)]  // a zero product divides by 1
    public void SwingDelaySeconds_IsQuantisedToHalfSeconds(int stamina, int speed, double seconds) =>
        Assert.Equal(seconds, CombatMath.SwingDelaySeconds(stamina, speed));

    /// <summary>
    /// Both rows fit (attack + 50) / ((defense + 50) x 2): 100 / 200 gives 0.5, and 150 / 100 is
    /// clamped to 1.
    /// </summary>
    [Theory]
    [InlineData(50, 50, 0.5)]
    [InlineData(100, 0, 1.0)]   // 150 / 100, clamped
    public void HitChance_ComparesTheSkills(double atk, double def, double chance) =>
        Assert.Equal(chance, CombatMath.HitChance(atk, def), 9);

    /// <summary>
    /// The rows fit a tactics factor of 0.5 + tactics / 100. Tactics 50 leaves a base of 10
    /// unchanged before the 30% bonus, and tactics 0 halves a base of 1.
    /// </summary>
    [Theory]
    [InlineData(10, 100, 100, 0, 0, 18)]   // 15 x 1.2
    [InlineData(10, 50, 0, 100, 0, 13)]    // anatomy 100: 20% + 10%
    [InlineData(10, 50, 0, 0, 100, 13)]    // lumberjacking 100: 20% + 10%
    [InlineData(1, 0, 0, 0, 0, 1)]         // 0.5 truncates to 0, raised to 1
    public void ScaleDamage_AppliesTacticsAndBonuses(int baseDamage, double tactics, int str, double anatomy, double lumber, int damage) =>
        Assert.Equal(damage, CombatMath.ScaleDamage(baseDamage, tactics, str, anatomy, lumber));
}

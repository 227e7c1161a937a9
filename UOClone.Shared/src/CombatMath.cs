using System;

namespace UOClone.Shared
{
    // Combat arithmetic, shared so the server resolving a swing and the client
    // predicting when its own swing will land can never disagree.
    public static class CombatMath
    {
        // The speed of an unarmed swing. Used for a character's fist fights and a
        // creature's natural attack.
        public const int WrestlingSpeed = 50;

        // Swing delay:
        //   Delay = (40000 / ((Stam + 100) * weaponSpeed)) * 0.5 s
        // floored, i.e. quantised to 0.5s steps — which is why a small stamina
        // change often does nothing: it only moves the delay once it crosses a boundary.
        public const double SwingNumerator = 40_000.0;
        public const int SwingStaminaOffset = 100;
        public const double SwingQuantum = 0.5;

        /// <summary>
        /// The divisor is kept at least 1, so a zero or negative product cannot divide by zero.
        /// Example: 100 stamina at speed 50 gives 40000 / 10000 = 4, so a 2.0 s delay.
        /// </summary>
        public static double SwingDelaySeconds(int stamina, int weaponSpeed) =>
            Math.Floor(SwingNumerator / Math.Max(1, (stamina + SwingStaminaOffset) * weaponSpeed)) * SwingQuantum;

        // Hit chance: (atk+50)/((def+50)*2), clamped to 0..1.
        public const double HitSkillOffset = 50.0;

        /// <summary>
        /// Equal skills give at most one half: 50 against 50 gives 100 / 200 = 0.5. The attacker
        /// reaches 1.0 only at 2×def + 50.
        /// </summary>
        public static double HitChance(double atkSkill, double defSkill) =>
            Math.Clamp((atkSkill + HitSkillOffset) / ((defSkill + HitSkillOffset) * 2.0), 0.0, 1.0);

        // Base damage is first scaled by tactics above or below 50
        // (basedamage + basedamage * ((tactics-50)/100)), then raised by str/5
        // percent. Anatomy and lumberjacking each add skill/5 percent, plus a
        // further 10 percent at 100 skill. A hit never does less than 1.
        public static int ScaleDamage(int baseDamage, double tactics, int str,
            double anatomy = 0.0, double lumberjacking = 0.0)
        {
            // Tactics 100 adds half again and tactics 0 halves: base 10 becomes 15 or 5.
            double scaled = baseDamage + baseDamage * ((tactics - HitSkillOffset) / 100.0);
            double bonus = str / 5.0 / 100.0;
            bonus += anatomy / 5.0 / 100.0;
            if (anatomy >= 100.0) bonus += 0.1;
            bonus += lumberjacking / 5.0 / 100.0;
            if (lumberjacking >= 100.0) bonus += 0.1;
            // Example: base 10, tactics 100 and str 100 give 15 × 1.2 = 18. The cast truncates
            // toward zero before the floor of 1 applies.
            return Math.Max(1, (int)(scaled + scaled * bonus));
        }
    }
}

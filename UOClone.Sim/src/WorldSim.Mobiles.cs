/*
 * Skill and stat growth for players. TryGainSkill rolls the use itself and, for non-NPCs, a gain
 * chance that falls as total skill and the skill's value rise. GainSkill raises by tenths under a
 * 700.0 total cap, possibly lowering a skill locked Down to make room, and then passes to
 * TryGainStatFromSkill. That method uses per-skill weights to try at most one stat. TryGainStat
 * caps each base stat at 100 and their sum at 225, and allows one gain per stat every 900 seconds.
 */
using System;
using UOClone.Shared;

namespace UOClone.Sim;

public sealed partial class WorldSim
{
    public event Action<SimMobile, SkillName, double>? SkillGained;
    public event Action<SimMobile, StatKind, int>? StatGained;

    /// <summary>Rolls a skill use against <paramref name="chance"/>; players may learn from it either way.</summary>
    public bool TryGainSkill(SimMobile mobile, SkillName skill, double chance = 0.5)
    {
        bool success = Rng.NextDouble() < chance;
        if (mobile.IsNpc) return success;

        double value = mobile.GetSkill(skill);
        // Example: total 350, skill 50, chance 0.5, success: (0.5 + 0.5) / 2 = 0.5, plus 0.25
        // gives 0.75, halved to 0.375. Harder uses raise it, and the floor is 0.01.
        double gainChance = (700.0 - SkillsTotal(mobile)) / 700.0;
        gainChance += (100.0 - value) / 100.0;
        gainChance /= 2.0;
        gainChance += (1.0 - chance) * (success ? 0.5 : 0.2);
        gainChance /= 2.0;
        if (gainChance < 0.01) gainChance = 0.01;

        // Skills below 10 always gain on use while the mobile is alive.
        if (!mobile.IsDead && (Rng.NextDouble() < gainChance || value < 10.0))
            GainSkill(mobile, skill);
        return success;
    }

    private static int SkillsTotalTenths(SimMobile mobile)
    {
        // Summing rounded tenths keeps the total exact; 7000 tenths is the 700.0 cap.
        int total = 0;
        foreach (SkillName skill in SkillNames.All)
            total += (int)Math.Round(mobile.GetSkill(skill) * 10.0);
        return total;
    }

    private static double SkillsTotal(SimMobile mobile) => SkillsTotalTenths(mobile) / 10.0;

    private void GainSkill(SimMobile mobile, SkillName skill)
    {
        double current = mobile.GetSkill(skill);
        if (current >= 100.0 || mobile.GetSkillLock(skill) != SkillLock.Up) return;

        // Skills at or below 10.0 gain 1 to 4 tenths at a time, others one tenth.
        int step = current <= 10.0 ? Rng.Next(4) + 1 : 1;
        int total = SkillsTotalTenths(mobile);
        bool lowered = false;

        // Near the cap a skill set to drop gives way to the one being raised.
        if (total / 7000.0 >= Rng.NextDouble())
        {
            // The chance of trying equals total over 7000, so 3500 tenths gives one in two. Only
            // the first Down-locked skill with at least step tenths is lowered.
            foreach (SkillName other in SkillNames.All)
            {
                if (other == skill || mobile.GetSkillLock(other) != SkillLock.Down) continue;
                int tenths = (int)Math.Round(mobile.GetSkill(other) * 10.0);
                if (tenths < step) continue;
                mobile.SetSkill(other, (tenths - step) / 10.0);
                total -= step;
                lowered = true;
                break;
            }
        }

        // Without room the skill stays put, but a lowered skill still raises StatsChanged.
        if (total + step <= 7000)
        {
            double raised = Math.Min(100.0, ((int)Math.Round(current * 10.0) + step) / 10.0);
            mobile.SetSkill(skill, raised);
            SkillGained?.Invoke(mobile, skill, raised);
            StatsChanged?.Invoke(mobile);
            TryGainStatFromSkill(mobile, skill);
            return;
        }
        if (lowered) StatsChanged?.Invoke(mobile);
    }

    private static (double Str, double Dex, double Int) StatGainsOf(SkillName skill) => skill switch
    {
        SkillName.Anatomy => (0.15, 0.15, 0.7),
        SkillName.Healing => (0.6, 0.6, 0.8),
        SkillName.Magery => (0.0, 0.0, 1.5),
        SkillName.Tactics => (0.0, 0.0, 0.0),
        SkillName.Parrying => (0.75, 0.25, 0.0),
        SkillName.Archery => (0.25, 0.75, 0.0),
        SkillName.Swords => (0.75, 0.25, 0.0),
        SkillName.Macing => (0.9, 0.1, 0.0),
        SkillName.Fencing => (0.45, 0.55, 0.0),
        SkillName.Wrestling => (0.9, 0.1, 0.0),
        _ => (0.0, 0.0, 0.0),
    };

    private void TryGainStatFromSkill(SimMobile mobile, SkillName skill)
    {
        var (str, dex, intel) = StatGainsOf(skill);
        // Weights are tried in Str, Dex, Int order and at most one stat is attempted; a Magery
        // gain has about a 4.5% chance of trying Int.
        if (str / 33.3 > Rng.NextDouble())
            TryGainStat(mobile, StatKind.Str);
        else if (dex / 33.3 > Rng.NextDouble())
            TryGainStat(mobile, StatKind.Dex);
        else if (intel / 33.3 > Rng.NextDouble())
            TryGainStat(mobile, StatKind.Int);
    }

    public bool TryGainStat(SimMobile mobile, StatKind stat)
    {
        if (mobile.IsNpc) return false;

        int baseValue = stat switch
        {
            StatKind.Str => mobile.BaseStr,
            StatKind.Dex => mobile.BaseDex,
            _ => mobile.BaseInt,
        };
        // The caps and cooldown read the base stats and last-gain times, while the gain is added
        // to Str, Dex or Int, and the event reports the old base plus 1.
        if (baseValue >= 100) return false;
        if (mobile.BaseStr + mobile.BaseDex + mobile.BaseInt >= 225) return false;

        double lastGain = stat switch
        {
            StatKind.Str => mobile.LastStrGain,
            StatKind.Dex => mobile.LastDexGain,
            _ => mobile.LastIntGain,
        };
        // Each stat can gain at most once per 900 seconds of Now.
        if (Now - lastGain < 900.0) return false;

        switch (stat)
        {
            case StatKind.Str:
                mobile.LastStrGain = Now;
                mobile.Str += 1;
                break;
            case StatKind.Dex:
                mobile.LastDexGain = Now;
                mobile.Dex += 1;
                break;
            default:
                mobile.LastIntGain = Now;
                mobile.Int += 1;
                break;
        }
        StatGained?.Invoke(mobile, stat, baseValue + 1);
        StatsChanged?.Invoke(mobile);
        return true;
    }
}

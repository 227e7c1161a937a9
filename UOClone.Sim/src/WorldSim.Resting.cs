/*
 * Timed recovery driven by RegenTick, which advances Now and, for each living mobile, restores one
 * hit, stamina or mana point whenever that pool's own timer is due. GameRules sets the intervals
 * from Str, Dex, and Int with Meditation. It also finishes due bandages. TryMeditate starts a
 * trance that feeds the mana interval and ends when mana is full or BreakMeditation runs.
 */
using System;
using UOClone.Shared;

namespace UOClone.Sim;

public sealed partial class WorldSim
{
    public void RegenTick(double now)
    {
        // RebasePendingTimers runs while Now still holds the previous tick's time.
        RebasePendingTimers(now);
        Now = now;
        _tickBuffer.Clear();
        // Iterating a copy keeps the loop valid if handlers add or remove mobiles.
        _tickBuffer.AddRange(_mobiles.Values);

        foreach (SimMobile m in _tickBuffer)
        {
            if (m.IsDead) continue;

            if (m.Invulnerable && (m.Hits < m.HitsMax || m.Stam < m.StamMax || m.Mana < m.ManaMax))
            {
                m.Hits = m.HitsMax;
                m.Stam = m.StamMax;
                m.Mana = m.ManaMax;
                HealthChanged?.Invoke(m);
                StatsChanged?.Invoke(m);
            }

            if (m.Hits < m.HitsMax && now >= m.NextHitsRegen)
            {
                m.NextHitsRegen = now + GameRules.HitsRegenSeconds(m.Str);
                m.Hits = Math.Min(m.HitsMax, m.Hits + 1);
                HealthChanged?.Invoke(m);
            }
            else if (m.Hits >= m.HitsMax)
            {
                // While full, the timer keeps moving forward, so the first point after damage
                // arrives one full interval later rather than at once.
                m.NextHitsRegen = now + GameRules.HitsRegenSeconds(m.Str);
            }

            if (m.Stam < m.StamMax && now >= m.NextStamRegen)
            {
                m.NextStamRegen = now + GameRules.StamRegenSeconds(m.Dex);
                m.Stam = Math.Min(m.StamMax, m.Stam + 1);
                StatsChanged?.Invoke(m);
            }
            else if (m.Stam >= m.StamMax)
            {
                m.NextStamRegen = now + GameRules.StamRegenSeconds(m.Dex);
            }

            if (m.Mana < m.ManaMax && now >= m.NextManaRegen)
            {
                m.NextManaRegen = now + GameRules.ManaRegenSeconds(m.Int, m.GetSkill(SkillName.Meditation), m.Meditating);
                m.Mana = Math.Min(m.ManaMax, m.Mana + 1);
                // Each mana point regained gives players a Meditation gain roll at 0.5.
                if (!m.IsNpc) TryGainSkill(m, SkillName.Meditation, 0.5);
                StatsChanged?.Invoke(m);
            }
            else if (m.Mana >= m.ManaMax)
            {
                m.NextManaRegen = now + GameRules.ManaRegenSeconds(m.Int, m.GetSkill(SkillName.Meditation), m.Meditating);
                if (m.Meditating)
                {
                    m.Meditating = false;
                    Notify(m, "You are at peace.");
                }
            }

            // Bandages finish after regen, so the heal applies on top of this tick's values.
            if (m.IsBandaging && now >= m.BandageFinishTime) FinishBandage(m);
        }
    }

    public bool TryMeditate(SimMobile m)
    {
        if (m.IsDead) return false;
        // Integer division: with HitsMax 55 the threshold is 5 hits.
        if (m.Hits < m.HitsMax / 10)
        {
            Notify(m, "The mind is strong but the body is weak.");
            return false;
        }
        if (m.Mana >= m.ManaMax)
        {
            Notify(m, "You are at peace.");
            return false;
        }
        if (WeaponOf(m) != null || ShieldOf(m) != null)
        {
            Notify(m, "Your hands must be free to meditate.");
            return false;
        }

        // Example: Meditation 40 and 30 missing mana give (50 + 10 * 2) / 100 = 0.7. The chance is
        // clamped to 0..1, and the same roll also tries a Meditation gain.
        double chance = (50.0 + (m.GetSkill(SkillName.Meditation) - (m.ManaMax - m.Mana)) * 2.0) / 100.0;
        if (TryGainSkill(m, SkillName.Meditation, Math.Clamp(chance, 0.0, 1.0)))
        {
            m.Meditating = true;
            Notify(m, "You enter a meditative trance.");
            CreatureSound?.Invoke(m, (ushort)0xF9);
            return true;
        }
        Notify(m, "You cannot focus your concentration.");
        return false;
    }

    private void BreakMeditation(SimMobile m)
    {
        if (!m.Meditating) return;
        m.Meditating = false;
        Notify(m, "You lose your concentration.");
    }
}

/*
 * Runs the skill actions for stealth, observation, social skills, music, taming and herding, along
 * with creature sounds, summoning and secure trade for the world simulation. Most skill handlers
 * first check the target, then use TryGainSkill with a clamped chance as the success roll, and
 * finally report to the user through Notify and return a SkillUseResult. Taming and trading keep
 * state between calls: TryTame records a target and finish time on the tamer for TamingTick to
 * settle, and a trade session lives in _trades under both parties' serials until EndTrade removes
 * it. AmbienceTick, SummonsTick, TamingTick and TradeTick are driven by the caller's clock and
 * read timestamps stored on each SimMobile. The UI learns of results through events such as
 * Snooped, CreatureSound, MobileSummoned, MobileDespawned, TradeChanged and TradeEnded.
 */
using System;
using System.Collections.Generic;
using UOClone.Shared;
using UOClone.UOData;

namespace UOClone.Sim;

public sealed partial class WorldSim
{
    // --- stealth ----------------------------------------------------------------
    private void StealthStep(SimMobile m)
    {
        // A visible mobile has nothing to keep hidden, so a stealth step does nothing for it.
        if (!IsHidden(m)) return;
        // Only HiddenUntil equal to double.MaxValue counts as open-ended hiding that Stealth can
        // extend; any finite value is a timed concealment, which this step ends at once.
        if (m.HiddenUntil != double.MaxValue)
        {
            Reveal(m); // a skill rolled concealment, not a Stealth you can hold
            return;
        }
        // accumulating Stealth needs the Hiding skill behind it
        if (m.GetSkill(SkillName.Hiding) < StealthHidingGate)
        {
            // Below StealthHidingGate the mobile is revealed without any Stealth roll.
            Reveal(m);
            return;
        }
        double stealth = m.GetSkill(SkillName.Stealth);
        // The chance is (stealth + 20) / 120, kept between 0.05 and 1.0. At 0 skill it is about
        // 0.17, at 40 skill 0.5, and at 100 skill exactly 1.0, so only a failed roll reveals the
        // mobile.
        if (!TryGainSkill(m, SkillName.Stealth, Math.Clamp((stealth + 20) / 120.0, 0.05, 1.0)))
            Reveal(m);
    }

    private SkillUseResult DoDetectHidden(SimMobile m)
    {
        double detect = m.GetSkill(SkillName.DetectHidden);
        // The range grows with skill divided by 10 but is never below 2 tiles.
        int range = Math.Max(2, (int)(detect / 10.0));
        // The gain roll uses a flat 0.5 and its result is ignored, so the search below runs
        // whether or not it succeeds.
        TryGainSkill(m, SkillName.DetectHidden, 0.5);
        int found = 0;
        foreach (var other in _mobiles.Values)
        {
            // The searcher and visible mobiles are skipped. For example, Detect Hidden 15 still
            // gives the 2-tile minimum range.
            if (other == m || !IsHidden(other)) continue;
            if (Distance(m.Location, other.Location) > range) continue;
            // The percent chance is Detect Hidden minus half the target's Hiding. At 80 detect
            // against 60 Hiding that is 80 - 30 = 50, so about half the time. When Hiding is at
            // least twice the detect skill the chance is zero or less and the target is never
            // found.
            if (Rng.NextDouble() * 100 < detect - other.GetSkill(SkillName.Hiding) / 2)
            {
                Reveal(other);
                found++;
            }
        }
        Notify(m, found > 0 ? "You reveal what was hidden!" : "You notice nothing hidden.");
        return SkillUseResult.Ok;
    }

    private SkillUseResult DoTracking(SimMobile m)
    {
        double tracking = m.GetSkill(SkillName.Tracking);
        // The range grows one tile per skill point from a base of 10, so 50 Tracking scans 60
        // tiles.
        int range = 10 + (int)tracking;
        // The roll comes before the scan. The chance is (tracking + 20) / 120 clamped to 0.2 to
        // 0.95, so 40 skill gives 0.5. A failed roll reports no tracks even when creatures are
        // near.
        if (!TryGainSkill(m, SkillName.Tracking, Math.Clamp((tracking + 20) / 120.0, 0.2, 0.95)))
        {
            Notify(m, "You fail to find any tracks.");
            return SkillUseResult.Failed;
        }
        var trail = new List<(double Dist, SimMobile Quarry)>();
        foreach (var other in _mobiles.Values)
        {
            // The tracker, the dead and the hidden never appear in the list.
            if (other == m || other.IsDead || IsHidden(other)) continue;
            if (Distance(m.Location, other.Location) > range) continue;
            trail.Add((Distance(m.Location, other.Location), other));
        }
        if (trail.Count == 0)
        {
            Notify(m, "There is nothing to track here.");
            return SkillUseResult.Ok;
        }
        // Nearest first, and the loop below names at most five, so the closest creatures win when
        // more are in range.
        trail.Sort((a, b) => a.Dist.CompareTo(b.Dist));
        var sb = new System.Text.StringBuilder("You sense: ");
        for (int i = 0; i < trail.Count && i < 5; i++)
        {
            if (i > 0) sb.Append(", ");
            // The heading is taken from the tracker's position toward the quarry's and turned into
            // a word by DirectionName.
            var dir = MonsterBrain.DirectionTo(m.Location, trail[i].Quarry.Location);
            sb.Append($"{trail[i].Quarry.Name} to the {DirectionName(dir)}");
        }
        Notify(m, sb.ToString());
        return SkillUseResult.Ok;
    }

    /// <summary>
    /// The listed compass values get their own names, and any other value, NorthWest included,
    /// falls through to "northwest".
    /// </summary>
    private static string DirectionName(Direction d) => d switch
    {
        Direction.North => "north",
        Direction.NorthEast => "northeast",
        Direction.East => "east",
        Direction.SouthEast => "southeast",
        Direction.South => "south",
        Direction.SouthWest => "southwest",
        Direction.West => "west",
        _ => "northwest"
    };

    // --- observation ----------------------------------------------------------------

    private SkillUseResult DoSpiritSpeak(SimMobile m)
    {
        // The chance is skill / 100 clamped to 0.2 to 0.95. Success sets SpiritSpeakUntil, which
        // UnderstandsTheDead compares against Now.
        if (TryGainSkill(m, SkillName.SpiritSpeak, Math.Clamp(m.GetSkill(SkillName.SpiritSpeak) / 100.0, 0.2, 0.95)))
        {
            m.SpiritSpeakUntil = Now + SpiritSpeakSeconds;
            Notify(m, "You establish a connection to the netherworld.");
            return SkillUseResult.Ok;
        }
        Notify(m, "You fail to contact the netherworld.");
        return SkillUseResult.Failed;
    }

    /// <summary>True for the dead (who always hear the dead) and for the living with Spirit Speak active.</summary>
    public bool UnderstandsTheDead(SimMobile listener) => listener.IsDead || Now < listener.SpiritSpeakUntil;

    /// <summary>A living listener hears a ghost as runs of 'o'/'O'; whitespace is kept.</summary>
    public string GarbleGhostSpeech(string text)
    {
        // The output has the same length as the input. Each non-whitespace character becomes 'o'
        // or 'O' by its own coin flip, so "hi there" comes out shaped like "oO oOoOo", with
        // letters that vary from call to call.
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (char c in text)
            sb.Append(char.IsWhiteSpace(c) ? c : (Rng.Next(2) == 0 ? 'o' : 'O'));
        return sb.ToString();
    }

    private SkillUseResult DoAnatomy(SimMobile m, SimMobile target)
    {
        // Anatomy, Evaluating Intelligence, Item Identification, Arms Lore and Taste
        // Identification all use a flat 0.5 chance whatever the user's skill.
        if (!TryGainSkill(m, SkillName.Anatomy, 0.5))
        {
            Notify(m, "You can not quite get a sense of their physical characteristics.");
            return SkillUseResult.Failed;
        }
        // Both ladders test the thresholds 100, 70 and 40 from the top down, so Str 69 reads as
        // "moderately strong" and Dex 39 as "somewhat uncoordinated".
        string strength = target.Str >= 100 ? "superhumanly strong" : target.Str >= 70 ? "very strong" : target.Str >= 40 ? "moderately strong" : "rather feeble";
        string dex = target.Dex >= 100 ? "superhumanly agile" : target.Dex >= 70 ? "very agile" : target.Dex >= 40 ? "moderately dexterous" : "somewhat uncoordinated";
        Notify(m, $"That looks {strength} and {dex}.");
        return SkillUseResult.Ok;
    }

    private SkillUseResult DoAnimalLore(SimMobile m, SimMobile target)
    {
        // Players and human NPCs are turned away before any roll, so only non-human NPCs count as
        // animals.
        if (!target.IsNpc || NpcTemplates.IsHuman(target))
        {
            Notify(m, "That is not an animal you can learn about.");
            return SkillUseResult.Failed;
        }
        if (!TryGainSkill(m, SkillName.AnimalLore, 0.5))
        {
            Notify(m, "You can't think of anything you know offhand.");
            return SkillUseResult.Failed;
        }
        // A value at or below CreatureRow.Wild means the creature is untamable. TryTame tests the
        // same threshold.
        double need = NpcTemplates.MinTameSkill(target);
        // Math.Max keeps a negative requirement from showing; a tamable creature with need below
        // zero is reported as tamable at 0.0 skill.
        Notify(m, $"{target.Name}: {target.Hits}/{target.HitsMax} hits, " +
            $"Str {target.Str}, Dex {target.Dex}, Int {target.Int}." +
            (need > CreatureRow.Wild ? $" Tamable at {Math.Max(0, need):0.0} skill." : " It cannot be tamed."));
        return SkillUseResult.Ok;
    }

    private SkillUseResult DoEvalInt(SimMobile m, SimMobile target)
    {
        if (!TryGainSkill(m, SkillName.EvalInt, 0.5))
        {
            Notify(m, "You cannot judge their mental abilities.");
            return SkillUseResult.Failed;
        }
        string mind = target.Int >= 100 ? "superhumanly intelligent" : target.Int >= 70 ? "extremely intelligent" : target.Int >= 40 ? "moderately intelligent" : "slightly less intelligent than a rock";
        Notify(m, $"That being looks {mind}.");
        return SkillUseResult.Ok;
    }

    private SkillUseResult DoItemId(SimMobile m, SimItem item)
    {
        if (!TryGainSkill(m, SkillName.ItemID, 0.5))
        {
            Notify(m, "You have no idea how much it might be worth.");
            return SkillUseResult.Failed;
        }
        // A nameless item is called by its graphic as four uppercase hex digits.
        string name = string.IsNullOrEmpty(item.Name) ? $"item 0x{item.Graphic:X4}" : item.Name;
        // Any SellValueOf result of zero or less is reported as having no particular value.
        int value = SellValueOf(item.Graphic);
        Notify(m, value > 0 ? $"You identify {name}: worth perhaps {value} gold to a merchant." : $"You identify {name}: of no particular value.");
        return SkillUseResult.Ok;
    }

    private SkillUseResult DoArmsLore(SimMobile m, SimItem item)
    {
        if (!TryGainSkill(m, SkillName.ArmsLore, 0.5))
        {
            Notify(m, "You are not sure what to make of it.");
            return SkillUseResult.Failed;
        }
        // The weapon table is checked first, so armour is only looked up for non-weapons, and a
        // base rating of zero means "not armour".
        if (WeaponTable.TryGet(item.Graphic, out var w))
            Notify(m, $"{w.Name}: {w.MinDamage}-{w.MaxDamage} damage, speed {w.Speed}, " +
                $"needs {w.StrengthReq} strength ({SkillNames.Display(w.Skill)}).");
        else if (ArmorTable.BaseOf(item.Graphic) > 0)
            Notify(m, $"That armour has a base rating of {ArmorTable.BaseOf(item.Graphic)}.");
        else
            Notify(m, "That is neither weapon nor armour.");
        return SkillUseResult.Ok;
    }

    private SkillUseResult DoTasteId(SimMobile m, SimItem item)
    {
        if (!TryGainSkill(m, SkillName.TasteID, 0.5))
        {
            Notify(m, "You cannot place the taste.");
            return SkillUseResult.Failed;
        }
        Notify(m, PotionTable.IsPotion(item.Graphic)
            ? "A cautious sip tells you: " + PotionTable.NameOf(item.Graphic) + "."
            : "It tastes... ordinary.");
        return SkillUseResult.Ok;
    }

    private SkillUseResult DoForensics(SimMobile m, SimItem item)
    {
        // A non-corpse is rejected before the skill roll, so no roll happens for it.
        if (!item.IsCorpse)
        {
            Notify(m, "That holds no story for a forensic eye.");
            return SkillUseResult.Failed;
        }
        if (!TryGainSkill(m, SkillName.Forensics, 0.5))
        {
            Notify(m, "The corpse tells you nothing.");
            return SkillUseResult.Failed;
        }
        // ClaimSerial 0 means no one claimed the kill. A claimant who is no longer in _mobiles is
        // also left out of the message.
        string killer = item.Corpse.ClaimSerial != 0 && _mobiles.TryGetValue(item.Corpse.ClaimSerial, out var c)
            ? $" The killing blow belonged to {c.Name}."
            : "";
        string looted = item.Corpse.Looted ? " It has been picked over." : " It lies untouched.";
        Notify(m, $"This was {item.Corpse.OwnerName}.{killer}{looted}");
        return SkillUseResult.Ok;
    }

    // --- social skills ---

    private SkillUseResult DoBegging(SimMobile m, SimMobile target)
    {
        // Only vendors can be begged from, whatever their other traits.
        if (target.Vendor == VendorKind.None)
        {
            Notify(m, "They have nothing to give you.");
            return SkillUseResult.Failed;
        }
        if (TryGainSkill(m, SkillName.Begging,
            Math.Clamp(m.GetSkill(SkillName.Begging) / 100.0, 0.2, 0.9)))
        {
            // The upper bound passed to Rng.Next grows by one for every 10 skill, so at 50 Begging
            // the gold is 1 + Rng.Next(6).
            ushort gold = (ushort)(1 + Rng.Next(1 + (int)(m.GetSkill(SkillName.Begging) / 10)));
            GiveStacked(m, GoldGraphic, gold);
            Notify(m, $"{target.Name} gives you {gold} gold in pity.");
            return SkillUseResult.Ok;
        }
        Notify(m, "They ignore your pleas.");
        return SkillUseResult.Failed;
    }

    /// <summary>Raised whenever m pries into someone's belongings; the UI uses it to open the container.</summary>
    public event Action<SimMobile, SimMobile>? Snooped;

    private SkillUseResult DoSnooping(SimMobile m, SimMobile target)
    {
        // Only players within 2 tiles can be snooped; NPCs are always refused.
        if (target.IsNpc || Distance(m.Location, target.Location) > 2)
        {
            Notify(m, "You cannot peek into that from here.");
            return SkillUseResult.Failed;
        }
        if (TryGainSkill(m, SkillName.Snooping,
            Math.Clamp(m.GetSkill(SkillName.Snooping) / 100.0, 0.2, 0.95)))
        {
            Snooped?.Invoke(m, target);
            Notify(m, $"You peek into {target.Name}'s belongings.");
            return SkillUseResult.Ok;
        }
        Notify(m, "You fail to peek into their belongings.");
        // A failed snoop warns the target by name. A successful one tells the target nothing.
        Notify(target, $"You notice {m.Name} attempting to peek into your belongings!");
        return SkillUseResult.Failed;
    }

    private SkillUseResult DoStealing(SimMobile m, SimMobile target)
    {
        if (target.IsNpc || Distance(m.Location, target.Location) > 2)
        {
            Notify(m, "You cannot reach their belongings.");
            return SkillUseResult.Failed;
        }
        // The thief is revealed before anything else, so even an attempt that finds nothing to
        // steal ends their hiding.
        Reveal(m);
        var pack = BackpackOf(target);
        SimItem? mark = null;
        int seen = 0;
        foreach (var serial in pack.Contents)
        {
            // Serials missing from _items, blessed items and immovable items are not candidates.
            if (!_items.TryGetValue(serial, out var item) || item.Blessed || !item.Movable) continue;
            // With three candidates, the third replaces the pick with chance 1/3, and each earlier
            // one survives the later draws with the same overall 1/3.
            seen++;
            if (Rng.Next(seen) == 0) mark = item; // reservoir pick for a uniform choice
        }
        if (mark == null)
        {
            Notify(m, "There is nothing there to steal.");
            return SkillUseResult.Failed;
        }
        // This works out to 0.5 + (skill - weight * 10) / 100, clamped to 0.05 to
        // 0.95. At 50 skill, an item whose weight times 10 is 20 gives 0.8. Heavier
        // items are harder to take.
        double chance = Math.Clamp((WeightOf(mark) * 10.0 - m.GetSkill(SkillName.Stealing)) / -100.0 + 0.5, 0.05, 0.95);
        if (TryGainSkill(m, SkillName.Stealing, chance))
        {
            // Detach then Insert moves the item into the thief's pack, and both containers are
            // announced so open views refresh.
            Detach(mark);
            Insert(BackpackOf(m), mark);
            Notify(m, $"You successfully steal {DescribeItem(mark)}.");
            ContainerChanged?.Invoke(pack);
            ContainerChanged?.Invoke(BackpackOf(m));
            return SkillUseResult.Ok;
        }
        Notify(m, "You fail to steal, and are noticed!");
        Notify(target, $"You notice {m.Name} trying to steal from you!");
        // Only a failed steal flags the thief as criminal. A success is reported only to the
        // thief.
        MakeCriminal(m);
        return SkillUseResult.Failed;
    }

    private string DescribeItem(SimItem item) =>
        !string.IsNullOrEmpty(item.Name) ? item.Name : $"an item (0x{item.Graphic:X4})";

    // --- music -------------------------------------------

    /// <summary>The first instrument in m's backpack, or null.</summary>
    public SimItem? InstrumentOf(SimMobile m)
    {
        // A missing backpack yields null. Only the backpack's own Contents list is scanned, in its
        // order.
        var pack = BackpackOf(m);
        if (pack == null) return null;
        foreach (var serial in pack.Contents)
            if (_items.TryGetValue(serial, out var item) && InstrumentTable.IsInstrument(item.Graphic))
                return item;
        return null;
    }

    /// <summary>Play the instrument's sound and roll Musicianship; returns whether the playing was good.</summary>
    private bool PlayMusic(SimMobile m, out bool hadInstrument)
    {
        var instrument = InstrumentOf(m);
        // hadInstrument lets callers tell a missing instrument, which has already been reported,
        // apart from a poor roll.
        hadInstrument = instrument != null;
        if (instrument == null)
        {
            Notify(m, "You have no musical instrument.");
            return false;
        }
        bool good = TryGainSkill(m, SkillName.Musicianship,
            Math.Clamp(m.GetSkill(SkillName.Musicianship) / 100.0, 0.2, 0.95));
        // The sound is played for good and poor playing alike, with the good flag choosing which
        // sound InstrumentTable returns.
        CreatureSound?.Invoke(m, InstrumentTable.SoundOf(instrument.Graphic, good));
        return good;
    }

    private SkillUseResult DoPlayMusic(SimMobile m, bool forItself)
    {
        // Only the Musicianship result matters here.
        if (!PlayMusic(m, out _)) return SkillUseResult.Failed;
        return SkillUseResult.Ok;
    }

    private SkillUseResult DoPeacemaking(SimMobile m)
    {
        // When there is no instrument PlayMusic has already sent its own message, so the extra
        // "play poorly" line is sent only when an instrument existed and the roll failed.
        if (!PlayMusic(m, out var had) || !had) { if (had) Notify(m, "You play poorly, and there is no peace."); return SkillUseResult.Failed; }
        // A second, separate roll against Peacemaking comes after good playing, with its chance
        // clamped to 0.2 to 0.9.
        if (!TryGainSkill(m, SkillName.Peacemaking,
            Math.Clamp(m.GetSkill(SkillName.Peacemaking) / 100.0, 0.2, 0.9)))
        {
            Notify(m, "You attempt to calm everyone, but fail.");
            return SkillUseResult.Failed;
        }
        int calmed = 0;
        foreach (var other in _mobiles.Values)
        {
            // every combatant in range, players included
            if (other.CombatTarget == 0 || Distance(m.Location, other.Location) > 8) continue;
            // The musician is not excluded, so their own combat target within the 8 tiles is
            // cleared too.
            other.CombatTarget = 0;
            calmed++;
        }
        Notify(m, calmed > 0 ? "Your music calms the battle." : "There is no fighting here to calm.");
        return SkillUseResult.Ok;
    }

    /// <summary>Provocation with both names from a target cursor: first is set on second.</summary>
    public SkillUseResult Provoke(SimMobile m, SimMobile? first, SimMobile? second)
    {
        // A missing creature, or the same creature twice, fails without a message.
        if (first == null || second == null || first == second) return SkillUseResult.Failed;
        // Only the first creature must be a non-vendor, non-guard NPC; the second can be any
        // mobile, players included.
        if (!first.IsNpc || first.Vendor != VendorKind.None || first.IsGuard)
        {
            Notify(m, "You cannot provoke that.");
            return SkillUseResult.Failed;
        }
        // The cooldown is set after validation but before playing, so a poor performance or failed
        // roll still uses it up.
        m.NextSkillUse = Now + SkillUseSeconds;
        if (!PlayMusic(m, out _)) return SkillUseResult.Failed;
        if (TryGainSkill(m, SkillName.Provocation,
            Math.Clamp(m.GetSkill(SkillName.Provocation) / 100.0, 0.15, 0.9)))
        {
            // Only the first creature is turned and put in war mode; the second is left as it was.
            first.CombatTarget = second.Serial;
            first.WarMode = true;
            Notify(m, $"Your music enrages {first.Name} against {second.Name}!");
            return SkillUseResult.Ok;
        }
        Notify(m, "Your music fails to incite anger.");
        return SkillUseResult.Failed;
    }

    private SkillUseResult DoDiscordance(SimMobile m, SimMobile target)
    {
        if (!target.IsNpc || target.IsGuard)
        {
            Notify(m, "You cannot disrupt that with song.");
            return SkillUseResult.Failed;
        }
        if (!PlayMusic(m, out _)) return SkillUseResult.Failed;
        if (TryGainSkill(m, SkillName.Discordance,
            Math.Clamp(m.GetSkill(SkillName.Discordance) / 100.0, 0.15, 0.9)))
        {
            // The penalty is skill / 5 cut to a whole number, so 80 Discordance passes -16 three
            // times to AddEffect under the "discordance" label.
            int penalty = (int)(m.GetSkill(SkillName.Discordance) / 5);
            AddEffect(target, SpellEffect.CurseAll, Now, "discordance", -penalty, -penalty, -penalty, 0, 30);
            Notify(m, $"Your jarring music saps {target.Name}.");
            return SkillUseResult.Ok;
        }
        Notify(m, "Your discordant notes fall flat.");
        return SkillUseResult.Failed;
    }

    // --- creature sounds -------------------------------------------

    public event Action<SimMobile, ushort>? CreatureSound;

    private void PlayHurtSound(SimMobile victim)
    {
        // BaseSoundID 0 means the mobile has no creature sounds. Hurt sounds are then limited to
        // one per HurtSoundThrottle seconds per victim.
        if (victim.BaseSoundID == 0 || Now - victim.LastHurtSoundTime < HurtSoundThrottle) return;
        victim.LastHurtSoundTime = Now;
        // Sounds are offsets from BaseSoundID: +1 for idle, +3 for hurt and +4 for death.
        CreatureSound?.Invoke(victim, (ushort)(victim.BaseSoundID + 3));
    }

    private void PlayDeathSound(SimMobile victim)
    {
        if (victim.BaseSoundID != 0)
            CreatureSound?.Invoke(victim, (ushort)(victim.BaseSoundID + 4));
        else if (NpcTemplates.IsHuman(victim))
            CreatureSound?.Invoke(victim, (ushort)(1059 + Rng.Next(5))); // 1059-1063
    }

    /// <summary>Idle noise: each living creature with a base sound makes one now and then while a
    /// player is within earshot.</summary>
    public void AmbienceTick(double now)
    {
        foreach (var m in _mobiles.Values)
        {
            if (!m.IsNpc || m.BaseSoundID == 0 || m.IsDead) continue;
            // NextIdleSoundTime 0 means not yet scheduled. The first tick only schedules a random
            // delay, so creatures seen together do not all sound at once.
            if (m.NextIdleSoundTime == 0) m.NextIdleSoundTime = now + NextIdleDelay(); // first sighting: stagger
            else if (now >= m.NextIdleSoundTime)
            {
                // The timer restarts even when no player is near, so a creature does not call out
                // the moment someone arrives.
                m.NextIdleSoundTime = now + NextIdleDelay();
                if (AnyPlayerWithin(m.Location, IdleSoundEarshot))
                    CreatureSound?.Invoke(m, (ushort)(m.BaseSoundID + 1));
            }
        }
    }

    /// <summary>
    /// The delay runs from IdleSoundMinSeconds up to IdleSoundMaxSeconds.
    /// </summary>
    private double NextIdleDelay() => IdleSoundMinSeconds + Rng.NextDouble() * (IdleSoundMaxSeconds - IdleSoundMinSeconds);

    private bool AnyPlayerWithin(Point3D at, int range)
    {
        foreach (var m in _mobiles.Values)
            if (!m.IsNpc && !m.IsDead && Distance(at, m.Location) <= range) return true;
        return false;
    }

    // --- summoning -------------------------------------------

    public event Action<SimMobile>? MobileSummoned;

    /// <summary>Every living mobile under this owner's control, summons included.</summary>
    public IEnumerable<SimMobile> FollowersOf(SimMobile owner)
    {
        // The result is computed lazily by scanning every mobile, so tamed pets and controlled
        // summons are both counted.
        foreach (var m in _mobiles.Values)
            if (!m.IsDead && m.OwnerSerial == owner.Serial) yield return m;
    }

    /// <summary>Spawn a summoned creature near its caster; controlled ones follow the caster and
    /// count against a limit of three.</summary>
    public SimMobile? Summon(SimMobile owner, Action<WorldSim, SimMobile>? template, string? name,
        double seconds = SummonSeconds, bool controlled = true)
    {
        // A missing or dead owner gets no summon.
        if (owner == null || owner.IsDead) return null;
        if (controlled)
        {
            // limit: three at a time; the oldest is let go
            _summonBuffer.Clear();
            foreach (var m in FollowersOf(owner)) _summonBuffer.Add(m);
            // Followers are dismissed from the front of the list until one slot below MaxFollowers
            // remains. With MaxFollowers at 3 and three followers, one goes before the new summon
            // arrives.
            while (_summonBuffer.Count >= MaxFollowers) { Dismiss(_summonBuffer[0]); _summonBuffer.RemoveAt(0); }
        }
        // FreeTileNear falls back to the owner's own tile when every neighbour is blocked or
        // taken.
        var at = FreeTileNear(owner.Location);
        var mobile = AddMobile(at);
        // The template sets up the new mobile; a null template leaves it as AddMobile made it.
        template?.Invoke(this, mobile);
        if (name != null) mobile.Name = name;
        // Uncontrolled summons have no owner, so they never appear in FollowersOf and don't count
        // against the limit.
        mobile.OwnerSerial = controlled ? owner.Serial : 0;
        // SummonsTick compares this expiry with its clock; the default length is SummonSeconds.
        mobile.SummonExpires = Now + seconds;
        mobile.WarMode = true;
        if (controlled) mobile.Order = FollowerOrder.Guard;
        MobileSummoned?.Invoke(mobile);
        return mobile;
    }

    /// <summary>Let a summon go early, or end one whose time ran out. Its backpack and equipment
    /// leave with it.</summary>
    public void Dismiss(SimMobile summon)
    {
        if (summon == null) return;
        // Clearing expiry and owner before removal means no later check sees the mobile as a live
        // summon or follower.
        summon.SummonExpires = 0;
        summon.OwnerSerial = 0;
        RemoveMobileAndBackpack(summon);
    }

    public void SummonsTick(double now)
    {
        // Expired summons are gathered first and dismissed afterwards, so _mobiles is not changed
        // while it is being enumerated. SummonExpires 0 means the mobile does not expire.
        _summonBuffer.Clear();
        foreach (var m in _mobiles.Values)
            if (m.SummonExpires > 0 && now >= m.SummonExpires) _summonBuffer.Add(m);
        foreach (var m in _summonBuffer) Dismiss(m);
    }

    public Point3D FreeTileNear(Point3D at)
    {
        // The eight directions are tried in enum order, and the first walkable neighbour not taken
        // by a living mobile wins.
        for (int d = 0; d < 8; d++)
        {
            if (!WorldMap.CanStep(at, (Direction)d, out var dest)) continue;
            bool occupied = false;
            foreach (var m in _mobiles.Values)
                if (!m.IsDead && m.Location.X == dest.X && m.Location.Y == dest.Y) { occupied = true; break; }
            if (!occupied) return dest;
        }
        return at;
    }

    private void RemoveMobileAndBackpack(SimMobile mobile)
    {
        if (mobile.BackpackSerial != 0 && _items.TryGetValue(mobile.BackpackSerial, out var pack))
        {
            // Only the backpack's direct contents are removed from _items, along with the pack
            // itself and its owner entry.
            foreach (var serial in new List<uint>(pack.Contents))
                _items.Remove(serial);
            _items.Remove(pack.Serial);
            _backpackOwners.Remove(pack.Serial);
        }
        foreach (var serial in mobile.Equipment.Values)
            _items.Remove(serial);
        mobile.Equipment.Clear();
        // MobileDespawned is raised before the mobile leaves _mobiles, so handlers can still look
        // it up.
        MobileDespawned?.Invoke(mobile);
        _mobiles.Remove(mobile.Serial);
        ForgetVendorShelf(mobile.Serial);
    }

    public event Action<SimMobile>? MobileDespawned;

    // --- taming -------------------------------------------

    /// <summary>Returns whether taming began; every failure path below sends its own message.</summary>
    public SkillUseResult TryTame(SimMobile m, SimMobile target)
    {
        // The checks run in a fixed order (untamable, already yours, owned by another, skill too
        // low, follower limit, distance), and the first that fails sends the only message.
        double need = NpcTemplates.MinTameSkill(target);
        if (need <= CreatureRow.Wild) { Notify(m, "That creature cannot be tamed."); return SkillUseResult.Failed; }
        if (target.OwnerSerial == m.Serial) { Notify(m, "That creature already follows you."); return SkillUseResult.Failed; }
        if (target.OwnerSerial != 0) { Notify(m, "That creature already has a master."); return SkillUseResult.Failed; }
        if (m.GetSkill(SkillName.AnimalTaming) < need) { Notify(m, "You have no chance of taming that."); return SkillUseResult.Failed; }
        int followers = 0;
        foreach (var other in FollowersOf(m)) followers++;
        if (followers >= MaxFollowers) { Notify(m, "You have too many followers already."); return SkillUseResult.Failed; }
        if (Distance(m.Location, target.Location) > 5) { Notify(m, "You are too far away to approach it."); return SkillUseResult.Failed; }
        // This is only the first phase. TamingTick settles the attempt once TamingSeconds have
        // passed, and a new TryTame replaces any pending target.
        m.TamingTarget = target.Serial;
        m.TamingFinishAt = Now + TamingSeconds;
        Notify(m, $"You start to tame {target.Name}, speaking softly to it.");
        NpcSpoke?.Invoke(m, "*speaks soothingly*");
        return SkillUseResult.Ok;
    }

    /// <summary>Settles every taming attempt whose time is up.</summary>
    public void TamingTick(double now)
    {
        foreach (var mobile in _mobiles.Values)
        {
            if (mobile.TamingTarget == 0 || now < mobile.TamingFinishAt) continue;
            uint serial = mobile.TamingTarget;
            // The target is cleared before it is checked, so each attempt settles exactly once
            // even when it is abandoned.
            mobile.TamingTarget = 0;
            // Conditions are checked again because the creature may have died, been tamed by
            // someone else or moved away during the wait.
            if (!_mobiles.TryGetValue(serial, out var beast) || beast.IsDead || beast.OwnerSerial != 0
                || Distance(mobile.Location, beast.Location) > 5)
            {
                Notify(mobile, "You lose the creature's attention.");
                continue;
            }
            double need = NpcTemplates.MinTameSkill(beast);
            // The chance is 0.5 plus two points per skill point above the requirement: 70 Animal
            // Taming against need 60 gives 0.5 + 10 / 50 = 0.7, and it is clamped to 0.05 to 0.95.
            double chance = Math.Clamp(0.5 + (mobile.GetSkill(SkillName.AnimalTaming) - Math.Max(0, need)) / 50.0, 0.05, 0.95);
            if (TryGainSkill(mobile, SkillName.AnimalTaming, chance))
            {
                // The new owner makes the creature show up in FollowersOf; its fight is dropped
                // and war mode turned off.
                beast.OwnerSerial = mobile.Serial;
                beast.CombatTarget = 0;
                beast.WarMode = false;
                Notify(mobile, "It seems to accept you as its master!");
                NotorietyChanged?.Invoke(beast);
            }
            else Notify(mobile, "You fail to tame the creature.");
        }
    }

    /// <summary>Drive a creature toward a point for a while.</summary>
    public SkillUseResult Herd(SimMobile m, SimMobile? target, int tx, int ty)
    {
        // Herding uses the same animal test as Animal Lore: non-human NPCs only.
        if (target == null || !target.IsNpc || NpcTemplates.IsHuman(target))
        {
            Notify(m, "You cannot herd that.");
            return SkillUseResult.Failed;
        }
        if (Distance(m.Location, target.Location) > 8)
        {
            Notify(m, "That is too far away.");
            return SkillUseResult.Failed;
        }
        // As with Provoke, the cooldown is set before the roll.
        m.NextSkillUse = Now + SkillUseSeconds;
        if (TryGainSkill(m, SkillName.Herding,
            Math.Clamp((m.GetSkill(SkillName.Herding) + 20) / 120.0, 0.2, 0.95)))
        {
            // The goal point and HerdUntil are only stored on the creature here, for HerdSeconds
            // from now.
            target.HerdX = tx;
            target.HerdY = ty;
            target.HerdUntil = Now + HerdSeconds;
            Notify(m, $"You drive {target.Name} onward.");
            return SkillUseResult.Ok;
        }
        Notify(m, "The creature ignores your prodding.");
        return SkillUseResult.Failed;
    }

    // --- secure trade: an offer list and an accept flag on each side. Completing swaps the
    // offered items that each party still carries.

    public event Action<TradeSession>? TradeChanged;  // offers, acceptance or start changed
    /// <summary>
    /// Raised once per session, after both parties have been removed from _trades.
    /// </summary>
    public event Action<TradeSession>? TradeEnded;

    /// <summary>
    /// The same session is returned for either party's serial.
    /// </summary>
    public TradeSession? TradeOf(uint serial) => _trades.TryGetValue(serial, out var s) ? s : null;

    public bool StartTrade(SimMobile a, SimMobile b)
    {
        if (a == null || b == null || a == b) return false;
        if (b.IsNpc) { Notify(a, "They have no interest in trading."); return false; }
        if (a.IsDead || b.IsDead) return false;
        // Each mobile can be in one trade at a time, and a busy partner is reported to the one
        // starting the trade.
        if (_trades.ContainsKey(a.Serial)) { Notify(a, "You are already trading."); return false; }
        if (_trades.ContainsKey(b.Serial)) { Notify(a, $"{b.Name} is already busy trading."); return false; }
        if (Distance(a.Location, b.Location) > TradeRange) { Notify(a, "You are too far away to trade."); return false; }
        // One session object is stored under both serials, so a change made through either party
        // is seen by both.
        var session = new TradeSession { A = a.Serial, B = b.Serial };
        _trades[a.Serial] = session;
        _trades[b.Serial] = session;
        Notify(a, $"You open trade with {b.Name}.");
        Notify(b, $"{a.Name} opens trade with you.");
        TradeChanged?.Invoke(session);
        return true;
    }

    /// <summary>Offering something resets both accepts.</summary>
    public void TradeOffer(SimMobile m, SimItem item, bool allowBlessed)
    {
        var s = TradeOf(m.Serial);
        if (s == null || item == null) return;
        // Only items IsCarriedBy confirms for the offerer can be offered; allowBlessed lets the
        // caller override the blessed rule.
        if (!IsCarriedBy(m, item)) { Notify(m, "You can only trade what is in your own pack."); return; }
        if (item.Blessed && !allowBlessed) { Notify(m, "Blessed items cannot be traded."); return; }
        var offers = s.OfferOf(m.Serial);
        // Offering the same item twice is ignored quietly, and acceptance stays as it was.
        if (offers.Contains(item.Serial)) return;
        if (offers.Count >= TradeOfferCap) { Notify(m, "The trade table is full."); return; }
        offers.Add(item.Serial);
        // Any change to the table clears both accepts, so neither party can be held to an offer
        // they have not seen.
        s.AcceptA = s.AcceptB = false;
        TradeChanged?.Invoke(s);
    }

    public void TradeRetract(SimMobile m, uint serial)
    {
        var s = TradeOf(m.Serial);
        if (s == null || !s.OfferOf(m.Serial).Remove(serial)) return;
        s.AcceptA = s.AcceptB = false;
        TradeChanged?.Invoke(s);
    }

    public void TradeSetAccept(SimMobile m, bool accept)
    {
        var s = TradeOf(m.Serial);
        if (s == null) return;
        // m came from TradeOf, so any serial that is not A is B.
        if (m.Serial == s.A) s.AcceptA = accept; else s.AcceptB = accept;
        // Completion happens on the call that sets the second accept; otherwise the new state is
        // announced.
        if (s.AcceptA && s.AcceptB) CompleteTrade(s);
        else TradeChanged?.Invoke(s);
    }

    public void CancelTrade(SimMobile m, string reason)
    {
        var s = TradeOf(m.Serial);
        if (s != null) EndTrade(s, reason);
    }

    private void EndTrade(TradeSession s, string reason)
    {
        // Both entries are removed before anyone is told, so handlers see the session as ended.
        _trades.Remove(s.A);
        _trades.Remove(s.B);
        if (_mobiles.TryGetValue(s.A, out var a)) Notify(a, reason);
        if (_mobiles.TryGetValue(s.B, out var b)) Notify(b, reason);
        TradeEnded?.Invoke(s);
    }

    private void CompleteTrade(TradeSession s)
    {
        // If either party is gone, no items move and the session just ends.
        if (!_mobiles.TryGetValue(s.A, out var a) || !_mobiles.TryGetValue(s.B, out var b))
        {
            EndTrade(s, "The trade fell through.");
            return;
        }
        // A's offers go to B and B's to A. The packs are announced before the session ends.
        MoveOffers(s.OfferA, a, b);
        MoveOffers(s.OfferB, b, a);
        ContainerChanged?.Invoke(BackpackOf(a));
        ContainerChanged?.Invoke(BackpackOf(b));
        EndTrade(s, "The trade is complete.");
    }

    private void MoveOffers(List<uint> offers, SimMobile from, SimMobile to)
    {
        var pack = BackpackOf(to);
        foreach (var serial in offers)
            if (_items.TryGetValue(serial, out var item) && IsCarriedBy(from, item))
            {
                Detach(item);
                Insert(pack, item);
            }
    }

    /// <summary>A party that is dead, gone or too far away cancels the trade.</summary>
    public void TradeTick()
    {
        // Nothing to check when no trades are open.
        if (_trades.Count == 0) return;
        _tradeBuffer.Clear();
        foreach (var s in _trades.Values)
            if (!_tradeBuffer.Contains(s)) _tradeBuffer.Add(s);
        foreach (var s in _tradeBuffer)
        {
            bool okA = _mobiles.TryGetValue(s.A, out var a) && !a.IsDead;
            bool okB = _mobiles.TryGetValue(s.B, out var b) && !b.IsDead;
            // A party that is missing or dead, or the two being more than 4 tiles apart, cancels
            // the trade.
            if (!okA || !okB || Distance(a!.Location, b!.Location) > 4)
                EndTrade(s, "The trade is cancelled.");
        }
    }
}

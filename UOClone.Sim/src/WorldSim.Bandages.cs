/*
 * Bandaging runs in two steps. TryBandage checks the healer, a living patient within 2 tiles and
 * an available bandage, then stores the target, the chosen bandage and a finish time on the
 * healer. RegenTick later calls FinishBandage once Now reaches that time. FinishBandage clears the
 * stored state, spends one bandage and heals only if the patient is still alive and within 2
 * tiles. For NPC patients that are not human it uses Veterinary and Animal Lore instead of Healing
 * and Anatomy.
 */
using System;
using System.Collections.Generic;
using UOClone.Shared;

namespace UOClone.Sim;

public sealed partial class WorldSim
{
    /// <summary>
    /// Raised with the patient and the hit points restored, or with null and 0 when the patient
    /// died, vanished or moved out of range; not raised when no bandage can be found.
    /// </summary>
    public event Action<SimMobile, SimMobile?, int>? BandageFinished;

    /// <summary>
    /// Looks only at the backpack's direct contents, not nested containers, and returns the first
    /// match; null when the mobile has no backpack.
    /// </summary>
    public SimItem? FindInBackpack(SimMobile mobile, ushort graphic)
    {
        if (mobile.BackpackSerial == 0 || !_items.TryGetValue(mobile.BackpackSerial, out SimItem? pack))
            return null;
        foreach (uint serial in pack.Contents)
        {
            if (_items.TryGetValue(serial, out SimItem? item) && item.Graphic == graphic)
                return item;
        }
        return null;
    }

    public SimItem? FindBandage(SimMobile mobile) => FindInBackpack(mobile, 0xE21);

    /// <summary>The bandage the healer picked, if it is still one of his; else any bandage in his pack.</summary>
    private SimItem? ResolveBandage(SimMobile healer, uint bandageSerial)
    {
        // A serial of 0 means no bandage was picked, so the backpack search is used.
        if (bandageSerial != 0 && _items.TryGetValue(bandageSerial, out SimItem? picked)
            && picked.Graphic == 0xE21 && IsCarriedBy(healer, picked))
            return picked;
        return FindBandage(healer);
    }

    public ItemActionResult TryBandage(SimMobile healer, uint targetSerial, uint bandageSerial = 0)
    {
        if (healer.IsDead) return ItemActionResult.Invalid;
        if (healer.IsBandaging) return ItemActionResult.Invalid;
        if (!_mobiles.TryGetValue(targetSerial, out SimMobile? patient) || patient.IsDead)
            return ItemActionResult.NotFound;
        if (Distance(healer.Location, patient.Location) > 2) return ItemActionResult.OutOfRange;
        SimItem? bandage = ResolveBandage(healer, bandageSerial);
        if (bandage == null) return ItemActionResult.NotFound;
        // Checked after the bandage lookup, so a patient at full health gives Invalid only when a
        // bandage exists.
        if (patient.Hits >= patient.HitsMax) return ItemActionResult.Invalid;

        FlagBeneficialAct(healer, patient);
        healer.BandageTarget = targetSerial;
        healer.BandageItem = bandage.Serial;
        // The dexterity-based delay is fixed at the start; later dexterity changes do not move the
        // finish time.
        healer.BandageFinishTime = Now + GameRules.BandageSeconds(healer.Dex);
        return ItemActionResult.Ok;
    }

    public void CancelBandage(SimMobile healer)
    {
        healer.BandageTarget = 0;
        healer.BandageItem = 0;
    }

    private void FinishBandage(SimMobile healer)
    {
        uint targetSerial = healer.BandageTarget;
        uint bandageSerial = healer.BandageItem;
        // State is cleared before any early return, so no exit leaves a stale target or bandage on
        // the healer.
        healer.BandageTarget = 0;
        healer.BandageItem = 0;

        // Resolved again because the stored bandage may have been used or dropped since the start;
        // the bandage is spent even if the patient turns out to be gone.
        SimItem? bandage = ResolveBandage(healer, bandageSerial);
        if (bandage == null) return;
        ConsumeOne(bandage);

        if (!_mobiles.TryGetValue(targetSerial, out SimMobile? patient) || patient.IsDead
            || Distance(healer.Location, patient.Location) > 2)
        {
            BandageFinished?.Invoke(healer, null, 0);
            return;
        }

        bool animal = patient.IsNpc && !NpcTemplates.IsHuman(patient);
        SkillName healing = animal ? SkillName.Veterinary : SkillName.Healing;
        SkillName lore = animal ? SkillName.AnimalLore : SkillName.Anatomy;
        double healSkill = healer.GetSkill(healing);
        double loreSkill = healer.GetSkill(lore);

        int healed = 0;
        if (Rng.NextDouble() < GameRules.BandageSuccessChance(healSkill))
        {
            // Capped to the missing hits: a 15-point roll on a patient at 40 of 50 heals 10.
            healed = Math.Min(GameRules.BandageHeal(healSkill, loreSkill), patient.HitsMax - patient.Hits);
            patient.Hits += healed;
            HealthChanged?.Invoke(patient);
        }
        // Both skills get a gain roll whether or not the heal worked, with a use chance equal to
        // the current skill over 100.
        TryGainSkill(healer, healing, healer.GetSkill(healing) / 100.0);
        TryGainSkill(healer, lore, healer.GetSkill(lore) / 100.0);
        BandageFinished?.Invoke(healer, patient, healed);
    }

    private void ConsumeOne(SimItem item)
    {
        // A stack loses one unit; a single item is detached and removed from the world, with its
        // container looked up first so it can still be notified.
        if (item.Amount > 1)
        {
            item.Amount--;
            SimItem? holder = ContainerOf(item);
            if (holder != null) ContainerChanged?.Invoke(holder);
            return;
        }
        SimItem? container = ContainerOf(item);
        Detach(item);
        _items.Remove(item.Serial);
        if (container != null) ContainerChanged?.Invoke(container);
    }
}

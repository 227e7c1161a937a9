/*
 * Runs the world simulation's item and combat rules: container slot layout, equipment slots,
 * armour and shield protection, stack splitting and merging, criminal and notoriety flags, the
 * timed swing loop, corpse and ground decay, damage and death, and creating and restoring mobiles.
 * A swing runs from CombatTick through SwingStats, a hit roll, TryShieldParry, AbsorbDamage and
 * ApplyDamage, which may call Kill and then CreateCorpse. CreateCorpse adds the corpse to
 * _decaying, and DecayTick later empties and removes it. Everything shares the _items and _mobiles
 * dictionaries, the per-sector item lists and Now. Both ticks call RebasePendingTimers before
 * updating Now, so restored criminal timers become absolute first. Observers learn of every change
 * only through the events raised here.
 */
using System;
using System.Collections.Generic;
using UOClone.Shared;
using UOClone.UOData;

namespace UOClone.Sim;

public sealed partial class WorldSim
{
    // --- Containers --------------------------------------------------------

    private void PlaceAtSlot(SimItem container, SimItem item, int slot)
    {
        // The slot's pixel position comes from the layout picked by the container's graphic, so
        // the same slot index lands in different places in different container art.
        ContainerLayouts.SlotPosition(ContainerLayouts.For(container.Graphic), slot, out int x, out int y);
        item.ContainerX = (ushort)x;
        item.ContainerY = (ushort)y;
    }

    /// <summary>
    /// Slot i is the item's index in Contents, so positions always follow contents order. A serial
    /// missing from _items is skipped but still uses up its index. Non-containers are ignored.
    /// </summary>
    public void RelayoutContainer(SimItem container)
    {
        if (!container.IsContainer) return;
        for (int i = 0; i < container.Contents.Count; i++)
        {
            if (_items.TryGetValue(container.Contents[i], out SimItem item))
                PlaceAtSlot(container, item, i);
        }
    }

    /// <summary>
    /// Returns the total number of contents in every container that was laid out again. The whole
    /// container counts, not just the items that were out of place: a container of 5 items with one
    /// outside the grid adds 5.
    /// </summary>
    public int NormalizeContainerPositions()
    {
        int moved = 0;
        foreach (SimItem container in _items.Values)
        {
            // Empty containers and non-containers are skipped.
            if (!container.IsContainer || container.Contents.Count == 0) continue;
            ContainerLayout layout = ContainerLayouts.For(container.Graphic);
            bool needs = false;
            foreach (uint serial in container.Contents)
            {
                // One item outside the layout's bounds is enough to lay out the whole container
                // again, so the scan stops at the first one.
                if (_items.TryGetValue(serial, out SimItem item) && !ContainerLayouts.Fits(layout, item.ContainerX, item.ContainerY))
                {
                    needs = true;
                    break;
                }
            }
            if (!needs) continue;
            // Re-layout in contents order - deterministic, and the visible grid order never changes.
            RelayoutContainer(container);
            moved += container.Contents.Count;
        }
        return moved;
    }

    /// <summary>
    /// Gets or creates the list of item serials for a sector. The key uses only X and Y, so Z never
    /// changes the sector. Even a lookup made only to remove something creates an empty list for a
    /// sector that had none.
    /// </summary>
    private List<uint> SectorList(Point3D loc)
    {
        long key = SectorKey(loc.X, loc.Y);
        if (!_worldItemsBySector.TryGetValue(key, out List<uint> list))
            _worldItemsBySector[key] = list = new List<uint>();
        return list;
    }

    // --- Equipment ---------------------------------------------------------

    public Layer LayerOf(SimItem item)
    {
        // A weapon that forces two hands always reports TwoHanded, whatever its stored layer.
        // Otherwise the stored layer wins unless it is Invalid, in which case the tile data layer
        // for the graphic is used.
        if (WeaponTable.ForcesTwoHands(item.Graphic)) return Layer.TwoHanded;
        return item.Layer == Layer.Invalid
            ? (Layer)WorldMap.TileData.Statics[item.Graphic].Layer
            : item.Layer;
    }

    public SimItem EquippedAt(SimMobile mobile, Layer layer)
    {
        // Returns null both when the layer is empty and when the recorded serial no longer exists
        // in _items.
        return mobile.Equipment.TryGetValue(layer, out uint serial) && _items.TryGetValue(serial, out SimItem item)
            ? item
            : null;
    }

    public bool IsWeaponItem(SimItem item)
    {
        Layer layer = LayerOf(item);
        // Every OneHanded item counts as a weapon. A TwoHanded item counts only if WeaponTable
        // knows its graphic, which separates two-handed weapons from shields on the same layer.
        return layer == Layer.OneHanded || (layer == Layer.TwoHanded && WeaponTable.TryGet(item.Graphic, out _));
    }

    // --- Protection --------------------------------------------------------

    // natural armour + coverage-weighted sum of the equipped base ratings, x exceptional scale.
    public double ArmorRatingOf(SimMobile mobile)
    {
        // Every equipment entry, the backpack included, is visited, but items with no positive
        // base rating add nothing. For example, a base of 30 with coverage 0.2 and an exceptional
        // scale of 1 adds 6.
        double total = mobile.NaturalArmor;
        foreach (uint serial in mobile.Equipment.Values)
        {
            if (!_items.TryGetValue(serial, out SimItem item)) continue;
            int baseRating = ArmorTable.BaseOf(item.Graphic);
            if (baseRating <= 0) continue;
            total += baseRating * CraftTable.ExceptionalScale(item.Exceptional)
                * ArmorTable.CoverageOf(LayerOf(item));
        }
        return total;
    }

    // A random location picks its coverage; the defence is that coverage's share of the summed
    // rating, rolled uniform on [d/2, d]; damage = max(1, raw - defence).
    public int AbsorbDamage(SimMobile defender, int damage)
    {
        double rating = ArmorRatingOf(defender);
        // With no armour at all, or damage already at 1 or below, the hit passes through
        // unchanged, so this step can never raise damage from 0 to 1.
        if (rating <= 0.0 || damage <= 1) return damage;

        double roll = Rng.NextDouble();
        // The last location's share is the fallback, used if the roll lands past the summed
        // shares.
        double coverage = ArmorTable.HitLocations[ArmorTable.HitLocations.Length - 1].chance;
        double cumulative = 0.0;
        // Walks the cumulative shares. With shares 0.1 then 0.2, a roll of 0.25 passes 0.1, stops
        // at 0.3 and selects 0.2.
        foreach ((Layer _, double share) in ArmorTable.HitLocations)
        {
            cumulative += share;
            if (roll < cumulative) { coverage = share; break; }
        }

        double defence = rating * coverage;
        // Rng.Next excludes its upper bound, so the levy is an integer from floor(d/2) to
        // floor(d). With rating 40 and coverage 0.25, d is 10, the levy is 5 to 10, and a 12-point
        // hit becomes 2 to 7 after the floor of 1 below.
        int levied = Rng.Next((int)(defence / 2), (int)defence + 1);
        return Math.Max(1, damage - levied);
    }

    // Shield on the TwoHanded layer (weapon-table graphics fall through - a hand holds one).
    public SimItem ShieldOf(SimMobile mobile)
    {
        SimItem item = EquippedAt(mobile, Layer.TwoHanded);
        // A shield is a non-weapon item on the TwoHanded layer with a positive armour base, so a
        // two-handed weapon or unrated clothing there yields null.
        return item != null && !IsWeaponItem(item) && ArmorTable.BaseOf(item.Graphic) > 0 ? item : null;
    }

    // A successful Parrying check softens the hit by the shield's rating: all of it for ranged
    // hits, half of it for melee.
    public int TryShieldParry(SimMobile defender, int damage, bool ranged)
    {
        SimItem shield = ShieldOf(defender);
        if (shield == null) return damage;
        double arMod = ArmorTable.BaseOf(shield.Graphic);
        // The chance falls by 2% for every point of shield rating and never drops below 1%. For
        // example, Parrying 80 with rating 20 gives (80 - 40) / 100 = 0.4.
        double chance = Math.Max(0.01, (defender.GetSkill(SkillName.Parrying) - arMod * 2) / 100.0);
        // The result of TryGainSkill with that chance decides whether the parry lands, so parry
        // success and skill gain come from the same call.
        if (TryGainSkill(defender, SkillName.Parrying, chance))
            damage = Math.Max(0, damage - (int)(ranged ? arMod : arMod / 2));
        return damage;
    }

    /// <summary>System message for a mobile.</summary>
    public event Action<SimMobile, string> Notified;
    /// <summary>
    /// With no subscribers the message goes nowhere.
    /// </summary>
    internal void Notify(SimMobile who, string text) => Notified?.Invoke(who, text);

    public SimItem WeaponOf(SimMobile mobile)
    {
        // The TwoHanded item wins only when it is a weapon. A shield there falls through to
        // whatever the OneHanded layer holds, which may be nothing.
        SimItem held = EquippedAt(mobile, Layer.TwoHanded) is { } item && IsWeaponItem(item)
            ? item
            : EquippedAt(mobile, Layer.OneHanded);
        return held;
    }

    public WeaponStats SwingStats(SimMobile mobile)
    {
        SimItem held = WeaponOf(mobile);
        // A creature with natural damage keeps the weapon's skill, speed and other stats but swaps
        // in its own damage range. Exceptional scaling applies only when there is no natural
        // damage.
        if (held != null && LayerOf(held).IsWeapon())
        {
            WeaponStats stats = WeaponTable.For(held.Graphic);
            if (mobile.NaturalDamageMax > 0)
                return stats.WithDamage(mobile.NaturalDamageMin, mobile.NaturalDamageMax);
            return held.Exceptional ? stats.Scaled(CraftTable.ExceptionalScale(true)) : stats;
        }

        // Bare-handed uses the monster's natural attack damage; humans have none.
        return mobile.NaturalDamageMax > 0
            ? new WeaponStats(SkillName.Wrestling, WeaponTable.Fists.Speed, mobile.NaturalDamageMin, mobile.NaturalDamageMax,
                "natural attack", 0, 0x50F, 0x510, WeaponAnim.Slash1H)
            : WeaponTable.Fists;
    }

    public ItemActionResult TryEquip(SimMobile mobile, uint itemSerial)
    {
        // A dead mobile, a missing item and an immovable item are all refused. Dead and immovable
        // both report WrongLayer.
        if (mobile.IsDead) return ItemActionResult.WrongLayer;
        if (!_items.TryGetValue(itemSerial, out SimItem item)) return ItemActionResult.NotFound;
        if (!item.Movable) return ItemActionResult.WrongLayer;
        if (!CanReach(mobile, item)) return ItemActionResult.CannotReach;

        Layer layer = LayerOf(item);
        // The occupancy checks run in a fixed order: the exact layer first, then cross-hand
        // conflicts.
        if (!layer.IsEquippable()) return ItemActionResult.WrongLayer;
        if (mobile.Equipment.ContainsKey(layer)) return ItemActionResult.LayerOccupied;
        // A two-handed weapon needs the other hand free, but a shield on TwoHanded may sit beside
        // a one-handed weapon.
        if (layer == Layer.TwoHanded && IsWeaponItem(item) && mobile.Equipment.ContainsKey(Layer.OneHanded))
            return ItemActionResult.LayerOccupied;
        // A one-handed item is refused only when the TwoHanded slot holds a weapon. A shield there
        // does not block it.
        if (layer == Layer.OneHanded && EquippedAt(mobile, Layer.TwoHanded) is { } twoHanded && IsWeaponItem(twoHanded))
            return ItemActionResult.LayerOccupied;

        SimItem corpse = RootContainer(item);
        // If the item's outermost container is a corpse the mobile has no loot rights on, the
        // mobile is flagged criminal.
        if (corpse.IsCorpse && !HasLootRights(mobile, corpse)) MakeCriminal(mobile);
        // A stack equips one at a time - the rest stay where they were.
        SimItem equipped = item;
        if (item.Amount > 1)
        {
            equipped = SplitStack(item, 1);
            if (equipped == null) return ItemActionResult.WrongLayer;
        }

        // A whole item is detached from wherever it lay; for a split-off one the source is the
        // stack's container.
        SimItem source = equipped == item ? Detach(equipped) : ContainerOf(item);

        // The equipment map is written only after the item has left its previous place, so it is
        // never both held and worn.
        equipped.EquippedOn = mobile.Serial;
        equipped.Layer = layer;
        mobile.Equipment[layer] = equipped.Serial;
        // Only when a source container exists does it get UpdateCorpseDecay and a ContainerChanged
        // event.
        if (source != null)
        {
            UpdateCorpseDecay(source);
            ContainerChanged?.Invoke(source);
        }
        // Wearing armour or a weapon changes derived values, so stats observers are told as well
        // as equipment observers.
        EquipmentChanged?.Invoke(mobile);
        StatsChanged?.Invoke(mobile);
        return ItemActionResult.OK;
    }

    public ItemActionResult TryUnequip(SimMobile mobile, Layer layer)
    {
        // Dead mobiles cannot unequip. The backpack and mount layers are never removed this way.
        if (mobile.IsDead) return ItemActionResult.WrongLayer;
        if (layer == Layer.Backpack) return ItemActionResult.WrongLayer;
        if (layer == Layer.Mount) return ItemActionResult.WrongLayer;
        SimItem item = EquippedAt(mobile, layer);
        if (item == null) return ItemActionResult.NotFound;

        SimItem backpack = BackpackOf(mobile);
        // Room in the backpack is checked before any state changes, so a refusal leaves the item
        // still worn.
        ItemActionResult room = RoomFor(backpack, item);
        if (room != ItemActionResult.OK) return room;

        mobile.Equipment.Remove(layer);
        item.EquippedOn = 0;
        // The position is chosen by AutoPlace before Insert adds the item to the backpack.
        AutoPlace(backpack, item);
        Insert(backpack, item);
        ContainerChanged?.Invoke(backpack);
        EquipmentChanged?.Invoke(mobile);
        StatsChanged?.Invoke(mobile);
        return ItemActionResult.OK;
    }

    private void UnequipInto(SimMobile mobile, SimItem container)
    {
        // The keys are copied first because entries are removed while looping. No events are
        // raised here, so the caller must announce the changes.
        foreach (Layer layer in new List<Layer>(mobile.Equipment.Keys))
        {
            if (layer == Layer.Backpack) continue;
            SimItem item = EquippedAt(mobile, layer);
            if (item == null) continue;
            mobile.Equipment.Remove(layer);
            item.EquippedOn = 0;
            AutoPlace(container, item);
            Insert(container, item);
        }
    }

    // --- Stacking ----------------------------------------------------------

    public bool IsStackable(SimItem item) => IsStackable(item.Graphic);

    /// <summary>
    /// An item is stackable when its graphic's tile data carries the Generic flag.
    /// </summary>
    public bool IsStackable(ushort graphic) => (WorldMap.TileData.Statics[graphic].Flags & TileFlag.Generic) != 0;

    public SimItem SplitStack(SimItem item, int amount)
    {
        // The split amount must lie strictly between 0 and the stack size. Splitting all of a
        // stack, or nothing, returns null.
        if (amount <= 0 || amount >= item.Amount) return null;
        // The new stack takes the next serial and copies the graphic and name but has no parent or
        // location, so the caller must place it. Splitting 2 from 5 leaves 3 behind.
        SimItem detached = new SimItem(_nextSerial++, item.Graphic, (ushort)amount) { Name = item.Name };
        item.Amount = (ushort)(item.Amount - amount);
        _items[detached.Serial] = detached;
        // Observers of the original stack's container, or of the ground item, are told about its
        // new count.
        if (item.ParentSerial != 0 && _items.TryGetValue(item.ParentSerial, out SimItem container))
            ContainerChanged?.Invoke(container);
        else if (item.OnGround)
            WorldItemChanged?.Invoke(item);
        return detached;
    }

    private bool TryMergeInto(SimItem target, SimItem source)
    {
        // Rejected: null, the same item, a different graphic, or a non-stackable graphic.
        if (target == null || target.Serial == source.Serial || target.Graphic != source.Graphic || !IsStackable(source)) return false;
        // The combined amount must fit a ushort. For example, 60000 + 6000 would exceed 65535, so
        // the merge is refused and nothing changes.
        if (target.Amount + source.Amount > ushort.MaxValue) return false;
        target.Amount = (ushort)(target.Amount + source.Amount);
        // The absorbed stack is dropped from _items. The target keeps its serial and position.
        _items.Remove(source.Serial);
        return true;
    }

    private SimItem StackToMergeWith(SimItem container, SimItem item, int cx, int cy)
    {
        // Every serial in Contents must exist in _items, because the indexer throws otherwise. The
        // first item in contents order that matches wins.
        foreach (uint serial in container.Contents)
        {
            SimItem other = _items[serial];
            // A match needs the same graphic, and must be within 20 pixels on both axes of the
            // drop point. Stackability is not checked here.
            if (other.Serial != item.Serial && other.Graphic == item.Graphic
                && Math.Abs(other.ContainerX - cx) <= 20 && Math.Abs(other.ContainerY - cy) <= 20)
                return other;
        }
        return null;
    }

    // --- Notoriety / criminal ---------------------------------------------

    public void MakeCriminal(SimMobile mobile)
    {
        // Each criminal act resets the timer to 120 seconds from Now. The event fires only on the
        // change from not criminal, so repeat offences just extend the timer silently.
        bool wasClean = mobile.CriminalUntil <= Now;
        mobile.CriminalUntil = Now + 120.0;
        if (wasClean) NotorietyChanged?.Invoke(mobile);
    }

    public Notoriety NotorietyOf(SimMobile mobile, double now)
    {
        // A null mobile reads as Gray.
        if (mobile == null) return Notoriety.Gray;
        // An NPC owned by a player is judged as its owner; otherwise a mobile is judged by itself.
        if (mobile.IsNpc && mobile.OwnerSerial != 0 && _mobiles.TryGetValue(mobile.OwnerSerial, out SimMobile owner) && !owner.IsNpc)
            return owner.NotorietyAt(now);
        return mobile.NotorietyAt(now);
    }

    // The mobile whose notoriety counts: self for players, the owner for owned NPCs,
    // null for unowned NPCs.
    public SimMobile NotorietyHolderOf(SimMobile mobile)
    {
        if (mobile == null) return null;
        if (!mobile.IsNpc) return mobile;
        if (mobile.OwnerSerial == 0) return null;
        // An owner serial that no longer resolves also gives null.
        return _mobiles.TryGetValue(mobile.OwnerSerial, out SimMobile owner) ? owner : null;
    }

    // A beneficial act on a criminal or murderer (judged by the target's notoriety holder) flags
    // the actor criminal; self-targets, the actor's own pets and NPC actors don't flag.
    public void FlagBeneficialAct(SimMobile actor, SimMobile target)
    {
        // Self-help, null parties and NPC actors never flag.
        if (actor == null || target == null || actor.Serial == target.Serial || actor.IsNpc) return;
        SimMobile holder = NotorietyHolderOf(target);
        // Unowned NPC targets and the actor's own pets never flag.
        if (holder == null || holder.Serial == actor.Serial) return;
        Notoriety note = holder.NotorietyAt(Now);
        if (note == Notoriety.Criminal || note == Notoriety.Murderer)
            MakeCriminal(actor);
    }

    // A criminal flag restored from a save: the seconds left are held as they are, tracked in
    // _pendingCriminals, until RebasePendingTimers turns them into an absolute time at the next tick.
    public void RestoreCriminalFlag(SimMobile mobile, double secondsLeft)
    {
        if (mobile == null || secondsLeft <= 0) return;
        // Until it is rebased, CriminalUntil holds a duration in seconds, not an absolute time.
        mobile.CriminalUntil = secondsLeft;
        _pendingCriminals.Add(mobile.Serial);
    }

    public double RemainingCriminal(SimMobile mobile) =>
        mobile == null ? 0 : Math.Max(0, mobile.CriminalUntil - (_pendingCriminals.Contains(mobile.Serial) ? 0 : Now));

    public Notoriety CorpseNotoriety(SimItem corpse) =>
        corpse.Corpse.IsFreeToLoot(Now) ? Notoriety.Gray : corpse.Corpse.OwnerNotoriety;

    public bool HasLootRights(SimMobile mobile, SimItem corpse) =>
        !corpse.IsCorpse
        || corpse.Corpse.OwnerSerial == mobile.Serial
        || corpse.Corpse.IsFreeToLoot(Now)
        || corpse.Corpse.ClaimSerial == mobile.Serial;

    // --- Combat ------------------------------------------------------------

    public AttackResult TryAttack(SimMobile attacker, uint targetSerial)
    {
        // Vendors, the dead and self-targeting are refused before the target is looked up.
        if (attacker.Vendor != 0) return AttackResult.Invalid;
        if (attacker.IsDead || targetSerial == attacker.Serial) return AttackResult.Invalid;
        if (!_mobiles.TryGetValue(targetSerial, out SimMobile target) || target.IsDead) return AttackResult.NotFound;
        // Only players need war mode. NPCs may attack at any time.
        if (!attacker.IsNpc && !attacker.WarMode) return AttackResult.NotInWarMode;

        // Attacking an innocent, other than one's own pet, is an assault.
        SimMobile attackerHolder = NotorietyHolderOf(attacker);
        // The assault check uses the attacker's notoriety holder, so a pet attacking an innocent
        // flags its owning player. Attacking one's own pet is excused.
        if (attackerHolder != null && !attackerHolder.IsNpc && attackerHolder.Serial != target.Serial
            && NotorietyOf(target, Now) == Notoriety.Innocent
            && !(target.IsNpc && target.OwnerSerial == attackerHolder.Serial)) FlagAssault(attackerHolder, target);

        // A monster sounds off when it first picks a target.
        if (attacker.IsNpc && attacker.CombatTarget == 0 && attacker.BaseSoundID != 0) CreatureSound?.Invoke(attacker, (ushort)attacker.BaseSoundID);

        // The target is set before AutoRetaliate, which depends on the attacker already being
        // engaged.
        BreakMeditation(attacker);
        Reveal(attacker);
        attacker.CombatTarget = targetSerial;
        AutoRetaliate(attacker, target);
        return AttackResult.Ok;
    }

    // A player in war mode with no target of their own turns on an NPC that attacks them;
    // guards are exempt.
    private void AutoRetaliate(SimMobile attacker, SimMobile target)
    {
        // Only non-guard NPC attackers provoke a response.
        if (!attacker.IsNpc || attacker.IsGuard) return;
        // The target must be a living player in war mode with no target of its own, so an existing
        // fight is never overridden.
        if (target.IsNpc || target.IsDead || !target.WarMode || target.CombatTarget != 0) return;
        target.CombatTarget = attacker.Serial;
        BreakMeditation(target);
    }

    public void ClearAttack(SimMobile mobile)
    {
        // This clears only this mobile's own target. Anyone attacking it keeps attacking.
        mobile.CombatTarget = 0;
    }

    public void RaiseHealthChanged(SimMobile mobile) => HealthChanged?.Invoke(mobile);
    public void RaiseStatsChanged(SimMobile mobile) => StatsChanged?.Invoke(mobile);

    public void RaiseItemChanged(SimItem item)
    {
        // Ground takes priority, then the parent container, then the wearer. An item matching none
        // of these raises nothing.
        if (item.OnGround) { WorldItemChanged?.Invoke(item); return; }
        if (item.ParentSerial != 0 && _items.TryGetValue(item.ParentSerial, out SimItem parent)) { ContainerChanged?.Invoke(parent); return; }
        if (item.IsEquipped && Mobiles.TryGetValue(item.EquippedOn, out SimMobile wearer)) EquipmentChanged?.Invoke(wearer);
    }

    /// <summary>
    /// _underAttack is rebuilt only in RefreshUnderAttack, so this reflects who was targeted as of
    /// the last combat tick.
    /// </summary>
    public bool IsInCombat(SimMobile mobile) => !mobile.IsDead && (mobile.CombatTarget != 0 || _underAttack.Contains(mobile.Serial));

    private void RefreshUnderAttack()
    {
        // Every living mobile's current target counts as under attack, whether or not it is in
        // reach.
        _underAttack.Clear();
        foreach (SimMobile attacker in _mobiles.Values)
            if (attacker.CombatTarget != 0 && !attacker.IsDead) _underAttack.Add(attacker.CombatTarget);
    }

    public void CombatTick(double now)
    {
        // Restored timers must become absolute before Now moves, or their durations would be read
        // against the wrong clock.
        RebasePendingTimers(now);
        Now = now;

        RefreshUnderAttack();
        // Combatants are snapshotted because swings change targets and Kill removes NPCs from
        // _mobiles, which the loop could not survive while enumerating it. A mobile that gains a
        // target mid-tick waits for the next tick.
        _combatants.Clear();
        foreach (SimMobile m in _mobiles.Values)
            if (m.CombatTarget != 0 && !m.IsDead) _combatants.Add(m);

        foreach (SimMobile attacker in _combatants)
        {
            // An attacker can die earlier in the same tick, for example from reactive armour, so
            // it is checked again.
            if (attacker.IsDead) continue;
            // A target that is gone or dead ends the engagement.
            if (!_mobiles.TryGetValue(attacker.CombatTarget, out SimMobile defender) || defender.IsDead)
            {
                attacker.CombatTarget = 0;
                continue;
            }
            if (now < attacker.NextSwingTime) continue;

            WeaponStats swing = SwingStats(attacker);
            WeaponStats defendWith = SwingStats(defender);
            // Melee reaches one tile. Ranged weapons use their own maximum range.
            int range = swing.IsRanged ? swing.MaxRange : 1;
            if (Distance(attacker.Location, defender.Location) > range) continue; // out of reach: no swing, timer untouched
            if (!swing.IsRanged && Math.Abs(attacker.Location.Z - defender.Location.Z) > MeleeZReach) continue; // other floor

            if (swing.IsRanged)
            {
                // No shooting through walls, nor right after a step.
                if (!HasLineOfSight(attacker, defender) || now - attacker.LastStepTime < 0.5) continue;
                // Line of sight and a half-second wait after stepping are required before
                // shooting. A player's ammunition is spent before the hit roll, so misses use it
                // up too. Running out ends the engagement.
                if (!attacker.IsNpc) // NPCs shoot without ammunition; players use it up
                {
                    SimItem ammo = FindInBackpack(attacker, swing.Ammo);
                    if (ammo == null)
                    {
                        Notify(attacker, "You are out of ammunition!");
                        attacker.CombatTarget = 0;
                        continue;
                    }
                    ConsumeOne(ammo);
                }
            }

            // The next swing is scheduled before the hit roll, so a hit and a miss both cost the
            // full delay, which depends on the attacker's stamina and the weapon's speed.
            attacker.NextSwingTime = now + CombatMath.SwingDelaySeconds(attacker.Stam, swing.Speed);

            // The defender's skill is the one its own swing would use, such as Wrestling when
            // bare-handed.
            double hitChance = CombatMath.HitChance(attacker.GetSkill(swing.Skill), defender.GetSkill(defendWith.Skill));
            // The result of TryGainSkill is also the hit result, so every swing is a chance to
            // gain skill.
            bool gained = TryGainSkill(attacker, swing.Skill, hitChance);

            int damage = 0;
            if (gained)
            {
                // Raw damage is uniform from MinDamage to MaxDamage inclusive, then scaled by
                // Tactics, strength and Anatomy. Lumberjacking adds to the scaling only for axes.
                damage = CombatMath.ScaleDamage(Rng.Next(swing.MinDamage, swing.MaxDamage + 1),
                    attacker.GetSkill(SkillName.Tactics), attacker.Str,
                    attacker.GetSkill(SkillName.Anatomy), swing.IsAxe ? attacker.GetSkill(SkillName.Lumberjacking) : 0);
                // Only Archery swings count as ranged for the parry.
                damage = TryShieldParry(defender, damage, swing.Skill == SkillName.Archery);
                // Armour applies after the parry. A hit the parry brought to 0 or 1 skips armour
                // and stays that low.
                damage = AbsorbDamage(defender, damage);
                ApplyDamage(defender, damage, attacker);
                // A poisoned weapon spends a charge per hit and poisons the target half the time.
                SimItem weapon = WeaponOf(attacker);
                // A charge is spent only if the defender survived the damage.
                if (weapon != null && weapon.PoisonCharges > 0 && !defender.IsDead)
                {
                    weapon.PoisonCharges--;
                    if (Rng.Next(2) == 0)
                    {
                        ApplyPoison(defender, 1, now, 30.0);
                        Notify(defender, "You feel poison coursing through your veins!");
                    }
                }

                // Tactics and Anatomy are attempted only on hits, each with a chance equal to its
                // current skill divided by 100.
                TryGainSkill(attacker, SkillName.Tactics, attacker.GetSkill(SkillName.Tactics) / 100.0);
                TryGainSkill(attacker, SkillName.Anatomy, attacker.GetSkill(SkillName.Anatomy) / 100.0);
            }

            if (defender != null)
                attacker.Facing = MonsterBrain.DirectionTo(attacker.Location, defender.Location);

            // On a miss the damage reported is 0.
            SwingResolved?.Invoke(attacker, defender, gained, damage);
        }
    }

    public void DecayTick(double now)
    {
        RebasePendingTimers(now);
        Now = now;
        // The list is walked backwards so RemoveAt does not skip the next entry.
        for (int i = _decaying.Count - 1; i >= 0; i--)
        {
            // Entries whose serial is gone or is no longer a corpse are pruned.
            if (!_items.TryGetValue(_decaying[i], out SimItem corpse) || !corpse.IsCorpse) { _decaying.RemoveAt(i); continue; }
            if (now < corpse.Corpse.DecayAt) continue;

            // A decaying corpse drops what it still holds at its location, then the body goes.
            foreach (uint contentSerial in corpse.Contents.ToArray())
            {
                // Every content serial must exist in _items. Each item becomes a ground item at
                // the corpse's location and enters that sector's list before it is announced.
                SimItem c = _items[contentSerial];
                c.ParentSerial = 0;
                c.Location = corpse.Location;
                SectorList(c.Location).Add(contentSerial);
                WorldItemAdded?.Invoke(c);
            }
            // Contents are cleared first, so deleting the corpse does not take the dropped items
            // with it.
            corpse.Contents.Clear();
            DeleteGroundItem(corpse);
            _decaying.RemoveAt(i);
        }

        // This is called on every tick, but it returns early until its own interval has passed.
        GroundDecaySweep(now);
    }

    // Loose movable items vanish an hour after a sweep first sees them on the ground; a container
    // takes its contents with it.
    private void GroundDecaySweep(double now)
    {
        // The sweep runs at most once every 5 seconds.
        if (now < _nextGroundSweep) return;
        _nextGroundSweep = now + 5.0;

        _rotBuffer.Clear();
        foreach (SimItem item in _items.Values)
        {
            // Corpses decay via _decaying.
            if (!item.OnGround || item.IsDoor || item.IsCorpse || item.Blessed || item.Temporary || !item.Movable) continue;
            // Zero means not yet seen. The first sweep stamps an expiry one hour ahead, so an item
            // first seen at t=100 goes at the first sweep on or after t=3700.
            if (item.GroundDecayAt == 0) item.GroundDecayAt = now + 3600.0;
            else if (now >= item.GroundDecayAt) _rotBuffer.Add(item);
        }
        // Items are collected first and deleted afterwards, because _items cannot be changed while
        // its Values are enumerated.
        foreach (SimItem item in _rotBuffer)
        {
            if (item.IsContainer)
            {
                // Only the container's direct contents are dropped from _items and the backpack
                // owner map.
                foreach (uint serial in item.Contents) { _items.Remove(serial); _backpackOwners.Remove(serial); }
            }
            DeleteGroundItem(item);
        }
    }

    private void DeleteGroundItem(SimItem item)
    {
        // The sector key is computed before removal so the event can say which sector lost the
        // item.
        long sector = SectorKey(item.Location.X, item.Location.Y);
        SectorList(item.Location).Remove(item.Serial);
        _items.Remove(item.Serial);
        WorldItemRemoved?.Invoke(item, sector);
    }

    // --- Damage / death ----------------------------------------------------

    public void ApplyDamage(SimMobile victim, int amount, SimMobile source = null)
    {
        // Dead and invulnerable victims take nothing, and no side effects run.
        if (victim.IsDead) return;
        if (victim.Invulnerable) return;

        // Reactive armour bounces a share of the hit back at the attacker; `_reflecting` keeps
        // the bounce itself from bouncing again.
        if (source != null && source.Serial != victim.Serial && victim.ReactiveArmourShare > 0 && amount > 0 && !_reflecting)
        {
            // With amount 20 and share 0.25, 5 is reflected. Math.Round rounds halves to even, so
            // 2.5 gives 2. The reflection is applied before the victim's own damage and carries no
            // source, so the attacker can die first and will not retaliate against it.
            int reflected = (int)Math.Round(amount * victim.ReactiveArmourShare);
            if (reflected > 0)
            {
                _reflecting = true;
                ApplyDamage(source, reflected);
                _reflecting = false;
            }
        }

        // An idle victim turns on its attacker if it is an NPC or in war mode.
        if (source != null && source.Serial != victim.Serial && !source.IsDead && victim.CombatTarget == 0
            && (victim.WarMode || victim.IsNpc))
        {
            victim.CombatTarget = source.Serial;
        }

        // A zero-damage hit neither breaks meditation nor reveals.
        if (amount > 0)
        {
            BreakMeditation(victim);
            Reveal(victim);
        }
        // Hits never go below 0. HealthChanged fires even for a zero-damage hit.
        victim.Hits = Math.Max(0, victim.Hits - amount);
        HealthChanged?.Invoke(victim);

        // Reaching 0 kills. The hurt sound plays only for damage that did not kill.
        if (victim.Hits == 0)
            Kill(victim, source);
        else if (amount > 0)
            PlayHurtSound(victim);
    }

    public void Kill(SimMobile victim, SimMobile killer = null)
    {
        // The dead flag and a cleared target are set first, so later steps see the victim as dead.
        victim.IsDead = true;
        victim.Hits = 0;
        victim.CombatTarget = 0;
        PlayDeathSound(victim);

        // A slain summon is dismissed instead of leaving a corpse.
        if (victim.IsSummon)
        {
            // A summon leaves no corpse and is dismissed after observers hear of its death.
            MobileDied?.Invoke(victim);
            Dismiss(victim);
            return;
        }

        // A mounted victim loses the mount first; only the rider becomes a corpse.
        if (IsMounted(victim)) TryDismount(victim);
        // The corpse is created while the victim's equipment and backpack are still intact, since
        // it takes them over.
        CreateCorpse(victim, killer);
        // A murder counts only when a player kills a player who was innocent at Now. Kills by
        // NPCs, pets included, do not count.
        if (!victim.IsNpc && killer != null && !killer.IsNpc && victim.NotorietyAt(Now) == Notoriety.Innocent)
        {
            // A player killing an innocent player counts a murder.
            killer.MurderCounts++;
            NotorietyChanged?.Invoke(killer);
        }
        MobileDied?.Invoke(victim);
        // A dead NPC leaves the world. Its backpack entry is dropped after the corpse has taken
        // everything that was not blessed.
        if (victim.IsNpc)
        {
            _mobiles.Remove(victim.Serial);
            ForgetVendorShelf(victim.Serial);
            if (victim.BackpackSerial != 0)
            {
                _items.Remove(victim.BackpackSerial);
                _backpackOwners.Remove(victim.BackpackSerial);
            }
        }
    }

    private SimItem CreateCorpse(SimMobile victim, SimMobile killer)
    {
        // The corpse takes the next serial and the victim's location. An empty name gives just "a
        // corpse".
        SimItem corpse = new SimItem(_nextSerial++, CorpseGraphic, 1)
        {
            Location = victim.Location,
            Name = string.IsNullOrEmpty(victim.Name) ? "a corpse" : "a corpse of " + victim.Name
        };

        // The dead keep none of their effects.
        ClearEffects(victim);

        // Blessed items stay with the victim.
        RescueBlessedItems(victim);

        // The claim goes to a player killer, to the owner of an owned NPC killer, to the victim
        // itself for an unowned NPC killer, and to 0 with no killer. It expires after
        // LootClaimSeconds, and the corpse decays after CorpseDecaySeconds.
        corpse.MakeContainer();
        corpse.Corpse = new CorpseData
        {
            OwnerSerial = victim.Serial,
            OwnerName = victim.Name,
            OwnerNotoriety = victim.NotorietyAt(Now),
            OwnerWasPlayer = !victim.IsNpc,
            OwnerTemplate = victim.IsNpc ? victim.Template ?? "" : "",
            ClaimSerial = killer == null ? 0 : !killer.IsNpc ? killer.Serial : killer.OwnerSerial != 0 ? killer.OwnerSerial : victim.Serial,
            ClaimExpires = Now + LootClaimSeconds,
            DecayAt = Now + CorpseDecaySeconds
        };
        // The corpse is registered in _items, in its sector and on the decay list, so DecayTick
        // will find it.
        _items[corpse.Serial] = corpse;
        SectorList(corpse.Location).Add(corpse.Serial);
        _decaying.Add(corpse.Serial);

        // Every worn item except the backpack moves into the corpse.
        UnequipInto(victim, corpse);
        EquipmentChanged?.Invoke(victim);

        if (victim.BackpackSerial != 0 && _items.TryGetValue(victim.BackpackSerial, out SimItem backpack))
        {
            // The array copy allows removal during the loop. Blessed items stay in the backpack.
            // Others are taken out of its Contents directly and then inserted into the corpse.
            foreach (uint serial in backpack.Contents.ToArray())
            {
                SimItem item = _items[serial];
                if (!item.Blessed)
                {
                    backpack.Contents.Remove(serial);
                    Insert(corpse, item);
                }
            }
            ContainerChanged?.Invoke(backpack);
        }

        // All corpse contents are laid out again in contents order, replacing any positions set
        // during insertion.
        RelayoutContainer(corpse);
        UpdateCorpseDecay(corpse);

        WorldItemAdded?.Invoke(corpse);
        ContainerChanged?.Invoke(corpse);
        return corpse;
    }

    // A dead mobile returns with a tenth of its hit points, at least 10.
    public bool Resurrect(SimMobile mobile)
    {
        if (!mobile.IsDead) return false;
        mobile.IsDead = false;
        // The victim returns with a tenth of HitsMax, floored at 10. HitsMax 250 gives 25, HitsMax
        // 60 gives 10, and even a HitsMax below 10 gives 10.
        mobile.Hits = Math.Max(10, mobile.HitsMax / 10);
        HealthChanged?.Invoke(mobile);
        MobileResurrected?.Invoke(mobile);
        return true;
    }

    public SimMobile AddMobile(Point3D location)
    {
        // The mobile takes the next serial and its new backpack the one after.
        SimMobile mobile = new SimMobile(_nextSerial++, location);
        _mobiles[mobile.Serial] = mobile;
        CreateBackpackFor(mobile);
        return mobile;
    }

    public SimMobile AddMobileWithSerial(uint serial, Point3D location, uint backpackSerial = 0)
    {
        // This loading path does not advance _nextSerial. Callers use SetNextSerial for that.
        SimMobile mobile = new SimMobile(serial, location);
        _mobiles[serial] = mobile;
        // Without a backpack serial found in _items, a fresh backpack is made and no previously
        // worn items are scanned for.
        if (backpackSerial != 0 && _items.TryGetValue(backpackSerial, out SimItem backpack))
        {
            backpack.MakeContainer();
            backpack.EquippedOn = serial;
            backpack.Layer = Layer.Backpack;
            mobile.BackpackSerial = backpackSerial;
            mobile.Equipment[Layer.Backpack] = backpackSerial;
            _backpackOwners[backpackSerial] = serial;

            var equipped = new List<SimItem>();
            foreach (SimItem item in _items.Values)
            {
                // Every item recorded as worn by this serial is collected. A Bank-layer item is
                // recorded only as BankSerial and gets no equipment entry.
                if (item.EquippedOn != serial) continue;
                if (item.Layer == Layer.Bank) mobile.BankSerial = item.Serial;
                else if (item.Layer != Layer.Backpack && item.Layer != Layer.Invalid) equipped.Add(item);
            }
            // Forced two-handers equip ahead of everything else, so they keep the hand they need.
            equipped.Sort((a, b) => (WeaponTable.ForcesTwoHands(b.Graphic) ? 1 : 0)
                - (WeaponTable.ForcesTwoHands(a.Graphic) ? 1 : 0));
            foreach (SimItem item in equipped)
            {
                Layer layer = LayerOf(item);
                // An item whose layer or hand is already taken goes into the backpack instead.
                bool blocked = mobile.Equipment.ContainsKey(layer)
                    || (layer == Layer.TwoHanded && IsWeaponItem(item) && mobile.Equipment.ContainsKey(Layer.OneHanded))
                    || (layer == Layer.OneHanded && EquippedAt(mobile, Layer.TwoHanded) is { } held && IsWeaponItem(held));
                if (blocked)
                {
                    // A blocked item stops being worn, gets an Invalid layer and is placed in the
                    // backpack.
                    item.EquippedOn = 0;
                    item.Layer = Layer.Invalid;
                    AutoPlace(backpack, item);
                    Insert(backpack, item);
                    continue;
                }
                // The stored layer is rewritten to the resolved one, so a forced two-hander
                // records TwoHanded.
                item.Layer = layer;
                mobile.Equipment[layer] = item.Serial;
            }
        }
        else
        {
            CreateBackpackFor(mobile);
        }
        return mobile;
    }

    private void CreateBackpackFor(SimMobile mobile)
    {
        // The backpack is worn on the Backpack layer and recorded three ways: on the mobile, in
        // its equipment map, and in the backpack owner map.
        SimItem backpack = new SimItem(_nextSerial++, BackpackGraphic, 1) { Name = "a backpack", EquippedOn = mobile.Serial, Layer = Layer.Backpack };
        backpack.MakeContainer();
        _items[backpack.Serial] = backpack;
        mobile.BackpackSerial = backpack.Serial;
        mobile.Equipment[Layer.Backpack] = backpack.Serial;
        _backpackOwners[backpack.Serial] = mobile.Serial;
    }

    // Detach the mobile from the world.
    public void RemoveMobile(uint serial)
    {
        // An unknown serial is a no-op.
        _mobiles.Remove(serial);
    }

    public uint NextSerial => _nextSerial;

    /// <summary>
    /// The counter never goes backwards. With the counter at 500, a call with 300 leaves it at 500.
    /// </summary>
    public void SetNextSerial(uint next) => _nextSerial = Math.Max(_nextSerial, next);

    // --- Pet persistence ---------------------------------------------------

    // Rebuild a saved pet from its template.
    public SimMobile RestorePet(uint serial, string template, Point3D location, uint ownerSerial, uint saddleSerial = 0)
    {
        // An unknown template returns null before anything is created.
        System.Action<WorldSim, SimMobile> build = NpcTemplates.TryByName(template);
        if (build == null) return null;

        SimMobile pet = new SimMobile(serial, location);
        // Advancing past the restored serial keeps later new serials from colliding with it.
        SetNextSerial(serial + 1);
        _mobiles[serial] = pet;
        // The backpack exists before the template builder runs. The owner is set after it,
        // overriding anything the builder set.
        CreateBackpackFor(pet);
        build(this, pet);
        pet.OwnerSerial = ownerSerial;

        if (saddleSerial != 0)
        {
            // A saddled pet comes back as a ridden steed, without a backpack.
            RemoveMobileAndBackpack(pet);
            pet.BackpackSerial = 0;
            pet.Equipment.Clear();
            RestoreRiddenSteed(saddleSerial, pet);
            return pet;
        }

        // Free pets are queued until AnnounceRestoredPets runs.
        _restoredPets.Add(pet);
        return pet;
    }

    // Announces the pets restored since the last call.
    public void AnnounceRestoredPets()
    {
        // Each queued pet raises MobileSummoned once, and the queue is then emptied, so no pet is
        // announced twice.
        foreach (SimMobile pet in _restoredPets)
            MobileSummoned?.Invoke(pet);
        _restoredPets.Clear();
    }
}

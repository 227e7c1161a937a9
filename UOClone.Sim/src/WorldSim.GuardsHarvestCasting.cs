/*
 * Handles town guards, resource gathering, smithing and smelting stations, cooking and camping,
 * and spell reagents, spellbooks and casting for the world simulation. Assaults, murderers walking
 * in town and guard calls all lead to TrySpawnGuardOn, which records a GuardDuty keyed by the new
 * guard's serial; GuardTick later uses that record to strike the victim once and then remove the
 * guard. TryHarvest checks and throttles an attempt, then hands off to DoMine, DoChop or DoFish,
 * each of which uses TryGainSkill's result as the success roll. A cast runs in stages: TryCast
 * starts it, MagicTick finishes due casts, FinishCast either resolves the spell or waits for a
 * target, and TryTargetSpell or TryTargetSpellAt completes it.
 */
using System;
using System.Collections.Generic;
using UOClone.Shared;
using UOClone.UOData;

namespace UOClone.Sim;

public sealed partial class WorldSim
{
    /// <summary>
    /// Points the follower at the target under the Guard order and starts an attack. It refuses a
    /// null follower or target, a dead target, or a follower told to attack itself. Once the order
    /// is set it returns true, whatever TryAttack does.
    /// </summary>
    public bool CommandFollowerKill(SimMobile follower, SimMobile target)
    {
        if (follower == null || target == null || target.IsDead || follower.Serial == target.Serial) return false;
        follower.Order = FollowerOrder.Guard;
        follower.CommandedTarget = target.Serial;
        TryAttack(follower, target.Serial);
        return true;
    }

    /// <summary>
    /// Raised with the speaking guard and its line, both when a guard spawns and when it strikes.
    /// </summary>
    public event Action<SimMobile, string> NpcSpoke;

    /// <summary>
    /// Counts duty records. A record whose guard mobile is gone still counts until the next
    /// GuardTick prunes it.
    /// </summary>
    public int GuardsOnDuty { get { return _guardDuties.Count; } }

    /// <summary>
    /// The attacker is made criminal for any victim. A guard is summoned only when the victim
    /// counts as a person and the attacker, not the victim, stands in a guarded zone.
    /// </summary>
    private void FlagAssault(SimMobile attacker, SimMobile victim)
    {
        MakeCriminal(attacker);
        if (!VictimIsAPerson(victim)) return;
        if (GuardZones.IsGuardedAt(attacker.Location.X, attacker.Location.Y))
            TrySpawnGuardOn(attacker);
    }

    private bool VictimIsAPerson(SimMobile victim)
    {
        // A person is any player, or an NPC for which NotorietyHolderOf returns something.
        return victim != null && (!victim.IsNpc || NotorietyHolderOf(victim) != null);
    }

    private void GuardsOnTownStep(SimMobile mobile)
    {
        // Only players with at least five murder counts draw guards just by walking in town. Four
        // counts draw nothing.
        if (mobile.IsNpc || mobile.MurderCounts < 5) return;
        if (!GuardZones.IsGuardedAt(mobile.Location.X, mobile.Location.Y)) return;
        TrySpawnGuardOn(mobile);
    }

    public int CallGuards(SimMobile caller)
    {
        // Candidates are gathered first and guards spawned afterward, because GuardTick finds
        // guards in _mobiles, so spawning adds to the dictionary being scanned here. Range is
        // measured from the caller, but the guard-zone test uses each candidate's own tile.
        _guardBuffer.Clear();
        foreach (SimMobile m in _mobiles.Values)
            if (Distance(caller.Location, m.Location) <= GuardCallRange && IsGuardCandidate(caller, m)
                && GuardZones.IsGuardedAt(m.Location.X, m.Location.Y))
                _guardBuffer.Add(m.Serial);
        // The count includes only guards actually spawned. A criminal who already has a guard
        // assigned makes TrySpawnGuardOn return null and is not counted.
        int called = 0;
        foreach (uint serial in _guardBuffer)
            if (_mobiles.TryGetValue(serial, out SimMobile criminal) && TrySpawnGuardOn(criminal) != null)
                called++;
        return called;
    }

    /// <summary>
    /// Players qualify by notoriety alone: criminal or murderer. NPCs qualify only if they are not
    /// vendors and not owned, and are either berserk or currently fighting a mobile that counts as
    /// a person.
    /// </summary>
    private bool IsGuardCandidate(SimMobile caller, SimMobile m)
    {
        if (m.IsDead || m.IsGuard || m.Invulnerable || m.Serial == caller.Serial) return false;
        if (!m.IsNpc)
        {
            Notoriety n = m.NotorietyAt(Now);
            return n == Notoriety.Criminal || n == Notoriety.Murderer;
        }
        if (m.Vendor != VendorKind.None) return false;
        if (m.OwnerSerial != 0) return false;
        if (m.Berserk) return true;
        return m.CombatTarget != 0
            && _mobiles.TryGetValue(m.CombatTarget, out SimMobile foe) && VictimIsAPerson(foe);
    }

    public SimMobile TrySpawnGuardOn(SimMobile criminal)
    {
        // Returns null when it refuses: for a missing, dead, invulnerable or guard target, or for
        // a criminal who already has a duty. That keeps each criminal to at most one guard at a
        // time.
        if (criminal == null || criminal.IsDead || criminal.Invulnerable || criminal.IsGuard) return null;
        foreach (GuardDuty d in _guardDuties.Values)
            if (d.Victim == criminal.Serial) return null;
        SimMobile guard = AddMobile(FreeTileNear(criminal.Location));
        NpcTemplates.Guard(this, guard);
        // The strike is delayed by GuardStrikeSeconds. The guard then stays GuardLingerSeconds
        // past the strike before it is removed.
        _guardDuties[guard.Serial] = new GuardDuty
        {
            Victim = criminal.Serial,
            StrikeAt = Now + GuardStrikeSeconds,
            DespawnAt = Now + GuardStrikeSeconds + GuardLingerSeconds,
        };
        MobileSummoned?.Invoke(guard);
        NpcSpoke?.Invoke(guard, "Thou wilt regret thine actions, swine!");
        return guard;
    }

    public void GuardTick(double now)
    {
        if (_guardDuties.Count == 0) return;
        // The keys are copied into the shared buffer first, because the loop removes entries from
        // _guardDuties while walking them.
        _guardBuffer.Clear();
        _guardBuffer.AddRange(_guardDuties.Keys);
        foreach (uint gserial in _guardBuffer)
        {
            GuardDuty d = _guardDuties[gserial];
            // If the guard mobile no longer exists, its duty is simply dropped.
            if (!_mobiles.TryGetValue(gserial, out SimMobile guard))
            {
                _guardDuties.Remove(gserial);
                continue;
            }
            // Struck is written back to the dictionary before the strike, so each duty strikes at
            // most once. If the victim is gone, dead or invulnerable by then, the duty is still
            // marked struck and no retry happens.
            if (!d.Struck && now >= d.StrikeAt)
            {
                d.Struck = true;
                _guardDuties[gserial] = d;
                if (_mobiles.TryGetValue(d.Victim, out SimMobile victim) && !victim.IsDead
                    && !victim.Invulnerable)
                {
                    // A guard more than one tile away teleports beside the victim. Its queued
                    // steps are cleared so it doesn't walk away from the new spot.
                    if (Distance(guard.Location, victim.Location) > 1)
                    {
                        guard.Location = FreeTileNear(victim.Location);
                        guard.StepQueue.Clear();
                        MobileTeleported?.Invoke(guard);
                    }
                    // The damage equals the victim's full current Hits, so the strike is meant to
                    // be lethal in a single hit.
                    ApplyDamage(victim, victim.Hits, guard);
                    NpcSpoke?.Invoke(guard, "Thou hast suffered thy punishment, scoundrel.");
                }
            }
            // The despawn check runs in the same tick and does not depend on the strike. If both
            // are due together, the guard strikes first and is then removed along with its
            // backpack.
            if (now >= d.DespawnAt)
            {
                _guardDuties.Remove(gserial);
                RemoveMobileAndBackpack(guard);
            }
        }
    }

    /// <summary>
    /// Raised once for each attempt that passes the checks, before the outcome is rolled.
    /// </summary>
    public event Action<SimMobile, HarvestKind> HarvestStroke;

    /// <summary>
    /// The checks run in this order: dead, cooldown, range, worn tool. Range is the larger of the X
    /// and Y gaps: 6 tiles for fishing and 2 otherwise. For example, standing at (100,100), fishing
    /// at (106,103) gives max(6,3)=6, which is allowed, while mining there is refused. A null tool
    /// is allowed and never wears out.
    /// </summary>
    public SkillUseResult TryHarvest(SimMobile m, HarvestKind kind, int tx, int ty, SimItem tool = null)
    {
        if (m.IsDead) return SkillUseResult.Failed;
        if (Now < m.NextHarvest) return SkillUseResult.TooSoon;
        int range = kind == HarvestKind.Fish ? 6 : 2;
        if (Math.Max(Math.Abs(m.Location.X - tx), Math.Abs(m.Location.Y - ty)) > range)
        {
            Notify(m, "That is too far away.");
            return SkillUseResult.Failed;
        }
        if (tool != null && HarvestTiles.ToolUses(tool.Graphic) > 0 && tool.UsesRemaining <= 0)
        {
            Notify(m, "You have worn out your tool!");
            return SkillUseResult.Failed;
        }
        // The cooldown is set before the roll, so a failed stroke, or an unknown kind, still costs
        // a full stroke of time.
        m.NextHarvest = Now + HarvestStrokeSeconds;
        BreakMeditation(m);
        // Facing is changed only when the target is another tile, which avoids asking DirectionTo
        // for a direction from a tile to itself.
        if (m.Location.X != tx || m.Location.Y != ty)
            m.Facing = MonsterBrain.DirectionTo(m.Location, new Point3D(tx, ty, m.Location.Z));
        HarvestStroke?.Invoke(m, kind);
        SkillUseResult result = kind switch
        {
            HarvestKind.Mine => DoMine(m, tx, ty),
            HarvestKind.Chop => DoChop(m, tx, ty),
            HarvestKind.Fish => DoFish(m, tx, ty),
            _ => SkillUseResult.Failed,
        };
        // A tool use is spent only on success.
        if (result == SkillUseResult.Ok) SpendToolUse(m, tool);
        return result;
    }

    private void SpendToolUse(SimMobile m, SimItem tool)
    {
        // Only graphics for which HarvestTiles.ToolUses is positive wear down. When the count
        // reaches zero, the tool is unequipped by its layer, detached and deleted.
        if (tool == null || HarvestTiles.ToolUses(tool.Graphic) <= 0) return;
        tool.UsesRemaining--;
        if (tool.UsesRemaining > 0) return;
        Notify(m, "You have worn out your tool!");
        // The parent is looked up before Detach so the container that held the tool can be told it
        // changed. EquipmentChanged is raised for the harvester even if the tool was not equipped.
        SimItem parent = _items.TryGetValue(tool.ParentSerial, out SimItem p) ? p : null;
        if (tool.EquippedOn != 0 && Mobiles.TryGetValue(tool.EquippedOn, out SimMobile holder))
            holder.Equipment.Remove(LayerOf(tool));
        Detach(tool);
        _items.Remove(tool.Serial);
        if (parent != null) ContainerChanged?.Invoke(parent);
        EquipmentChanged?.Invoke(m);
    }

    /// <summary>
    /// Statics are fetched per 8x8 block; the low three bits pick the cell inside it. For example,
    /// tile (1234,567) reads block (154,70) and matches statics at cell (2,7).
    /// </summary>
    private bool TileHasStaticFrom(int tx, int ty, Func<int, bool> qualifies)
    {
        foreach (StaticTile s in WorldMap.StaticsAt(tx / 8, ty / 8))
            if (s.X == (tx & 7) && s.Y == (ty & 7) && qualifies(s.Id)) return true;
        return false;
    }

    private SkillUseResult DoMine(SimMobile m, int tx, int ty)
    {
        // Ore can come from the land tile itself or from a static on that tile.
        ushort landId = WorldMap.Map.GetLandCell(tx, ty).Id;
        if (!HarvestTiles.IsMiningLand(landId) && !TileHasStaticFrom(tx, ty, HarvestTiles.IsMiningStatic))
        {
            Notify(m, "There is no metal here to mine.");
            return SkillUseResult.Failed;
        }
        double skill = m.GetSkill(SkillName.Mining);
        // The chance is (skill+30)/130, kept between 0.1 and 0.95. Skill 0 gives about 0.23, and
        // skill 100 would give 1.0, capped to 0.95. The result of TryGainSkill decides success.
        double chance = Math.Clamp((skill + 30.0) / 130.0, 0.1, 0.95);
        if (TryGainSkill(m, SkillName.Mining, chance))
        {
            // The bonus grows with every 33 points of skill. At skill 66 this is 1 + Rng.Next(3),
            // which gives 1 to 3 ore if the upper bound is exclusive as in System.Random.
            ushort amount = (ushort)(1 + Rng.Next(1 + (int)(skill / 33.0)));
            GiveStacked(m, IronOre, amount);
            Notify(m, $"You dig some iron ore ({amount}).");
            return SkillUseResult.Ok;
        }
        Notify(m, "You loosen some rocks but fail to find any usable ore.");
        return SkillUseResult.Failed;
    }

    private SkillUseResult DoChop(SimMobile m, int tx, int ty)
    {
        // Trees are recognised only by statics; no land tile counts.
        if (!TileHasStaticFrom(tx, ty, HarvestTiles.IsTreeStatic))
        {
            Notify(m, "That is not a tree.");
            return SkillUseResult.Failed;
        }
        double skill = m.GetSkill(SkillName.Lumberjacking);
        double chance = Math.Clamp((skill + 30.0) / 130.0, 0.1, 0.95);
        if (TryGainSkill(m, SkillName.Lumberjacking, chance))
        {
            // At skill 50 this is 1 + Rng.Next(4), so with an exclusive bound 1 to 4 logs. At
            // skill 0 it gives 1 or 2.
            ushort amount = (ushort)(1 + Rng.Next(2 + (int)(skill / 20.0)));
            GiveStacked(m, Logs, amount);
            Notify(m, $"You chop some logs ({amount}) and put them in your pack.");
            return SkillUseResult.Ok;
        }
        Notify(m, "You hack at the tree for a while, but fail to produce any usable wood.");
        return SkillUseResult.Failed;
    }

    private SkillUseResult DoFish(SimMobile m, int tx, int ty)
    {
        ushort landId = WorldMap.Map.GetLandCell(tx, ty).Id;
        if (!HarvestTiles.IsWaterLand(landId) && !TileHasStaticFrom(tx, ty, HarvestTiles.IsWaterStatic))
        {
            Notify(m, "You need water to fish in.");
            return SkillUseResult.Failed;
        }
        double skill = m.GetSkill(SkillName.Fishing);
        // The fishing curve is (skill+20)/120, kept between 0.15 and 0.9. Skill 0 gives about
        // 0.17, and the 0.9 cap is reached at skill 88. Success always yields exactly one fish.
        double chance = Math.Clamp((skill + 20) / 120.0, 0.15, 0.9);
        if (TryGainSkill(m, SkillName.Fishing, chance))
        {
            GiveStacked(m, CraftTable.RawFish, 1);
            Notify(m, "You pull out a fish!");
            return SkillUseResult.Ok;
        }
        Notify(m, "You fish a while, but fail to catch anything.");
        return SkillUseResult.Failed;
    }

    public bool NearHeatSource(SimMobile m, bool forgeOnly = false)
    {
        // Statics are scanned over the 5x5 square centred on the mobile. With forgeOnly set, only
        // forges count; otherwise ovens count too.
        for (int dx = -2; dx <= 2; dx++)
            for (int dy = -2; dy <= 2; dy++)
            {
                int tx = m.Location.X + dx, ty = m.Location.Y + dy;
                if (TileHasStaticFrom(tx, ty, forgeOnly ? IsForge : IsForgeOrOven)) return true;
            }
        // Only items lying on the ground (ParentSerial 0) within 2 tiles count. A campfire is a
        // heat source except when a forge is required.
        foreach (SimItem it in _items.Values)
        {
            if (it.ParentSerial != 0) continue;
            // Only X and Y are compared, so a ground item on a different floor still counts.
            if (Math.Max(Math.Abs(it.Location.X - m.Location.X), Math.Abs(it.Location.Y - m.Location.Y)) > 2) continue;
            if (IsForge(it.Graphic)) return true;
            if (!forgeOnly && (IsForgeOrOven(it.Graphic) || it.Graphic == Campfire)) return true;
        }
        return false;
    }

    private static bool IsForge(int id) => id == 4017 || (id >= 6522 && id <= 6569);

    private static bool IsAnvil(int id) => id == 4015 || id == 4016;

    /// <summary>
    /// Uses the same 5x5 static scan and the same ground-item scan as NearHeatSource, but looks for
    /// anvils.
    /// </summary>
    public bool NearAnvil(SimMobile m)
    {
        for (int dx = -2; dx <= 2; dx++)
            for (int dy = -2; dy <= 2; dy++)
                if (TileHasStaticFrom(m.Location.X + dx, m.Location.Y + dy, IsAnvil)) return true;
        foreach (SimItem it in _items.Values)
        {
            if (it.ParentSerial != 0) continue;
            if (Math.Max(Math.Abs(it.Location.X - m.Location.X), Math.Abs(it.Location.Y - m.Location.Y)) > 2) continue;
            if (IsAnvil(it.Graphic)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null when smithing is possible, otherwise a message naming what is missing. Heat
    /// must come from a forge, so ovens and campfires don't satisfy it.
    /// </summary>
    public string SmithyMissing(SimMobile m)
    {
        bool heat = NearHeatSource(m, forgeOnly: true), anvil = NearAnvil(m);
        if (heat && anvil) return null;
        if (!heat && !anvil) return "You must be near an anvil and a forge to smith items.";
        return heat ? "You must be near an anvil to smith items." : "You must be near a forge to smith items.";
    }

    private static bool IsForgeOrOven(int id) => IsForge(id) || (id >= 1121 && id <= 1152);

    /// <summary>
    /// Only IronOre is accepted, and any forge within 2 tiles is enough. Ovens and campfires are
    /// rejected through forgeOnly.
    /// </summary>
    public SkillUseResult TrySmelt(SimMobile m, SimItem ore)
    {
        if (ore == null || ore.Graphic != IronOre) return SkillUseResult.Failed;
        if (!CanReach(m, ore)) { Notify(m, "You cannot reach the ore."); return SkillUseResult.Failed; }
        if (!NearHeatSource(m, forgeOnly: true))
        {
            Notify(m, "You need to be near a forge to smelt ore.");
            return SkillUseResult.Failed;
        }
        return SmeltCore(m, ore);
    }

    /// <summary>Smelts iron ore at a forge the player explicitly targeted.</summary>
    public SkillUseResult TrySmeltOn(SimMobile m, SimItem ore, uint targetSerial,
        bool hasTile, int tileX, int tileY)
    {
        if (ore == null || ore.Graphic != IronOre) return SkillUseResult.Failed;
        if (!CanReach(m, ore)) { Notify(m, "You cannot reach the ore."); return SkillUseResult.Failed; }
        // A targeted ground item that is a forge wins. Otherwise, if a tile was given, a forge
        // static or a forge item lying exactly on that tile is accepted, found through the sector
        // index. A target serial that is not a forge falls through to the tile check.
        bool validForge = false;
        int fx = 0, fy = 0;
        if (targetSerial != 0 && _items.TryGetValue(targetSerial, out SimItem forge)
            && forge.OnGround && IsForge(forge.Graphic))
        {
            validForge = true;
            fx = forge.Location.X;
            fy = forge.Location.Y;
        }
        else if (hasTile)
        {
            validForge = TileHasStaticFrom(tileX, tileY, IsForge);
            if (!validForge)
                foreach (uint serial in WorldItemsInSector(SectorKey(tileX, tileY)))
                    if (_items.TryGetValue(serial, out SimItem fi) && fi.OnGround
                        && fi.Location.X == tileX && fi.Location.Y == tileY && IsForge(fi.Graphic))
                        validForge = true;
            fx = tileX;
            fy = tileY;
        }
        if (!validForge) { Notify(m, "You can only smelt ore at a forge."); return SkillUseResult.Failed; }
        // The distance is measured from the forge's tile, using the larger of the X and Y gaps.
        if (Math.Max(Math.Abs(m.Location.X - fx), Math.Abs(m.Location.Y - fy)) > 2)
        { Notify(m, "You are too far from the forge."); return SkillUseResult.Failed; }
        return SmeltCore(m, ore);
    }

    private SkillUseResult SmeltCore(SimMobile m, SimItem ore)
    {
        // The whole stack is smelted in one roll. Its amount is read before the ore is deleted.
        CreatureSound?.Invoke(m, CraftTable.SmeltSound);
        ushort amount = ore.Amount;
        double skill = m.GetSkill(SkillName.Mining);
        SimItem parent = _items.TryGetValue(ore.ParentSerial, out SimItem op) ? op : null;
        Detach(ore);
        _items.Remove(ore.Serial);
        if (parent != null) ContainerChanged?.Invoke(parent);
        // Uses the same chance curve as mining. Success gives one ingot per ore.
        double chance = Math.Clamp((skill + 30.0) / 130.0, 0.1, 0.95);
        if (TryGainSkill(m, SkillName.Mining, chance))
        {
            GiveStacked(m, IronIngot, amount);
            Notify(m, $"You smelt the ore into {amount} ingots.");
            return SkillUseResult.Ok;
        }
        // Failure still yields half the ore, rounded down but at least one. Five ore give 2
        // ingots, and one ore gives 1. The result is still Failed.
        GiveStacked(m, IronIngot, (ushort)Math.Max(1, amount / 2));
        Notify(m, "You burn away some of the impurities — and some of the metal.");
        return SkillUseResult.Failed;
    }

    public SkillUseResult TryCook(SimMobile m, SimItem food)
    {
        if (food == null || !IsCarriedBy(m, food)) return SkillUseResult.Failed;
        // A food item is matched to the first recipe in the Skillet table whose first material has
        // the same graphic. The food must be carried by the cook.
        foreach (Recipe r in CraftTable.For(CraftTable.Skillet))
            if (r.Materials[0].id == food.Graphic) return TryCraft(m, r);
        // A food item with no matching recipe fails without any message.
        return SkillUseResult.Failed;
    }

    public SkillUseResult TryCamp(SimMobile m, SimItem kindling)
    {
        if (kindling == null || kindling.Graphic != CraftTable.Kindling || !IsCarriedBy(m, kindling))
            return SkillUseResult.Failed;
        // The kindling is used up before the roll, so a failed attempt still costs one.
        ConsumeOne(kindling);
        // The 0.3 floor matters at low skill: skill 0 gives 30/130, about 0.23, which is raised to
        // 0.3.
        double chance = Math.Clamp((m.GetSkill(SkillName.Camping) + 30.0) / 130.0, 0.3, 0.95);
        if (TryGainSkill(m, SkillName.Camping, chance))
        {
            // The fire lands on the camper's tile and decays after CampfireSeconds. Until then,
            // NearHeatSource counts it when a forge is not required.
            SimItem fire = SpawnWorldItem(Campfire, 1, m.Location);
            fire.GroundDecayAt = Now + CampfireSeconds;
            Notify(m, "You start a campfire. It would be safe to rest here a while.");
            return SkillUseResult.Ok;
        }
        Notify(m, "You fail to ignite the campfire.");
        return SkillUseResult.Failed;
    }

    /// <summary>
    /// FinishCast raises this itself with a null target, 0 and true when mana has run short by the
    /// end of the cast.
    /// </summary>
    public event Action<SimMobile, SimMobile, SpellId, int, bool> SpellResolved;
    public event Action<SimMobile, SimMobile, SpellId, int> AreaSpellHit;
    public event Action<SimMobile, SpellInfo> SpellStarted;
    public event Action<SimMobile, SpellInfo> SpellAwaitingTarget;
    public event Action<SimMobile> SpellInterrupted;

    // --- reagents ----------------------------------------------------------------------------

    public bool HasReagents(SimMobile caster, SpellInfo spell)
    {
        // A null or empty reagent list means the spell needs nothing. Otherwise at least one of
        // each listed reagent must be found in the backpack tree.
        if (spell.Reagents == null || spell.Reagents.Length == 0) return true;
        foreach (Reagent r in spell.Reagents)
            if (CountReagent(caster, r) < 1) return false;
        return true;
    }

    /// <summary>
    /// Returns the name of the first reagent that is short, or an empty string when none is
    /// missing.
    /// </summary>
    public string MissingReagent(SimMobile caster, SpellInfo spell)
    {
        if (spell.Reagents != null)
            foreach (Reagent r in spell.Reagents)
                if (CountReagent(caster, r) < 1) return SpellTable.NameOf(r);
        return "";
    }

    /// <summary>
    /// Only the backpack tree is searched. Equipped items and items on the ground are not counted.
    /// </summary>
    private int CountReagent(SimMobile caster, Reagent reagent)
    {
        ushort graphic = SpellTable.GraphicOf(reagent);
        int total = 0;
        if (caster.BackpackSerial != 0 && _items.TryGetValue(caster.BackpackSerial, out SimItem backpack))
            CountIn(backpack, graphic, ref total, 0);
        return total;
    }

    private void CountIn(SimItem container, ushort graphic, ref int total, int depth)
    {
        // Depth 0 is the backpack, and containers nested more than eight levels below it are
        // ignored. A stack with Amount 0 counts as one. A matching item is not searched inside,
        // even if it is a container.
        if (depth > 8 || container.Contents == null) return;
        foreach (uint serial in container.Contents)
        {
            if (!_items.TryGetValue(serial, out SimItem item)) continue;
            if (item.Graphic == graphic) total += Math.Max(1, (int)item.Amount);
            else if (item.IsContainer) CountIn(item, graphic, ref total, depth + 1);
        }
    }

    /// <summary>
    /// Takes one unit for each entry in the list, so a reagent listed twice costs two. A missing
    /// reagent is skipped silently.
    /// </summary>
    private void ConsumeReagents(SimMobile caster, SpellInfo spell)
    {
        if (spell.Reagents == null) return;
        foreach (Reagent r in spell.Reagents) TakeOne(caster, SpellTable.GraphicOf(r));
    }

    private void TakeOne(SimMobile caster, ushort graphic)
    {
        // Takes from the first match that FindByGraphic finds. It decrements a stack, or deletes
        // the last unit and notifies the container that held it.
        if (caster.BackpackSerial == 0 || !_items.TryGetValue(caster.BackpackSerial, out SimItem backpack))
            return;
        SimItem found = FindByGraphic(backpack, graphic, 0);
        if (found == null) return;
        SimItem parent = _items.TryGetValue(found.ParentSerial, out SimItem p) ? p : null;
        if (found.Amount > 1) found.Amount--;
        else { Detach(found); _items.Remove(found.Serial); }
        if (parent != null) ContainerChanged?.Invoke(parent);
    }

    /// <summary>
    /// A depth-first search in Contents order that returns the first match. It does not enter
    /// locked containers, and stops below eight levels. Callers start it at depth 0.
    /// </summary>
    public SimItem FindByGraphic(SimItem container, ushort graphic, int depth)
    {
        if (depth > 8 || container.Contents == null) return null;
        foreach (uint serial in container.Contents)
        {
            if (!_items.TryGetValue(serial, out SimItem item)) continue;
            if (item.Graphic == graphic) return item;
            if (item.IsContainer && !item.Locked)
            {
                SimItem hit = FindByGraphic(item, graphic, depth + 1);
                if (hit != null) return hit;
            }
        }
        return null;
    }

    // --- spellbooks --------------------------------------------------------------------------

    public SimItem FindSpellbook(SimMobile mobile)
    {
        if (mobile.BackpackSerial == 0 || !_items.TryGetValue(mobile.BackpackSerial, out SimItem backpack))
            return null;
        return FindSpellbookIn(backpack, 0);
    }

    private SimItem FindSpellbookIn(SimItem container, int depth)
    {
        if (depth > 8 || container.Contents == null) return null;
        foreach (uint serial in container.Contents)
        {
            if (!_items.TryGetValue(serial, out SimItem item)) continue;
            if (item.Graphic == SpellTable.SpellbookGraphic) return item;
            if (item.IsContainer)
            {
                SimItem nested = FindSpellbookIn(item, depth + 1);
                if (nested != null) return nested;
            }
        }
        return null;
    }

    public List<SimItem> AllSpellbooks(SimMobile mobile)
    {
        var books = new List<SimItem>();
        if (mobile.BackpackSerial != 0 && _items.TryGetValue(mobile.BackpackSerial, out SimItem backpack))
            CollectSpellbooks(backpack, 0, books);
        return books;
    }

    /// <summary>
    /// Collects every book, and also searches inside any book that is a container, so nested books
    /// are gathered too.
    /// </summary>
    private void CollectSpellbooks(SimItem container, int depth, List<SimItem> books)
    {
        if (depth > 8 || container.Contents == null) return;
        foreach (uint serial in container.Contents)
        {
            if (!_items.TryGetValue(serial, out SimItem item)) continue;
            if (item.Graphic == SpellTable.SpellbookGraphic) books.Add(item);
            if (item.IsContainer) CollectSpellbooks(item, depth + 1, books);
        }
    }

    public SimItem CreateSpellbook(SimItem container, IEnumerable<SpellId> spells)
    {
        SimItem book = SpawnItemInContainer(container, SpellTable.SpellbookGraphic, 1);
        book.Name = "a spellbook";
        // The spell list is copied, so later changes to the caller's sequence don't affect the
        // book.
        book.Spells = new List<SpellId>(spells);
        ContainerChanged?.Invoke(container);
        return book;
    }

    // --- casting -----------------------------------------------------------------------------

    /// <summary>Starts a cast. The caster needs the spell in a book, the skill, the mana and the reagents.</summary>
    public CastResult TryCast(SimMobile caster, SpellId spellId)
    {
        // The order of checks decides which result the caller sees. For example, having no book at
        // all reports NoSpellbook before NotInBook or NotImplemented is considered.
        if (caster.IsDead) return CastResult.Invalid;
        if (caster.IsCasting) return CastResult.AlreadyCasting;
        if (!SpellTable.TryGet(spellId, out SpellInfo spell)) return CastResult.Invalid;

        List<SimItem> books = AllSpellbooks(caster);
        if (books.Count == 0) return CastResult.NoSpellbook;
        bool known = false;
        foreach (SimItem book in books)
            if (book.Spells != null && book.Spells.Contains(spellId)) { known = true; break; }
        if (!known) return CastResult.NotInBook;
        if (!spell.Implemented) return CastResult.NotImplemented;

        if (caster.GetSkill(SkillName.Magery) < spell.MinSkill) return CastResult.TooUnskilled;
        if (caster.Mana < spell.Mana) return CastResult.NotEnoughMana;
        // Skill, mana and reagents are only checked here; none are taken.
        if (!HasReagents(caster, spell)) return CastResult.NoReagents;

        BreakMeditation(caster);
        Reveal(caster);
        // Clearing the target and the awaiting flag resets any leftover state. MagicTick uses
        // CastFinishTime to decide when the cast completes.
        caster.CastingSpell = spellId;
        caster.CastTarget = 0;
        caster.AwaitingTarget = false;
        caster.CastFinishTime = Now + spell.CastSeconds;
        SpellStarted?.Invoke(caster, spell);
        return CastResult.Ok;
    }

    /// <summary>Aborts a cast in progress or a pending target request.</summary>
    public void InterruptCast(SimMobile caster)
    {
        // Does nothing unless the caster is casting or waiting for a target. Either state is
        // cleared the same way.
        if (!caster.IsCasting && !caster.AwaitingTarget) return;
        caster.CastingSpell = SpellId.None;
        caster.CastTarget = 0;
        caster.AwaitingTarget = false;
        SpellInterrupted?.Invoke(caster);
    }

    /// <summary>Completes a targeted spell with the object the caster clicked.</summary>
    public CastResult TryTargetSpell(SimMobile caster, uint targetSerial)
    {
        if (!caster.AwaitingTarget) return CastResult.NotTargeting;
        // A pending spell that SpellTable no longer knows is interrupted instead of resolved.
        if (!SpellTable.TryGet(caster.CastingSpell, out SpellInfo spell))
        {
            InterruptCast(caster);
            return CastResult.Invalid;
        }
        // A missing or dead target still resolves the spell, with the failure flag set.
        if (!_mobiles.TryGetValue(targetSerial, out SimMobile target) || target.IsDead)
        {
            ResolveSpell(caster, null, spell, true);
            return CastResult.NoTarget;
        }
        // Ground spells aimed at a mobile are redirected to that mobile's tile. Gate is refused
        // this way and can only be cast on a map point.
        if (spell.Target == SpellTarget.Ground)
        {
            if (spell.Effect == SpellEffect.Gate) { ResolveSpell(caster, null, spell, true); return CastResult.Blocked; }
            return TryTargetSpellAt(caster, target.Location.X, target.Location.Y);
        }
        if (Distance(caster.Location, target.Location) > SpellRange)
        {
            ResolveSpell(caster, null, spell, true);
            return CastResult.OutOfRange;
        }
        if (!HasLineOfSight(caster, target))
        {
            ResolveSpell(caster, null, spell, true);
            return CastResult.CannotSee;
        }
        ResolveSpell(caster, target, spell, false);
        return CastResult.Ok;
    }

    /// <summary>Completes a place-target spell with a map location.</summary>
    public CastResult TryTargetSpellAt(SimMobile caster, int x, int y)
    {
        if (!caster.AwaitingTarget) return CastResult.NotTargeting;
        if (!SpellTable.TryGet(caster.CastingSpell, out SpellInfo spell))
        {
            InterruptCast(caster);
            return CastResult.Invalid;
        }
        // The checks run in order: the spell must be ground-targeted, the tile standable near the
        // caster's Z, the snapped spot in range and in sight, no field spell inside a guarded
        // zone, and for Gate a spot that CanStandAt accepts.
        if (spell.Target != SpellTarget.Ground)
        {
            ResolveSpell(caster, null, spell, true);
            return CastResult.NoTarget;
        }
        if (!WorldMap.TryStandAt(x, y, out Point3D spot, caster.Location.Z))
        {
            ResolveSpell(caster, null, spell, true);
            return CastResult.Blocked;
        }
        if (Distance(caster.Location, spot) > SpellRange)
        {
            ResolveSpell(caster, null, spell, true);
            return CastResult.OutOfRange;
        }
        if (!HasLineOfSightTo(caster, spot))
        {
            ResolveSpell(caster, null, spell, true);
            return CastResult.CannotSee;
        }
        if (IsFieldEffect(spell.Effect) && GuardZones.IsGuardedAt(spot.X, spot.Y))
        {
            ResolveSpell(caster, null, spell, true);
            return CastResult.NotInTown;
        }
        // For Gate, CanStandAt overwrites spot, so the resolved point is the one it returned.
        if (spell.Effect == SpellEffect.Gate && !CanStandAt(x, y, caster.Location.Z, out spot))
        {
            ResolveSpell(caster, null, spell, true);
            return CastResult.Blocked;
        }
        ResolveSpell(caster, null, spell, false, spot);
        return CastResult.Ok;
    }

    private static Point3D FieldPoint(SimMobile caster, SimMobile target, Point3D? at)
    {
        // An explicit point wins. Otherwise the target's tile is used, and the caster's own tile
        // as the last resort.
        return at ?? (target != null ? target.Location : caster.Location);
    }

    /// <summary>
    /// These five effects are the ones barred from guarded zones by TryTargetSpellAt.
    /// </summary>
    private static bool IsFieldEffect(SpellEffect e)
    {
        return e == SpellEffect.FireField || e == SpellEffect.PoisonField
            || e == SpellEffect.ParalyzeField || e == SpellEffect.EnergyField
            || e == SpellEffect.WallOfStone;
    }

    /// <summary>Walkable and unoccupied by anyone; the gate-travel check.</summary>
    public bool CanStandAt(int x, int y, int nearZ, out Point3D spot)
    {
        // Any living mobile on the same X and Y blocks the spot, whatever its Z. A field on the
        // spot blocks it too.
        if (!WorldMap.TryStandAt(x, y, out spot, nearZ)) return false;
        foreach (SimMobile m in _mobiles.Values)
            if (!m.IsDead && m.Location.X == x && m.Location.Y == y) return false;
        return !BlockedByField(spot);
    }

    /// <summary>Finishes the casts whose time has come.</summary>
    public void MagicTick(double now)
    {
        // RebasePendingTimers runs while Now still holds the previous time, and the new time is
        // passed in.
        RebasePendingTimers(now);
        Now = now;
        // Due casters are gathered first and finished afterward, so FinishCast runs outside the
        // enumeration of _mobiles.
        _castBuffer.Clear();
        foreach (SimMobile m in _mobiles.Values)
            if (m.IsCasting && now >= m.CastFinishTime) _castBuffer.Add(m);
        foreach (SimMobile caster in _castBuffer) FinishCast(caster);
    }

    private void FinishCast(SimMobile caster)
    {
        SpellId spellId = caster.CastingSpell;
        // A dead caster or an unknown spell ends the cast quietly, with no SpellResolved.
        if (caster.IsDead || !SpellTable.TryGet(spellId, out SpellInfo spell))
        {
            InterruptCast(caster);
            return;
        }
        // Mana is checked again at the end, because it can drop during the cast delay. A shortfall
        // interrupts the cast and reports a failed resolution.
        if (caster.Mana < spell.Mana)
        {
            InterruptCast(caster);
            SpellResolved?.Invoke(caster, null, spellId, 0, true);
            return;
        }
        // A targeted spell stops here with AwaitingTarget set. One of the target methods completes
        // it later.
        if (spell.Target != SpellTarget.None)
        {
            caster.AwaitingTarget = true;
            SpellAwaitingTarget?.Invoke(caster, spell);
            return;
        }
        // Untargeted spells resolve on the caster itself.
        ResolveSpell(caster, caster, spell, false);
    }
}

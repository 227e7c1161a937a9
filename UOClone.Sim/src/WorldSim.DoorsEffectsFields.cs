using System;
using System.Collections.Generic;
using UOClone.Shared;
using UOClone.UOData;

namespace UOClone.Sim;

public sealed partial class WorldSim
{
    /// <summary>The spells found in the spellbooks the mobile has, each listed once.</summary>
    public List<SpellId> InscribableSpells(SimMobile m)
    {
        List<SpellId> known = new List<SpellId>();
        foreach (SimItem book in AllSpellbooks(m))
        {
            if (book.Spells == null) continue;
            foreach (SpellId id in book.Spells)
            {
                // Ids missing from the spell table are skipped. Contains keeps the list free of
                // duplicates across several books.
                if (SpellTable.TryGet(id, out _) && !known.Contains(id)) known.Add(id);
            }
        }
        return known;
    }

    /// <summary>Inscription: a blank scroll, the spell's reagents and its mana, gated by Inscription.
    /// Every attempt spends the reagents and the mana; success also spends the scroll.</summary>
    public SkillUseResult TryInscribe(SimMobile m, SpellId spellId)
    {
        SpellInfo info;
        // Only spells found in the mobile's books can be inscribed.
        if (!SpellTable.TryGet(spellId, out info) || !InscribableSpells(m).Contains(spellId)) return SkillUseResult.Failed;
        double need = CraftTable.InscriptionMinSkill(info.Circle);
        if (m.GetSkill(SkillName.Inscribe) < need)
        {
            Notify(m, "You are not skilled enough even to attempt that.");
            return SkillUseResult.Failed;
        }
        if (CountInBackpack(m, CraftTable.BlankScroll) < 1) { Notify(m, "You have no blank scrolls."); return SkillUseResult.Failed; }
        if (!HasReagents(m, info)) { Notify(m, "You lack the reagents for that spell."); return SkillUseResult.Failed; }
        if (m.Mana < info.Mana) { Notify(m, "You lack the mana to bind the spell."); return SkillUseResult.Failed; }

        // From here on the attempt is committed: reagents and mana are spent before the roll.
        BreakMeditation(m);
        CreatureSound?.Invoke(m, CraftTable.CraftSound(SkillName.Inscribe));
        ConsumeReagents(m, info);
        m.Mana -= info.Mana;
        StatsChanged?.Invoke(m);
        bool inscribed = TryGainSkill(m, SkillName.Inscribe,
            CraftSuccessChance(m, SkillName.Inscribe, need));
        if (!inscribed)
        {
            Notify(m, "The scroll resists your pen; the mana and reagents are spent.");
            return SkillUseResult.Failed;
        }
        // The blank scroll is spent only on success.
        ConsumeFromBackpack(m, CraftTable.BlankScroll, 1);
        SimItem scroll = SpawnItemInBackpack(m, ScrollGraphic, 1);
        scroll.TeachesSpell = spellId;
        scroll.Name = "a " + info.Name + " scroll";
        Notify(m, "You inscribe " + info.Name + ".");
        return SkillUseResult.Ok;
    }

    /// <summary>Drinking uses up the potion and leaves an empty bottle; strength and agility last two
    /// minutes and replace an earlier dose, the other kinds act at once.</summary>
    public SkillUseResult TryDrink(SimMobile m, SimItem potion)
    {
        if (potion == null || !PotionTable.IsPotion(potion.Graphic)) return SkillUseResult.Failed;
        if (!IsCarriedBy(m, potion)) return SkillUseResult.Failed;
        var kind = PotionTable.KindOf(potion.Graphic);
        // The potion and bottle are exchanged before the effect, so even an explosion that kills
        // the drinker still uses the potion.
        ConsumeOne(potion);
        GiveStacked(m, 0x0F0E, 1);
        switch (kind)
        {
            case PotionKind.Heal:
                // Heals 13 to 16, capped at the missing hits, so it never overheals. At full
                // health it heals 0.
                int heal = Math.Min(13 + Rng.Next(4), m.HitsMax - m.Hits);
                m.Hits += heal;
                HealthChanged?.Invoke(m);
                Notify(m, heal > 0 ? $"You feel better ({heal})." : "You are already whole.");
                break;
            case PotionKind.Cure:
                Notify(m, CurePoison(m) ? "The poison leaves your veins." : "You were not poisoned.");
                break;
            case PotionKind.Refresh:
                // Restores a quarter of maximum stamina; integer division makes StamMax 10 give 2.
                m.Stam = Math.Min(m.StamMax, m.Stam + m.StamMax / 4);
                StatsChanged?.Invoke(m);
                Notify(m, "You feel refreshed.");
                break;
            case PotionKind.Strength:
                AddEffect(m, SpellEffect.BuffStr, Now, "strength potion", str: 10, seconds: 120);
                Notify(m, "You feel strong as an ox.");
                break;
            case PotionKind.Agility:
                AddEffect(m, SpellEffect.BuffDex, Now, "agility potion", dex: 10, seconds: 120);
                Notify(m, "You feel quick and nimble.");
                break;
            case PotionKind.Poison:
                ApplyPoison(m, 1, Now);
                Notify(m, "That was not a wise drink.");
                break;
            case PotionKind.Explosion:
                Notify(m, "The bottle detonates!");
                // Damage is 10 to 30 to the drinker. Mobiles within one tile take half, rounded
                // down.
                int dmg = 10 + Rng.Next(21);
                ApplyDamage(m, dmg, m);
                foreach (SimMobile splash in Nearby(m, 1, false))
                    ApplyDamage(splash, dmg / 2, m);
                break;
        }
        return SkillUseResult.Ok;
    }

    /// <summary>Poisoning: an edged weapon and a poison potion, gated by Poisoning. Success spends the
    /// potion and coats a limited number of hits; failure spends it and also poisons the drinker.</summary>
    public SkillUseResult TryPoisonWeapon(SimMobile m, SimItem potion)
    {
        if (potion == null || PotionTable.KindOf(potion.Graphic) != PotionKind.Poison || !IsCarriedBy(m, potion))
        {
            Notify(m, "You need a poison potion for that.");
            return SkillUseResult.Failed;
        }
        SimItem weapon = WeaponOf(m);
        WeaponStats stats;
        if (weapon == null || !WeaponTable.TryGet(weapon.Graphic, out stats) ||
            (stats.Skill != SkillName.Fencing && stats.Skill != SkillName.Swords))
        {
            Notify(m, "Only an edged weapon takes poison.");
            return SkillUseResult.Failed;
        }
        double poisoning = m.GetSkill(SkillName.Poisoning);
        // At 0 skill the chance is 20 / 120 ≈ 0.17, raised to 0.2. At 100 skill it is exactly 1.0,
        // capped at 0.95.
        double chance = Math.Clamp((poisoning + 20) / 120.0, 0.2, 0.95);
        if (TryGainSkill(m, SkillName.Poisoning, chance))
        {
            ConsumeOne(potion);
            GiveStacked(m, 0x0F0E, 1);
            // The number of charges grows by one per 25 skill points: 0 skill gives 3, and 100
            // gives 7.
            weapon.PoisonCharges = (byte)(3 + (int)(poisoning / 25));
            Notify(m, $"You carefully coat the blade ({weapon.PoisonCharges} charges).");
            return SkillUseResult.Ok;
        }
        // On failure no empty bottle is given back.
        ConsumeOne(potion);
        ApplyPoison(m, 1, Now);
        Notify(m, "You slip and poison yourself!");
        return SkillUseResult.Failed;
    }

    /// <summary>Lockpicking: needs a lockpick in the backpack, gated by Lockpicking; success unlocks the
    /// target (the practice chest locks itself again at once), failure breaks a pick.</summary>
    public SkillUseResult TryPickLock(SimMobile m, SimItem target)
    {
        if (target == null || !target.Locked) { Notify(m, "That is not locked."); return SkillUseResult.Failed; }
        SimItem pick = FindInBackpack(m, CraftTable.Lockpick);
        if (pick == null) { Notify(m, "You have no lockpicks."); return SkillUseResult.Failed; }
        // A target carried by the mobile counts as in reach.
        if (!CanReach(m, target) && !IsCarriedBy(m, target))
        {
            Notify(m, "That is too far away.");
            return SkillUseResult.Failed;
        }
        double lockpicking = m.GetSkill(SkillName.Lockpicking);
        // Same curve as poisoning, but with a floor of 0.15. At 0 skill the chance is about 0.17.
        double chance = Math.Clamp((lockpicking + 20) / 120.0, 0.15, 0.95);
        if (TryGainSkill(m, SkillName.Lockpicking, chance))
        {
            target.Locked = false;
            if (target.Graphic == CraftTable.PracticeLockbox) Relock(target); // the practice mechanism clicks back shut
            Notify(m, target.Graphic == CraftTable.PracticeLockbox
                ? "You pick the lock — and the practice mechanism resets it."
                : "You pick the lock.");
            return SkillUseResult.Ok;
        }
        // Only a failed attempt breaks a pick. A success keeps it.
        ConsumeOne(pick);
        Notify(m, "You break a lockpick.");
        return SkillUseResult.Failed;
    }

    /// <summary>Locks the practice chest again.</summary>
    public void Relock(SimItem box)
    {
        if (box != null && box.Graphic == CraftTable.PracticeLockbox) box.Locked = true;
    }

    /// <summary>The number of doors placed in the world.</summary>
    public int DoorCount => _doors.Count;

    /// <summary>
    /// Packs a tile into one dictionary key: x shifted past the low 20 bits, y in the low bits. For
    /// example, (1320, 1618) gives 1320 * 1048576 + 1618. Two tiles share a key only if a y needs
    /// more than 20 bits.
    /// </summary>
    private static long TileKeyOf(int x, int y) => ((long)x << 20) | (uint)y;

    /// <summary>Places a door in every doorway found between matching frame statics inside the listed
    /// areas; a doorway two tiles wide gets a linked pair of doors.</summary>
    public void GenerateDoors()
    {
        foreach ((int X1, int Y1, int X2, int Y2) in new[]
        {
            (250, 750, 775, 1330),
            (525, 2095, 925, 2430),
            (1025, 2155, 1265, 2310),
            (1635, 2430, 1705, 2508),
            (1775, 2605, 2165, 2975),
            (1055, 3520, 1570, 4075),
            (2860, 3310, 3120, 3630),
            (2470, 1855, 3950, 3045),
            (3425, 990, 3900, 1455),
            (4175, 735, 4840, 1600),
            (2375, 330, 3100, 1045),
            (2100, 1090, 2310, 1450),
            (1495, 1400, 1550, 1475),
            (1085, 1520, 1415, 1910),
            (1410, 1500, 1745, 1795),
            (5120, 2300, 6143, 4095)
        })
        {
            // Statics are stored in 8×8 blocks, so the area is walked block by block. Tiles
            // outside the area but in an edge block are then dropped by the bounds check below.
            for (int ox = X1 / 8; ox <= X2 / 8; ox++)
            for (int oy = Y1 / 8; oy <= Y2 / 8; oy++)
                foreach (var t in WorldMap.StaticsAt(ox, oy))
                {
                    // A static's X and Y are offsets within its block, 0 to 7.
                    int x = ox * 8 + t.X, y = oy * 8 + t.Y;
                    if (x < X1 || x > X2 || y < Y1 || y > Y2) continue;
                    if (DoorFrames.IsWest(t.Id))
                    {
                        // A gap of one tile takes a single door, a gap of two a linked pair.
                        if (HasEastFrame(x + 2, y, t.Z)) AddDoor(x + 1, y, t.Z, 0);
                        else if (HasEastFrame(x + 3, y, t.Z)) LinkPair(AddDoor(x + 1, y, t.Z, 0), AddDoor(x + 2, y, t.Z, 1));
                    }
                    if (DoorFrames.IsNorth(t.Id))
                    {
                        if (HasSouthFrame(x, y + 2, t.Z)) AddDoor(x, y + 1, t.Z, 4);
                        else if (HasSouthFrame(x, y + 3, t.Z)) LinkPair(AddDoor(x, y + 1, t.Z, 5), AddDoor(x, y + 2, t.Z, 4));
                    }
                }
        }
    }

    private IEnumerable<StaticTile> ColumnStatics(int x, int y)
    {
        // x / 8 picks the block and x & 7 the cell within it. Both assume non-negative
        // coordinates.
        foreach (var t in WorldMap.StaticsAt(x / 8, y / 8))
            if (t.X == (x & 7) && t.Y == (y & 7)) yield return t;
    }
    private bool HasEastFrame(int x, int y, int z)
    {
        foreach (var t in ColumnStatics(x, y)) if (t.Z == z && DoorFrames.IsEast(t.Id)) return true;
        return false;
    }
    private bool HasSouthFrame(int x, int y, int z)
    {
        foreach (var t in ColumnStatics(x, y)) if (t.Z == z && DoorFrames.IsSouth(t.Id)) return true;
        return false;
    }
    private static void LinkPair(SimItem a, SimItem b)
    {
        if (a == null || b == null) return;
        a.Door.Link = b.Serial;
        b.Door.Link = a.Serial;
    }

    private SimItem AddDoor(int x, int y, int z, byte facing)
    {
        // Fixed spots where generation never places a door, even when frames match there.
        if (y == 1743 && x >= 1343 && x <= 1344
            || y == 1679 && x >= 1392 && x <= 1393
            || (x == 1320 && y >= 1618 && y <= 1640)
            || (x == 1383 && y >= 1642 && y <= 1643)) return null;
        // Checks for room first, then for duplicates, so a door is never placed where a static
        // already fills the doorway.
        if (!DoorCanFit(x, y, z)) return null;
        // Adjacent frame pairs can find the same doorway twice. This check by closed location
        // keeps exactly one door per tile and height.
        foreach (uint s in _doors)
        {
            if (_items.TryGetValue(s, out SimItem existing)
                && existing.Door.ClosedLocation.X == x && existing.Door.ClosedLocation.Y == y
                && existing.Door.ClosedLocation.Z == z) return null; // already a door here
        }
        var loc = new Point3D(x, y, (sbyte)z);
        // Each facing owns two consecutive graphics: the closed one at base + facing * 2, and the
        // open one at +1, as ToggleDoor uses.
        var door = SpawnWorldItem((ushort)(DoorGraphicBase + facing * 2), 1, loc);
        door.Name = "a door";
        door.Movable = false;
        door.Door = new DoorData { Facing = facing, ClosedLocation = loc, ClosedGraphic = door.Graphic };
        _doors.Add(door.Serial);
        RegisterClosed(door);
        return door;
    }

    /// <summary>A door fits only where no solid or standable static in its column overlaps the
    /// door's height.</summary>
    private bool DoorCanFit(int x, int y, int z)
    {
        foreach (var t in ColumnStatics(x, y))
        {
            var d = WorldMap.TileData.Statics[t.Id];
            // Anything solid or standable blocks the door when its span from t.Z to t.Z + Height
            // overlaps z to z + MeleeZReach. A tile that ends exactly at z does not count.
            if ((d.Flags & (TileFlag.Surface | TileFlag.Impassable)) != 0
                && t.Z + d.Height > z && t.Z < z + MeleeZReach) return false;
        }
        return true;
    }
    private void RegisterClosed(SimItem door)
    {
        long key = TileKeyOf(door.Door.ClosedLocation.X, door.Door.ClosedLocation.Y);
        if (!_closedDoorsByTile.TryGetValue(key, out var list)) _closedDoorsByTile[key] = list = new List<uint>();
        list.Add(door.Serial);
    }
    private void UnregisterClosed(SimItem door)
    {
        long key = TileKeyOf(door.Door.ClosedLocation.X, door.Door.ClosedLocation.Y);
        if (_closedDoorsByTile.TryGetValue(key, out var list)) list.Remove(door.Serial);
    }

    /// <summary>A tile is blocked by a closed door standing there within reach of the given height —
    /// looked up by tile, so a call per destination stays cheap.</summary>
    public bool DoorBlocks(Point3D dest)
    {
        if (!_closedDoorsByTile.TryGetValue(TileKeyOf(dest.X, dest.Y), out var list)) return false;
        foreach (uint serial in list)
        {
            if (_items.TryGetValue(serial, out SimItem door)
                && door.Location.Z < dest.Z + MeleeZReach && door.Location.Z + 20 > dest.Z) return true;
        }
        return false;
    }

    /// <summary>Opens or closes a door within two tiles of the mobile; a linked partner is toggled
    /// along so the pair always stand alike.</summary>
    public ItemActionResult UseDoor(SimMobile mob, SimItem door)
    {
        if (!door.IsDoor) return ItemActionResult.NotAContainer;
        int dx = Math.Abs(mob.Location.X - door.Location.X), dy = Math.Abs(mob.Location.Y - door.Location.Y);
        if (Math.Max(dx, dy) > 2) return ItemActionResult.TooFar;
        ToggleDoor(door);
        // The partner is toggled only when it disagrees, so a pair that has come out of step is
        // brought back together rather than swapped.
        if (door.Door.Link != 0 && _items.TryGetValue(door.Door.Link, out SimItem partner)
            && partner.IsDoor && partner.Door.Open != door.Door.Open) ToggleDoor(partner);
        return ItemActionResult.Ok;
    }

    private void ToggleDoor(SimItem door)
    {
        DoorData d = door.Door;
        // The sector key and list are taken before the location changes, because opening moves the
        // door by its swing offset and can move it into another sector.
        long oldSector = SectorKey(door.Location.X, door.Location.Y);
        SectorList(door.Location).Remove(door.Serial);
        // Observers get a remove and then an add, because the graphic and position both change.
        WorldItemRemoved?.Invoke(door, oldSector);
        if (d.Open)
        {
            d.Open = false;
            door.Graphic = d.ClosedGraphic;
            // Closing snaps back to the stored closed location and graphic. Whatever the open
            // position was, a closed door ends up exactly where it was built.
            door.Location = d.ClosedLocation;
            // Only closed doors sit in the per-tile index, so an open door never blocks pathing.
            RegisterClosed(door);
        }
        else
        {
            d.Open = true;
            // An open door schedules its own closing 20 seconds later. DoorTick does the closing.
            d.CloseAt = Now + DoorCloseSeconds;
            door.Graphic = (ushort)(d.ClosedGraphic + 1);
            var (sx, sy) = DoorSwing[d.Facing];
            door.Location = new Point3D(d.ClosedLocation.X + sx, d.ClosedLocation.Y + sy, d.ClosedLocation.Z);
            UnregisterClosed(door);
        }
        SectorList(door.Location).Add(door.Serial);
        WorldItemAdded?.Invoke(door);
    }

    /// <summary>Doors left open swing shut when their time is up; one whose doorway is occupied waits
    /// another five seconds.</summary>
    public void DoorTick(double now)
    {
        Now = now;
        foreach (uint serial in _doors)
        {
            if (!_items.TryGetValue(serial, out SimItem door) || !door.Door.Open || now < door.Door.CloseAt) continue;
            // Occupancy is tested by X and Y only and ignores height. Dead mobiles never hold a
            // door open.
            if (MobileStandsAt(door.Door.ClosedLocation)) door.Door.CloseAt = now + 5;
            else ToggleDoor(door);
        }
    }

    private bool MobileStandsAt(Point3D at)
    {
        foreach (SimMobile other in _mobiles.Values)
            if (!other.IsDead && other.Location.X == at.X && other.Location.Y == at.Y) return true;
        return false;
    }

    /// <summary>Raised each time poison deals damage.</summary>
    public event Action<SimMobile, int> Poisoned;

    public void EffectsTick(double now)
    {
        // Mobiles are collected first, because removing effects and dealing poison damage can
        // change state the loop reads.
        _effectBuffer.Clear();
        foreach (SimMobile mob in _mobiles.Values)
            if (mob.Effects.Count > 0 || mob.PoisonLevel > 0) _effectBuffer.Add(mob);
        foreach (SimMobile mob in _effectBuffer)
        {
            // Iterates backwards because RemoveEffect removes from the same list.
            for (int i = mob.Effects.Count - 1; i >= 0; i--)
                if (now >= mob.Effects[i].Expires) RemoveEffect(mob, mob.Effects[i]);
            if (mob.PoisonLevel > 0)
            {
                // Poison ends at its deadline or on death, before any further tick damage.
                if (now >= mob.PoisonEnds || mob.IsDead) CurePoison(mob);
                else if (now >= mob.PoisonNextTick)
                {
                    mob.PoisonNextTick = now + PoisonTickSeconds;
                    // Level 1 deals 2 every four seconds, and level 2 deals 4.
                    int dmg = Math.Max(1, mob.PoisonLevel * 2);
                    Poisoned?.Invoke(mob, dmg);
                    ApplyDamage(mob, dmg, null);
                }
            }
        }
    }

    /// <summary>One instance of a stat-modifying effect per kind: casting again refreshes rather than
    /// stacking, and a drain never takes a stat below 1.</summary>
    public void AddEffect(SimMobile mobile, SpellEffect kind, double now, string name,
                          int str = 0, int dex = 0, int intel = 0, int armour = 0, double seconds = 90)
    {
        // The old effect of the same kind is undone before the new one is applied, so its stat
        // change never stacks.
        RemoveEffectsOfKind(mobile, kind);
        // A negative change is limited so the stat stays at least 1. With Str 5 and a -10 drain,
        // the stored change is -4, and removing it later restores exactly 5.
        str = ClampDelta(mobile.Str, str);
        dex = ClampDelta(mobile.Dex, dex);
        intel = ClampDelta(mobile.Int, intel);
        var effect = new MagicEffect
        {
            Kind = kind, Expires = now + seconds, Str = str, Dex = dex, Int = intel, Armour = armour, Name = name
        };
        mobile.Effects.Add(effect);
        mobile.Str += str;
        mobile.Dex += dex;
        mobile.Int += intel;
        mobile.MagicArmourBonus += armour;
        // Lowering a stat can lower a maximum, so current vitals are trimmed to fit.
        ClampVitals(mobile);
        StatsChanged?.Invoke(mobile);
    }

    private static int ClampDelta(int current, int delta)
        => delta < 0 ? -Math.Min(current - 1, -delta) : delta;

    private void RemoveEffect(SimMobile mobile, MagicEffect effect)
    {
        mobile.Effects.Remove(effect);
        mobile.Str -= effect.Str;
        mobile.Dex -= effect.Dex;
        mobile.Int -= effect.Int;
        mobile.MagicArmourBonus -= effect.Armour;
        if (effect.Kind == SpellEffect.ReactiveArmor) mobile.ReactiveArmourShare = 0;
        if (effect.Kind == SpellEffect.MagicReflect) mobile.MagicReflect = false;
        ClampVitals(mobile);
        StatsChanged?.Invoke(mobile);
    }

    public void RemoveEffectsOfKind(SimMobile mobile, SpellEffect kind)
    {
        for (int i = mobile.Effects.Count - 1; i >= 0; i--)
            if (mobile.Effects[i].Kind == kind) RemoveEffect(mobile, mobile.Effects[i]);
    }

    public void ClearEffects(SimMobile mobile)
    {
        for (int i = mobile.Effects.Count - 1; i >= 0; i--) RemoveEffect(mobile, mobile.Effects[i]);
        mobile.PoisonLevel = 0;
        mobile.ParalyzedUntil = 0;
        mobile.HiddenUntil = 0;
        mobile.MagicReflect = false;
        mobile.ReactiveArmourShare = 0;
    }

    private static void ClampVitals(SimMobile mobile)
    {
        if (mobile.Hits > mobile.HitsMax) mobile.Hits = mobile.HitsMax;
        if (mobile.Stam > mobile.StamMax) mobile.Stam = mobile.StamMax;
        if (mobile.Mana > mobile.ManaMax) mobile.Mana = mobile.ManaMax;
    }

    public void ApplyPoison(SimMobile mobile, int level, double now, double seconds = 30)
    {
        if (mobile.IsDead || level <= 0) return;
        // A weaker dose never lowers an existing poison level. It does reset the timers, so repeat
        // exposure extends the poison.
        mobile.PoisonLevel = Math.Max(mobile.PoisonLevel, level);
        mobile.PoisonNextTick = now + PoisonTickSeconds;
        mobile.PoisonEnds = now + seconds;
    }

    public bool CurePoison(SimMobile mobile)
    {
        if (mobile.PoisonLevel <= 0) return false;
        mobile.PoisonLevel = 0;
        mobile.PoisonNextTick = 0;
        mobile.PoisonEnds = 0;
        return true;
    }

    public bool IsParalyzed(SimMobile mobile) => Now < mobile.ParalyzedUntil;
    public bool IsHidden(SimMobile mobile) => Now < mobile.HiddenUntil;

    /// <summary>The item a field places on every tile it covers, per kind and orientation — a client
    /// only draws what it has received. (0, 0) means the kind places no items.</summary>
    public static (ushort NsItemId, ushort EwItemId) FieldGraphic(SpellEffect kind) => kind switch
    {
        SpellEffect.WallOfStone => (0x0082, 0x0082),
        SpellEffect.FireField => (0x398C, 0x3996),
        SpellEffect.PoisonField => (0x3915, 0x3922),
        SpellEffect.ParalyzeField => (0x3967, 0x3979),
        SpellEffect.EnergyField => (0x3946, 0x3956),
        _ => (0, 0)
    };

    /// <summary>How far a field reaches either side of its centre along its line: a wall is three tiles
    /// long, every other field five.</summary>
    public static int FieldRadius(SpellEffect kind) => kind switch
    {
        SpellEffect.WallOfStone => 1,
        _ => 2
    };

    /// <summary>How long a conjured area lasts, by kind; the harmful fields grow with Magery.</summary>
    public static double FieldLifeSeconds(SpellEffect kind, double magery) => kind switch
    {
        SpellEffect.WallOfStone => 10.0,
        SpellEffect.FireField => 4 + magery * 0.5,
        SpellEffect.PoisonField => 3 + magery / 2.5,
        SpellEffect.ParalyzeField => 3 + magery / 3,
        SpellEffect.EnergyField => 2 + magery * 0.28,
        _ => FieldSeconds
    };

    /// <summary>How long a paralysing field holds whoever stands in it, growing with Magery.</summary>
    public static double FieldParalyzeSeconds(double magery) => 7 + magery * 0.2;

    public static int FieldDamagePerTick(SpellEffect kind, int circle)
        => kind == SpellEffect.FireField ? 4 : Math.Max(1, 4 + circle);

    public IReadOnlyDictionary<uint, SpellField> Fields => _fields;
    public event Action<SpellField> FieldAdded;
    public event Action<SpellField> FieldRemoved;

    /// <summary>Raises an area at a point: the tiles it covers, and the item per tile that makes a
    /// client draw it. The line runs along one axis, chosen by where the caster stands relative to
    /// the centre.</summary>
    public SpellField CreateField(SimMobile caster, SpellInfo spell, Point3D centre,
                                  SpellEffect kind, int magnitude, int radius = -1)
    {
        if (radius < 0) radius = FieldRadius(kind);
        double magery = caster?.GetSkill(SkillName.Magery) ?? 0;
        var field = new SpellField
        {
            Id = _nextFieldId++, Spell = spell.Id, Kind = kind,
            CasterSerial = caster?.Serial ?? 0, Centre = centre, Radius = radius,
            Expires = Now + FieldLifeSeconds(kind, magery), Magnitude = magnitude
        };
        int dirX = (caster?.Location.X ?? centre.X) - centre.X;
        int dirY = (caster?.Location.Y ?? centre.Y) - centre.Y;
        // Turns the caster-to-centre offset into isometric screen axes. The line runs north–south
        // when those two signs differ, east–west when they agree. A caster standing on the centre
        // gives (0, 0), both signs non-negative, so the line runs east–west.
        int isoX = (dirX - dirY) * 44, isoY = (dirX + dirY) * 44;
        // "east" means the line runs along Y and uses the NS graphic. With caster (+1, 0) from the
        // centre, isoX = 44 and isoY = 44 agree, so the line runs along X. With caster (+1, -1),
        // isoX = 88 and isoY = 0 also agree, so it runs along X too.
        bool east = (isoX >= 0) != (isoY >= 0);
        var (ns, ew) = FieldGraphic(kind);
        ushort graphic = east ? ns : ew;
        for (int i = -radius; i <= radius; i++)
        {
            // Every tile keeps the centre's Z, so a field on uneven ground still matches tiles by
            // X and Y alone.
            var tile = new Point3D(centre.X + (east ? i : 0), centre.Y + (east ? 0 : i), centre.Z);
            field.Tiles.Add(tile);
            if (graphic == 0) continue;
            SimItem item = SpawnWorldItem(graphic, 1, tile);
            item.Movable = false;
            item.Temporary = true;
            field.ItemSerials.Add(item.Serial);
        }
        // Only reached with a radius that skips the loop, which can't happen here because a
        // negative radius was replaced above. It keeps the rule that a field always covers at
        // least one tile.
        if (field.Tiles.Count == 0) field.Tiles.Add(centre);
        _fields[field.Id] = field;
        FieldAdded?.Invoke(field);
        return field;
    }

    /// <summary>Dispel removes every field whose centre is within range of the point; returns how
    /// many were removed.</summary>
    public int DispelFields(Point3D at, int range)
    {
        _fieldBuffer.Clear();
        foreach (SpellField field in _fields.Values)
            if (Distance(field.Centre, at) <= range) _fieldBuffer.Add(field);
        foreach (SpellField field in _fieldBuffer) RemoveField(field);
        // The buffer still holds what was removed, so its count is the number dispelled.
        return _fieldBuffer.Count;
    }

    private void RemoveField(SpellField field)
    {
        // A repeat removal stops here, so items are deleted and the event raised only once.
        if (!_fields.Remove(field.Id)) return;
        foreach (uint serial in field.ItemSerials)
            if (_items.TryGetValue(serial, out SimItem item)) DeleteGroundItem(item);
        field.ItemSerials.Clear();
        FieldRemoved?.Invoke(field);
    }

    /// <summary>Only a wall blocks movement; the other fields can be walked through.</summary>
    public bool BlockedByField(Point3D tile)
    {
        foreach (SpellField field in _fields.Values)
            if (field.Kind == SpellEffect.WallOfStone)
                foreach (Point3D t in field.Tiles)
                    if (t.X == tile.X && t.Y == tile.Y) return true;
        return false;
    }

    public void FieldsTick(double now)
    {
        // Off the hot path: an idle world holds no fields, so the tick is one empty-dictionary read.
        if (_fields.Count == 0) return;
        _fieldBuffer.Clear();
        foreach (SpellField field in _fields.Values)
            if (now >= field.Expires) _fieldBuffer.Add(field);
        foreach (SpellField field in _fieldBuffer) RemoveField(field);
        if (now < _nextFieldTick) return;
        _nextFieldTick = now + FieldTickSeconds; // fields strike every two seconds, not every tick
        _standingIn.Clear();
        // Damage can kill and change the mobile collection, so iteration runs over this copy.
        foreach (SimMobile m in _mobiles.Values) _standingIn.Add(m); // a copy: damage can kill
        foreach (SpellField field in _fields.Values)
        {
            if (field.Kind == SpellEffect.WallOfStone) continue;
            // A caster who has left or died is null here. Damage still applies with no attacker,
            // and the paralysis length falls back to 0 Magery.
            _mobiles.TryGetValue(field.CasterSerial, out SimMobile caster);
            foreach (SimMobile mob in _standingIn)
            {
                if (mob.IsDead || !StandsIn(field, mob.Location)) continue;
                switch (field.Kind)
                {
                    case SpellEffect.FireField:
                        ApplyDamage(mob, field.Magnitude, caster);
                        break;
                    case SpellEffect.PoisonField:
                        // Level 2 poison with a fresh 30-second timer every beat, so standing in
                        // the field keeps the poison going.
                        ApplyPoison(mob, 2, now);
                        break;
                    case SpellEffect.ParalyzeField:
                        // A field only ever lengthens paralysis and never shortens a longer hold.
                        mob.ParalyzedUntil = Math.Max(mob.ParalyzedUntil,
                            now + FieldParalyzeSeconds(caster?.GetSkill(SkillName.Magery) ?? 0));
                        break;
                    case SpellEffect.EnergyField:
                        ApplyDamage(mob, field.Magnitude, caster);
                        break;
                }
            }
        }
    }

    private static bool StandsIn(SpellField field, Point3D at)
    {
        foreach (Point3D t in field.Tiles)
            if (t.X == at.X && t.Y == at.Y) return true;
        return false;
    }

    /// <summary>Removes every field.</summary>
    public void ClearFields()
    {
        _fieldBuffer.Clear();
        foreach (SpellField field in _fields.Values) _fieldBuffer.Add(field);
        foreach (SpellField field in _fieldBuffer) RemoveField(field);
    }

    /// <summary>Issues one standing order to every follower a player controls. Stay pins each to the
    /// spot it is standing on at the moment of the order; Patrol pins the supplied spot. Follow and
    /// Guard free the hold. Returns how many were ordered.</summary>
    public int OrderFollowers(SimMobile owner, FollowerOrder order, Point3D? post = null)
    {
        int count = 0;
        foreach (SimMobile follower in FollowersOf(owner))
            if (OrderFollower(follower, order, post)) count++;
        return count;
    }

    /// <summary>Orders one follower and clears its targets. Returns false for a missing or dead
    /// follower (a corpse takes no order).</summary>
    public bool OrderFollower(SimMobile follower, FollowerOrder order, Point3D? post = null)
    {
        if (follower == null || follower.IsDead) return false;
        follower.Order = order;
        // Any order wipes pending and current targets, so an earlier kill command does not linger.
        follower.CommandedTarget = 0;
        follower.CombatTarget = 0;
        // Patrol without a post and every other order leave the earlier hold spot as it was.
        if (order == FollowerOrder.Stay)
        {
            follower.HoldX = follower.Location.X;
            follower.HoldY = follower.Location.Y;
        }
        else if (order == FollowerOrder.Patrol && post != null)
        {
            follower.HoldX = post.Value.X;
            follower.HoldY = post.Value.Y;
        }
        return true;
    }

    /// <summary>Matches a typed utterance to one of the owner's followers, case- and
    /// punctuation-blind: the normalized name must begin the speech and be followed by a space or
    /// nothing. "boy, attakk" finds the follower named "boy" with rest "attakk".</summary>
    public SimMobile MatchFollower(SimMobile owner, string spoken, out string rest)
    {
        rest = "";
        if (owner == null || string.IsNullOrEmpty(spoken)) return null;
        string said = PetCommands.Normalize(spoken);
        SimMobile found = null;
        int best = 0; // the longest matching name wins, so "big boy" is not captured by "boy"
        foreach (SimMobile follower in FollowersOf(owner))
        {
            string fname = PetCommands.Normalize(follower.Name);
            // Names that are empty after normalizing never match. A name no longer than the best
            // so far can't win, which also decides ties in favour of the first follower found.
            if (fname.Length == 0 || fname.Length <= best || !said.StartsWith(fname, StringComparison.Ordinal)) continue;
            if (said.Length != fname.Length && said[fname.Length] != ' ') continue; // "boy" is not "boyfriend"
            found = follower;
            best = fname.Length;
        }
        // best is the matched name's length, so the rest is the text after the name with its
        // separating space trimmed.
        if (found != null) rest = said[best..].Trim();
        return found;
    }

    /// <summary>Lets a follower go: a summon is dismissed; anything else loses its owner, orders and
    /// targets, and unless passive stays peaceful for 300 seconds.</summary>
    public bool ReleaseFollower(SimMobile owner, SimMobile follower)
    {
        // Only the owner recorded on the follower can release it.
        if (owner == null || follower == null || follower.OwnerSerial != owner.Serial) return false;
        if (follower.IsSummon)
        { Dismiss(follower); return true; }
        follower.OwnerSerial = 0;
        follower.CommandedTarget = 0; // a pending KILL dies with the permission to take it
        follower.CombatTarget = 0;    // and so does an attack already in motion
        follower.Order = FollowerOrder.Follow;
        follower.WarMode = false;
        // Followers that are already passive get no timer.
        if (!follower.Passive) follower.PassiveUntil = Now + 300.0;
        NotorietyChanged?.Invoke(follower);
        return true;
    }

    /// <summary>Releases every follower of the owner except its steed; returns how many were let
    /// go.</summary>
    public int ReleaseFollowers(SimMobile owner)
    {
        if (owner == null) return 0;
        // The steed's serial is 0 when there is none. This relies on followers never having serial
        // 0.
        uint steed = SteedOf(owner)?.Serial ?? 0;
        // Releasing changes the follower set, so the targets are gathered first.
        _releaseBuffer.Clear();
        foreach (SimMobile other in FollowersOf(owner))
            if (other.Serial != steed) _releaseBuffer.Add(other);
        int freed = 0;
        foreach (SimMobile other in _releaseBuffer)
            if (ReleaseFollower(owner, other)) freed++;
        return freed;
    }

    /// <summary>Sends every follower of the owner after one living target; returns how many took the
    /// order.</summary>
    public int CommandFollowersKill(SimMobile owner, SimMobile target)
    {
        if (target == null || target.IsDead) return 0;
        // This reuses the release buffer, which is safe only because neither method runs inside
        // the other.
        _releaseBuffer.Clear();
        foreach (SimMobile other in FollowersOf(owner))
            _releaseBuffer.Add(other);
        int sent = 0;
        foreach (SimMobile other in _releaseBuffer)
            if (CommandFollowerKill(other, target)) sent++;
        return sent;
    }
}

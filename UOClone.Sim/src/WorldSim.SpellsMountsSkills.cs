/*
 * Resolves finished spell casts, mounts and dismounts riders, restocks fixed containers from
 * stored rules, and dispatches skill uses for the world simulation. ResolveSpell clears the
 * caster's cast state, rolls success from Magery, checks mana and reagents, spends them, flags
 * aggression or help, and then ApplyEffect runs the effect and SpellResolved reports the result.
 * Mounting turns a steed into a saddle item on the rider's Mount layer and keeps the steed object
 * in _riddenSteeds under the saddle serial until dismounting puts it back. ResupplyTick chooses
 * the containers that are due and Restock makes their contents match the rules. UseSkill,
 * UseSkillOn and UseSkillOnItem share the NextSkillUse cooldown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using UOClone.Shared;
using UOClone.UOData;

namespace UOClone.Sim;

public sealed partial class WorldSim
{
    /// <summary>Applies a resolved spell. A harmful spell aimed at someone with Magic
    /// Reflection up bounces back onto the caster and uses the reflection up.</summary>
    private int ApplyEffect(SimMobile caster, SimMobile? target, SpellInfo spell, Point3D? at)
    {
        // With no target the victim is the caster, so self-cast spells like Heal, Cure or
        // Invisibility work without a target and the cases below can use victim without a null
        // check.
        var victim = target ?? caster;
        // Random.Next excludes its upper bound, hence the +1: MinEffect 4 and MaxEffect 10 roll 4
        // to 10 inclusive. Effects with no MaxEffect get 0 and set their own magnitudes below.
        int amount = spell.MaxEffect > 0 ? Rng.Next(spell.MinEffect, spell.MaxEffect + 1) : 0;
        // Reflection is used up before the switch runs, so every case below sees the caster as
        // victim; beneficial and self-targeted spells never consume it.
        if (target is not null && target != caster && IsHarmfulEffect(spell.Effect) && target.MagicReflect)
        {
            target.MagicReflect = false;
            // Both the flag and its timed effect entry are cleared, so one reflection stops only
            // one harmful spell.
            RemoveEffectsOfKind(target, SpellEffect.MagicReflect);
            victim = caster;
        }

        switch (spell.Effect)
        {
            case SpellEffect.Damage:
                if (victim is not null)
                {
                    // There is no resist roll when the damage lands on the caster, as after a
                    // reflection, but the damage scalar still applies. Example: a roll of 20,
                    // resisted, becomes 15, and a scalar of 1.1 turns that into 16 after
                    // truncation.
                    if (victim != caster && CheckResisted(caster, victim, spell))
                    {
                        amount = (int)(amount * 0.75);
                        Notify(victim, ResistNotice);
                    }
                    amount = (int)(amount * SpellDamageScalar(caster, victim));
                    ApplyDamage(victim, amount, caster);
                }
                // The return value is the damage passed to ApplyDamage, after resist and scaling.
                return amount;

            case SpellEffect.AreaDamage:
            {
                int hits = 0;
                // Each mobile within 5 tiles, not counting the caster, gets its own aggression
                // flag, resist roll and scalar. Flags are raised here because ResolveSpell flags
                // only the single target. The return value is the number of mobiles hit, not the
                // damage.
                foreach (var m in AreaTargets(caster))
                {
                    FlagSpellAggression(caster, m);
                    int dealt = amount;
                    if (CheckResisted(caster, m, spell))
                    {
                        dealt = (int)(dealt * 0.75);
                        Notify(m, ResistNotice);
                    }
                    dealt = (int)(dealt * SpellDamageScalar(caster, m));
                    // Listeners get the final per-target damage before ApplyDamage runs.
                    AreaSpellHit?.Invoke(caster, m, spell.Id, dealt);
                    ApplyDamage(m, dealt, caster);
                    hits++;
                }
                return hits;
            }

            case SpellEffect.Heal:
            {
                // Healing is capped at the missing hits. At 40 of 50 hits, a roll of 15 heals 10
                // and returns 10.
                int healed = Math.Min(amount, victim.HitsMax - victim.Hits);
                victim.Hits += healed;
                HealthChanged?.Invoke(victim);
                return healed;
            }

            case SpellEffect.Cure:
                return CurePoison(victim) ? 1 : 0;

            case SpellEffect.ArchCure:
            {
                int cured = 0;
                // The snapshot includes the caster and covers 4 tiles, so both loops see the same
                // mobiles. Beneficial flags are raised here per mobile, which is why ResolveSpell
                // skips FlagBeneficialAct for area beneficial effects.
                var around = NearbyList(caster, 4, true);
                foreach (var m in around)
                    if (CurePoison(m)) cured++;
                foreach (var m in around)
                    FlagBeneficialAct(caster, m);
                return cured;
            }

            case SpellEffect.Poison:
                if (Resisted(caster, victim, spell)) return 0;
                // Poison level is 1 + Circle / 3 with integer division: circle 3 gives level 2 and
                // circle 6 gives level 3. The return value is the victim's level after
                // ApplyPoison.
                ApplyPoison(victim, 1 + spell.Circle / 3, Now, 30.0);
                return victim.PoisonLevel;

            // Buffs add +10 to one or all stats for BuffSeconds with no resist roll. The curses
            // below need a failed resist and last 90 seconds. Every one of these returns 10
            // whatever the outcome on stats.
            case SpellEffect.BuffStr:
                AddEffect(victim, spell.Effect, Now, spell.Name, 10, 0, 0, 0, BuffSeconds);
                return 10;
            case SpellEffect.BuffDex:
                AddEffect(victim, spell.Effect, Now, spell.Name, 0, 10, 0, 0, BuffSeconds);
                return 10;
            case SpellEffect.BuffInt:
                AddEffect(victim, spell.Effect, Now, spell.Name, 0, 0, 10, 0, BuffSeconds);
                return 10;
            case SpellEffect.DebuffStr:
                if (Resisted(caster, victim, spell)) return 0;
                AddEffect(victim, spell.Effect, Now, spell.Name, -10, 0, 0, 0, 90.0);
                return 10;
            case SpellEffect.DebuffDex:
                if (Resisted(caster, victim, spell)) return 0;
                AddEffect(victim, spell.Effect, Now, spell.Name, 0, -10, 0, 0, 90.0);
                return 10;
            case SpellEffect.DebuffInt:
                if (Resisted(caster, victim, spell)) return 0;
                AddEffect(victim, spell.Effect, Now, spell.Name, 0, 0, -10, 0, 90.0);
                return 10;
            case SpellEffect.BlessAll:
                AddEffect(victim, spell.Effect, Now, spell.Name, 10, 10, 10, 0, BuffSeconds);
                return 10;
            case SpellEffect.CurseAll:
                if (Resisted(caster, victim, spell)) return 0;
                AddEffect(victim, spell.Effect, Now, spell.Name, -10, -10, -10, 0, 90.0);
                return 10;

            // Every mobile in range is flagged for aggression, even those that then resist. Each
            // hit gets a CurseAll effect, and the count of cursed mobiles is returned.
            case SpellEffect.MassCurse:
            {
                int cursed = 0;
                foreach (var m in AreaTargets(caster))
                {
                    FlagSpellAggression(caster, m);
                    if (Resisted(caster, m, spell)) continue;
                    AddEffect(m, SpellEffect.CurseAll, Now, spell.Name, -10, -10, -10, 0, 90.0);
                    cursed++;
                }
                return cursed;
            }

            case SpellEffect.Protection:
                // Protection always lands on the caster, whatever the target, and returns the same
                // 8 passed as the fourth bonus argument.
                AddEffect(caster, spell.Effect, Now, spell.Name, 0, 0, 0, 8, BuffSeconds);
                return 8;

            case SpellEffect.ArchProtection:
            {
                // All mobiles within 4 tiles, the caster included, get the Protection effect. The
                // return value is how many were covered.
                var around = NearbyList(caster, 4, true);
                foreach (var m in around)
                    AddEffect(m, SpellEffect.Protection, Now, spell.Name, 0, 0, 0, 8, BuffSeconds);
                foreach (var m in around)
                    FlagBeneficialAct(caster, m);
                return around.Count;
            }

            case SpellEffect.ReactiveArmor:
                AddEffect(caster, spell.Effect, Now, spell.Name, 0, 0, 0, 4, BuffSeconds);
                // The share is kept on the mobile as a fraction, and 25 is returned as the
                // matching percent.
                caster.ReactiveArmourShare = 0.25;
                return 25;

            case SpellEffect.MagicReflect:
                AddEffect(caster, spell.Effect, Now, spell.Name, 0, 0, 0, 0, BuffSeconds);
                // This flag is what the reflection check at the top of ApplyEffect reads and
                // consumes.
                caster.MagicReflect = true;
                return 1;

            case SpellEffect.ManaDrain:
            {
                if (Resisted(caster, victim, spell)) return 0;
                // The drain grows with the circle and is capped at the victim's mana: circle 4
                // drains up to 18, and a victim with 5 mana loses 5.
                int drained = Math.Min(victim.Mana, 10 + spell.Circle * 2);
                victim.Mana -= drained;
                StatsChanged?.Invoke(victim);
                return drained;
            }

            case SpellEffect.ManaVampire:
            {
                if (Resisted(caster, victim, spell)) return 0;
                int drained = Math.Min(victim.Mana, 20);
                victim.Mana -= drained;
                // The caster's mana is capped at ManaMax, so a caster near full loses the excess,
                // yet the full drained amount is still returned.
                caster.Mana = Math.Min(caster.ManaMax, caster.Mana + drained);
                StatsChanged?.Invoke(victim);
                StatsChanged?.Invoke(caster);
                return drained;
            }

            case SpellEffect.Paralyze:
                if (Resisted(caster, victim, spell)) return 0;
                // ParalyzedUntil is an absolute sim time, so a second Paralyze resets it to 8
                // seconds from now rather than adding to it.
                victim.ParalyzedUntil = Now + 8.0;
                return 8;

            case SpellEffect.Teleport:
                if (at is null) return 0;
                caster.Location = at.Value;
                // Clearing the queue stops steps queued from the old spot from running at the new
                // one.
                caster.StepQueue.Clear();
                MobileTeleported?.Invoke(caster);
                return 1;

            case SpellEffect.Invisibility:
                victim.HiddenUntil = Now + 30.0;
                return 30;

            case SpellEffect.Reveal:
            {
                int revealed = 0;
                // Nearby with includeSelf false searches 8 tiles but skips the caster. Only
                // mobiles that were hidden are counted.
                foreach (var m in Nearby(caster, 8, false))
                {
                    if (!IsHidden(m)) continue;
                    m.HiddenUntil = 0.0;
                    revealed++;
                }
                return revealed;
            }

            case SpellEffect.NightSight:
                // Night Sight has no effect in the sim and reports 0.
                return 0;

            case SpellEffect.Resurrect:
                // This case uses target, not victim, so it needs a dead target. A caster with no
                // target gets 0.
                if (target is not null && target.IsDead)
                {
                    Resurrect(target);
                    return 1;
                }
                return 0;

            case SpellEffect.WallOfStone:
            case SpellEffect.FireField:
            case SpellEffect.PoisonField:
            case SpellEffect.ParalyzeField:
            case SpellEffect.EnergyField:
                CreateField(caster, spell, FieldPoint(caster, target, at), spell.Effect,
                            FieldDamagePerTick(spell.Effect, spell.Circle), -1);
                return 1;

            case SpellEffect.DispelField:
                return DispelFields(FieldPoint(caster, target, at), 6);

            case SpellEffect.Summon:
            {
                var (spawn, name, controlled) = SummonFor(spell.Id);
                if (!controlled && GuardZones.IsGuardedAt(caster.Location.X, caster.Location.Y))
                {
                    Notify(caster, "That spell is not permitted in town.");
                    return 0;
                }
                // Controlled summons last SummonSeconds. Uncontrolled ones last 80 to 120 seconds,
                // since Rng.Next(41) yields 0 to 40.
                double lifetime = controlled ? SummonSeconds : 80 + Rng.Next(41);
                return Summon(caster, spawn, name, lifetime, controlled) is null ? 0 : 1;
            }

            case SpellEffect.CreateFood:
                // Create Food always gives one fish steak, stacked into the caster's pack by
                // GiveStacked.
                GiveStacked(caster, CraftTable.FishSteak, 1);
                return 1;

            default:
                return 0;
        }
    }

    /// <summary>
    /// Maps a summon spell to its spawn template, display name and whether the caster controls it.
    /// Blade Spirits and Energy Vortex are the uncontrolled ones, which ApplyEffect bans in guarded
    /// zones. Any id not listed falls back to a random creature.
    /// </summary>
    public (Action<WorldSim, SimMobile> Spawn, string? Name, bool Controlled) SummonFor(SpellId id) => id switch
    {
        SpellId.SummonCreature => SummonedCreature(),
        SpellId.BladeSpirits => (NpcTemplates.BladeSpirits, "a blade spirit", false),
        SpellId.EnergyVortex => (NpcTemplates.EnergyVortex, "an energy vortex", false),
        SpellId.SummonAirElemental => (NpcTemplates.AirElemental, "an air elemental", true),
        SpellId.SummonWaterElemental => (NpcTemplates.WaterElemental, "a water elemental", true),
        SpellId.SummonEarthElemental => (NpcTemplates.EarthElemental, "an earth elemental", true),
        SpellId.SummonFireElemental => (NpcTemplates.FireElemental, "a fire elemental", true),
        SpellId.SummonDaemon => (NpcTemplates.ByName("daemon"), "a daemon", true),
        _ => SummonedCreature(),
    };
    /// <summary>
    /// Picks a random name from SummonCreatureTable and uses the rat template when TryByName finds
    /// nothing. The name is null and the result is controlled.
    /// </summary>
    private (Action<WorldSim, SimMobile> Spawn, string? Name, bool Controlled) SummonedCreature() =>
        (NpcTemplates.TryByName(SummonCreatureTable[Rng.Next(SummonCreatureTable.Length)])
         ?? NpcTemplates.Rat, null, true);
    /// <summary>
    /// Lazily walks every mobile and skips dead ones. The centre mobile is matched by serial and
    /// returned only when includeSelf is set, with no distance check.
    /// </summary>
    private IEnumerable<SimMobile> Nearby(SimMobile centre, int range, bool includeSelf)
    {
        foreach (var m in _mobiles.Values)
            if (!m.IsDead && (m.Serial == centre.Serial ? includeSelf : Distance(centre.Location, m.Location) <= range))
                yield return m;
    }
    /// <summary>
    /// Copies Nearby into a list, so changes to the mobile table while effects run do not change
    /// which mobiles are visited.
    /// </summary>
    private List<SimMobile> NearbyList(SimMobile centre, int range, bool includeSelf)
    {
        var list = new List<SimMobile>();
        foreach (var m in Nearby(centre, range, includeSelf)) list.Add(m);
        return list;
    }
    /// <summary>
    /// The area-spell radius is fixed at 5 tiles and the caster is left out.
    /// </summary>
    private List<SimMobile> AreaTargets(SimMobile caster)
    {
        var list = new List<SimMobile>();
        foreach (var m in Nearby(caster, 5, false)) list.Add(m);
        return list;
    }

    public bool HasLineOfSight(SimMobile a, SimMobile b) => HasLineOfSightTo(a, b.Location);

    /// <summary>
    /// Both ends of the sight line are raised 14 Z units above the given locations before
    /// WorldMap.LineOfSight is asked.
    /// </summary>
    public bool HasLineOfSightTo(SimMobile a, Point3D at) => WorldMap.LineOfSight(
        new Point3D(a.Location.X, a.Location.Y, (sbyte)(a.Location.Z + 14)),
        new Point3D(at.X, at.Y, (sbyte)(at.Z + 14)));

    /// <summary>A mobile jumped to a new spot.</summary>
    public event Action<SimMobile>? MobileTeleported;

    /// <summary>
    /// Area beneficial spells raise their own per-mobile flags inside ApplyEffect, so ResolveSpell
    /// uses this to skip its single-target flag.
    /// </summary>
    private static bool IsAreaBeneficialEffect(SpellEffect e) => e is SpellEffect.ArchCure or SpellEffect.ArchProtection;
    private static bool IsHarmfulEffect(SpellEffect e) => SpellTable.IsHarmfulEffect(e);

    /// <summary>Spell resistance: the better of Resist/5 and Resist less the caster's
    /// Magery and the spell's circle, halved, is the percent chance to resist. A player
    /// below the circle's threshold gets a chance to gain Resist.</summary>
    private bool CheckResisted(SimMobile caster, SimMobile target, SpellInfo spell)
    {
        // Example: Resist 80 against Magery 100 at circle 4 gives a fifth of 16 and an adjusted
        // value of 80 - 16 - 20 = 44, so the chance is 22 percent.
        double resist = target.GetSkill(SkillName.MagicResist);
        double resistFifth = resist / 5.0;
        double adjustedResist = resist - (caster.GetSkill(SkillName.Magery) - 20.0) / 5.0 - spell.Circle * 5.0;
        double chance = Math.Max(resistFifth, adjustedResist) / 2.0;
        // The threshold steps up after circle 6: circle 4 gives 40 + 25 = 65, and circle 7 gives
        // 70 + 2 * 25 = 120.
        int threshold = spell.Circle * 10 + (1 + (spell.Circle - 1) / 6) * 25;
        if (!target.IsNpc && resist < threshold)
            TryGainSkill(target, SkillName.MagicResist, 0.5);
        // A chance of 0 or below never resists. Otherwise the percent is compared with a uniform
        // roll in [0, 1).
        return chance > 0.0 && chance / 100.0 >= Rng.NextDouble();
    }

    /// <summary>Spell damage scaling: caster EvalInt against target Resist, plus caster
    /// Magery; damage doubled against non-human NPCs.</summary>
    private double SpellDamageScalar(SimMobile caster, SimMobile target)
    {
        double eval = caster.GetSkill(SkillName.EvalInt);
        double resist = target.GetSkill(SkillName.MagicResist);
        // Skill above Resist adds slowly and skill below it takes away faster. EvalInt 100 against
        // Resist 50 gives 1.1, and EvalInt 50 against Resist 100 gives 0.75.
        double scalar = eval > resist ? 1.0 + (eval - resist) / 500.0 : 1.0 + (eval - resist) / 200.0;
        // Magery 100 adds nothing, and Magery 60 takes away 0.1.
        scalar += (caster.GetSkill(SkillName.Magery) - 100.0) / 400.0;
        if (target.IsNpc && !NpcTemplates.IsHuman(target)) scalar *= 2.0;
        if (!caster.IsNpc) TryGainSkill(caster, SkillName.EvalInt, 0.5);
        // The scalar is clamped at zero so damage can never turn negative and heal the target.
        return Math.Max(0.0, scalar);
    }

    /// <summary>One resist roll: on success the victim is told and the spell is refused.</summary>
    private bool Resisted(SimMobile caster, SimMobile? victim, SpellInfo spell)
    {
        // A null victim or the caster itself never resists, so reflected and self spells always
        // land.
        if (victim is null || victim == caster || !CheckResisted(caster, victim, spell)) return false;
        Notify(victim, ResistNotice);
        return true;
    }

    /// <summary>A player hurting an innocent, other than their own pet, commits an assault.</summary>
    private void FlagSpellAggression(SimMobile caster, SimMobile? victim)
    {
        if (victim is null || victim == caster) return;
        // Only player casters are flagged, and only against innocents. NPC victims owned by the
        // caster, such as pets, are excused.
        if (!caster.IsNpc && NotorietyOf(victim, Now) == Notoriety.Innocent
            && (!victim.IsNpc || victim.OwnerSerial != caster.Serial))
            FlagAssault(caster, victim);
    }

    private void ResolveSpell(SimMobile caster, SimMobile? target, SpellInfo spell, bool wasted, Point3D? at = null)
    {
        // Cast state is cleared first, so every return path below leaves the caster free to cast
        // again.
        caster.CastingSpell = SpellId.None;
        caster.CastTarget = 0;
        caster.AwaitingTarget = false;
        if (wasted)
        {
            SpellResolved?.Invoke(caster, null, spell.Id, 0, true);
            return;
        }

        double magery = caster.GetSkill(SkillName.Magery);
        // Circle 1 needs 0 and circle 8 needs 100. The chance rises linearly over 40 points from
        // 20 below the required value: Magery 100 on circle 8 gives 0.5, and Magery 0 on circle 1
        // gives 0.5.
        double required = 100.0 / 7.0 * (spell.Circle - 1);
        double chance = Math.Clamp((magery - (required - 20.0)) / 40.0, 0.0, 1.0);
        // The result of TryGainSkill serves as the success roll, so a failed cast returns before
        // any mana or reagents are spent.
        if (!TryGainSkill(caster, SkillName.Magery, chance))
        {
            SpellResolved?.Invoke(caster, target, spell.Id, 0, true);
            return;
        }
        // Mana and reagents are checked only after a successful roll. Falling short still ends as
        // wasted and costs nothing.
        if (caster.Mana < spell.Mana || !HasReagents(caster, spell))
        {
            SpellResolved?.Invoke(caster, target, spell.Id, 0, true);
            return;
        }

        ConsumeReagents(caster, spell);
        caster.Mana -= spell.Mana;
        StatsChanged?.Invoke(caster);

        // Flags use the intended target before ApplyEffect can reflect the spell, so a reflected
        // harmful spell still counts as aggression against that target.
        if (IsHarmfulEffect(spell.Effect))
            FlagSpellAggression(caster, target);
        else if (spell.IsBeneficial && !IsAreaBeneficialEffect(spell.Effect))
            FlagBeneficialAct(caster, target);

        int result = ApplyEffect(caster, target, spell, at);
        SpellResolved?.Invoke(caster, target, spell.Id, result, false);
    }

    public IReadOnlyDictionary<uint, SimMobile> RiddenSteeds => _riddenSteeds;

    /// <summary>
    /// Re-links a saddle serial to its steed object, replacing any existing entry.
    /// </summary>
    public void RestoreRiddenSteed(uint saddleSerial, SimMobile steed) => _riddenSteeds[saddleSerial] = steed;

    public bool IsMounted(SimMobile? mobile) => mobile is not null && mobile.Equipment.ContainsKey(Layer.Mount);

    /// <summary>
    /// Returns null when the rider has no Mount item or no steed is stored for that saddle serial.
    /// </summary>
    public SimMobile? SteedOf(SimMobile? rider)
    {
        if (rider is null || !rider.Equipment.TryGetValue(Layer.Mount, out var saddle)
            || !_riddenSteeds.TryGetValue(saddle, out var steed))
            return null;
        return steed;
    }

    public ItemActionResult TryMount(SimMobile? rider, SimMobile? steed)
    {
        if (rider is null || rider.IsDead || steed is null || steed.IsDead) return ItemActionResult.CannotUse;
        // Only an owned steed that has a mount graphic can be ridden, and a rider can ride one at
        // a time.
        if (steed.MountItemId == 0 || steed.OwnerSerial != rider.Serial) return ItemActionResult.CannotUse;
        if (IsMounted(rider)) return ItemActionResult.CannotUse;
        if (Distance(rider.Location, steed.Location) > 2) return ItemActionResult.TooFar;

        // The saddle item takes the steed's mount graphic, name and hue and cannot be moved. Its
        // serial is the key that ties rider, item and steed together.
        var saddle = new SimItem(_nextSerial++, steed.MountItemId, 1)
        {
            Name = steed.Name ?? "a horse",
            Hue = (ushort)steed.Hue,
            EquippedOn = rider.Serial,
            Layer = Layer.Mount,
            Movable = false,
        };
        _items[saddle.Serial] = saddle;
        rider.Equipment[Layer.Mount] = saddle.Serial;
        _riddenSteeds[saddle.Serial] = steed;

        // The steed leaves the world with its backpack and is cut loose from its pack and
        // equipment. From here it survives only through _riddenSteeds.
        RemoveMobileAndBackpack(steed);
        steed.BackpackSerial = 0;
        steed.Equipment.Clear();
        EquipmentChanged?.Invoke(rider);
        return ItemActionResult.Ok;
    }

    public ItemActionResult TryDismount(SimMobile? rider)
    {
        if (rider is null || !rider.Equipment.TryGetValue(Layer.Mount, out var saddleSerial)
            || !_items.TryGetValue(saddleSerial, out var saddle))
            return ItemActionResult.NotFound;

        rider.Equipment.Remove(Layer.Mount);
        _items.Remove(saddleSerial);

        Point3D spot;
        try
        {
            // Looks one tile east of the rider first. If WorldMap throws
            // InvalidOperationException, the steed appears on the rider's own tile.
            spot = WorldMap.FindWalkableNear(rider.Location.X + 1, rider.Location.Y, rider.Location.Z);
        }
        catch (InvalidOperationException)
        {
            spot = rider.Location;
        }

        if (_riddenSteeds.TryGetValue(saddleSerial, out var steed))
        {
            _riddenSteeds.Remove(saddleSerial);
            steed.Location = spot;
            _mobiles[steed.Serial] = steed;
            CreateBackpackFor(steed);
        }
        else
        {
            // When no steed is stored for the saddle, a fresh horse is built from the template in
            // its place.
            steed = AddMobile(spot);
            NpcTemplates.ByName("horse")(this, steed);
        }

        // The saddle's name and hue are copied back, so they carry over to the steed, and the
        // rider becomes the owner again.
        steed.Name = string.IsNullOrEmpty(saddle.Name) ? steed.Name : saddle.Name;
        steed.Hue = saddle.Hue;
        steed.OwnerSerial = rider.Serial;
        // MobileSummoned tells listeners that the steed is back in the world.
        MobileSummoned?.Invoke(steed);
        EquipmentChanged?.Invoke(rider);
        return ItemActionResult.Ok;
    }

    public TileSpread SpreadAround(Point3D anchor, int rings = 3) => new TileSpread(this, anchor, rings);

    public void PlaceAt(SimMobile? mobile, Point3D at, bool clearCombat)
    {
        if (mobile is null) return;
        mobile.Location = at;
        // The queued steps and pending move belong to the old spot, so they are dropped. Combat
        // targets are cleared only on request.
        mobile.StepQueue.Clear();
        mobile.HasPendingMove = false;
        if (clearCombat)
        {
            mobile.CombatTarget = 0;
            mobile.CommandedTarget = 0;
        }
        MobileTeleported?.Invoke(mobile);
    }

    /// <summary>
    /// Returns a copy, so callers can change it without touching the stored rules. Unknown
    /// containers get an empty list.
    /// </summary>
    public List<(ushort, ushort)> ResupplyRulesFor(uint containerSerial) =>
        _resupplyRules.TryGetValue(containerSerial, out var rules)
            ? new List<(ushort, ushort)>(rules)
            : new List<(ushort, ushort)>();

    public void SetResupplyRules(uint containerSerial, List<(ushort, ushort)>? rules)
    {
        // Null or empty rules remove the container from resupply entirely.
        if (rules is null || rules.Count == 0)
        {
            _resupplyRules.Remove(containerSerial);
            _resupplyDue.Remove(containerSerial);
            return;
        }
        _resupplyRules[containerSerial] = new List<(ushort, ushort)>(rules);
        // A due time of 0 makes the container due on the next sweep.
        _resupplyDue[containerSerial] = 0.0;
    }

    public void AddResupplyRule(uint containerSerial, ushort graphic, ushort amount)
    {
        if (!_resupplyRules.TryGetValue(containerSerial, out var rules))
            _resupplyRules[containerSerial] = rules = new List<(ushort, ushort)>();
        // Rules are appended without checking for duplicates, and no due time is set. ResupplyTick
        // treats a container with no due entry as due.
        rules.Add((graphic, amount));
    }

    public bool HasResupplyRules(uint containerSerial) => _resupplyRules.ContainsKey(containerSerial);

    /// <summary>Every five seconds, restocks each fixed container whose turn has come,
    /// then schedules its next visit 10 to 30 seconds out.</summary>
    public void ResupplyTick(double now)
    {
        // The sweep runs at most once every five seconds of sim time, so the 10 to 30 second
        // schedules are rounded up to the next sweep.
        if (now < _nextResupplySweep || _resupplyRules.Count == 0) return;
        _nextResupplySweep = now + 5.0;
        Now = now;

        // Due serials are gathered into the reused list first, then rescheduled and restocked in a
        // second pass.
        _resupplyVisit.Clear();
        foreach (var entry in _resupplyRules)
            if (!_resupplyDue.TryGetValue(entry.Key, out var due) || now >= due)
                _resupplyVisit.Add(entry.Key);

        foreach (var serial in _resupplyVisit)
        {
            // Every visited serial is rescheduled, including ones whose item is gone or no longer
            // a fixed container. Such serials keep getting visited without being restocked.
            _resupplyDue[serial] = now + 10.0 + Rng.NextDouble() * 20.0;
            if (_items.TryGetValue(serial, out var chest) && chest.IsContainer && !chest.Movable)
                Restock(chest, _resupplyRules[serial]);
        }
    }

    private void Restock(SimItem chest, List<(ushort, ushort)> rules)
    {
        bool changed = false;
        var byGraphic = new Dictionary<ushort, List<SimItem>>();

        // The loop walks a copy of Contents because deleting an item detaches it from the chest.
        // Items with no matching rule graphic are deleted, and the rest are grouped by graphic.
        foreach (var serial in chest.Contents.ToArray())
        {
            if (!_items.TryGetValue(serial, out var item)) continue;
            bool wanted = false;
            foreach (var rule in rules)
            {
                if (rule.Item1 == item.Graphic)
                {
                    wanted = true;
                    break;
                }
            }
            if (!wanted)
            {
                DeleteItemTree(item);
                changed = true;
                continue;
            }
            if (!byGraphic.TryGetValue(item.Graphic, out var same))
                byGraphic[item.Graphic] = same = new List<SimItem>();
            same.Add(item);
        }

        foreach (var (graphic, amount) in rules)
        {
            byGraphic.TryGetValue(graphic, out var present);
            if (IsStackable(graphic))
            {
                // A stackable graphic is kept as one stack: the first is kept, extra stacks are
                // deleted, and the amount is set to the rule's value. A new stack is spawned only
                // while the chest holds fewer than 125 items.
                var stack = present is { Count: > 0 } ? present[0] : null;
                if (present is not null)
                {
                    for (int i = 1; i < present.Count; i++)
                    {
                        DeleteItemTree(present[i]);
                        changed = true;
                    }
                }
                if (stack is null)
                {
                    if (chest.Contents.Count < 125)
                    {
                        SpawnItemInContainer(chest, graphic, amount);
                        changed = true;
                    }
                }
                else if (stack.Amount != amount)
                {
                    stack.Amount = amount;
                    changed = true;
                }
            }
            else
            {
                int have = present?.Count ?? 0;
                // Non-stackable items are counted one by one. With a rule amount of 3, holding 5
                // deletes entries 3 and 4, while holding 1 spawns 2 more, as long as the chest
                // stays under 125 items.
                for (int i = amount; i < have; i++)
                {
                    DeleteItemTree(present![i]);
                    changed = true;
                }
                for (int i = have; i < amount && chest.Contents.Count < 125; i++)
                {
                    SpawnItemInContainer(chest, graphic, 1);
                    changed = true;
                }
            }
        }

        // ContainerChanged fires once per restock, and only when something was deleted, spawned or
        // resized.
        if (changed) ContainerChanged?.Invoke(chest);
    }

    private void DeleteItemTree(SimItem item)
    {
        if (item.IsContainer)
        {
            // Depth-first: inner items are deleted before their container is detached and dropped
            // from _items.
            foreach (var serial in item.Contents.ToArray())
                if (_items.TryGetValue(serial, out var inner))
                    DeleteItemTree(inner);
        }
        Detach(item);
        _items.Remove(item.Serial);
    }

    /// <summary>
    /// Skills listed here need a mobile or item target before they can run. All others can run
    /// directly through UseSkill.
    /// </summary>
    public static SkillUseResult TargetKindOf(SkillName skill) => skill switch
    {
        SkillName.Anatomy or SkillName.AnimalLore or SkillName.Begging or SkillName.Discordance
            or SkillName.EvalInt or SkillName.Herding or SkillName.Provocation or SkillName.Snooping
            or SkillName.Stealing or SkillName.AnimalTaming => SkillUseResult.NeedsMobileTarget,
        SkillName.ItemID or SkillName.ArmsLore or SkillName.Forensics or SkillName.Lockpicking
            or SkillName.Poisoning or SkillName.TasteID => SkillUseResult.NeedsItemTarget,
        _ => SkillUseResult.Ok,
    };

    public SkillUseResult UseSkill(SimMobile m, SkillName skill)
    {
        // Dead players can use only Spirit Speak.
        if (m.IsDead && skill != SkillName.SpiritSpeak) return SkillUseResult.Failed;
        if (Now < m.NextSkillUse)
        {
            Notify(m, "You must wait a few moments to use another skill.");
            return SkillUseResult.TooSoon;
        }
        var kind = TargetKindOf(skill);
        // A skill that needs a target returns here before the cooldown is set, so asking for a
        // target does not start it. UseSkillOn or UseSkillOnItem sets the cooldown later.
        if (kind != SkillUseResult.Ok) return kind;

        // The cooldown is set before the switch, so even a skill that cannot be used directly
        // starts it.
        m.NextSkillUse = Now + SkillUseSeconds;
        switch (skill)
        {
            case SkillName.Hiding:
                return DoHide(m);
            case SkillName.Stealth:
                Notify(m, IsHidden(m) ? "You will move silently for as long as your art holds." : "You must hide first.");
                return SkillUseResult.Ok;
            case SkillName.DetectHidden:
                return DoDetectHidden(m);
            case SkillName.Tracking:
                return DoTracking(m);
            case SkillName.SpiritSpeak:
                return DoSpiritSpeak(m);
            case SkillName.Meditation:
                return TryMeditate(m) ? SkillUseResult.Ok : SkillUseResult.Failed;
            case SkillName.Musicianship:
                return DoPlayMusic(m, true);
            case SkillName.Peacemaking:
                return DoPeacemaking(m);
            default:
                Notify(m, "That skill cannot be used directly.");
                return SkillUseResult.Failed;
        }
    }

    public void RefuseSkillTarget(SimMobile m, SkillName skill) =>
        Notify(m, TargetKindOf(skill) == SkillUseResult.NeedsItemTarget
            ? "You must target an item to use that skill."
            : "You must target a living creature to use that skill.");

    public SkillUseResult UseSkillOn(SimMobile m, SkillName skill, SimMobile? target)
    {
        // The target must still be registered in the world and within 8 tiles. This path does not
        // check NextSkillUse.
        if (m.IsDead || target is null || !_mobiles.ContainsKey(target.Serial)) return SkillUseResult.Failed;
        if (Distance(m.Location, target.Location) > 8)
        {
            Notify(m, "That is too far away.");
            return SkillUseResult.Failed;
        }

        m.NextSkillUse = Now + SkillUseSeconds;
        switch (skill)
        {
            case SkillName.Anatomy: return DoAnatomy(m, target);
            case SkillName.AnimalLore: return DoAnimalLore(m, target);
            case SkillName.EvalInt: return DoEvalInt(m, target);
            case SkillName.Begging: return DoBegging(m, target);
            case SkillName.Snooping: return DoSnooping(m, target);
            case SkillName.Stealing: return DoStealing(m, target);
            case SkillName.Discordance: return DoDiscordance(m, target);
            case SkillName.AnimalTaming: return TryTame(m, target);
            default:
                RefuseSkillTarget(m, skill);
                return SkillUseResult.Failed;
        }
    }

    public SkillUseResult UseSkillOnItem(SimMobile m, SkillName skill, SimItem? item)
    {
        if (m.IsDead || item is null) return SkillUseResult.Failed;

        // Neither item existence nor distance is checked here. The cooldown is set before
        // dispatch, even for skills that get refused.
        m.NextSkillUse = Now + SkillUseSeconds;
        switch (skill)
        {
            case SkillName.ItemID: return DoItemId(m, item);
            case SkillName.ArmsLore: return DoArmsLore(m, item);
            case SkillName.TasteID: return DoTasteId(m, item);
            case SkillName.Forensics: return DoForensics(m, item);
            case SkillName.Poisoning: return TryPoisonWeapon(m, item);
            case SkillName.Lockpicking: return TryPickLock(m, item);
            default:
                RefuseSkillTarget(m, skill);
                return SkillUseResult.Failed;
        }
    }

    public void Reveal(SimMobile m)
    {
        // Does nothing, and sends no notice, for a mobile that is not hidden.
        if (!IsHidden(m)) return;
        m.HiddenUntil = 0.0;
        Notify(m, "You have been revealed!");
    }

    private SkillUseResult DoHide(SimMobile m)
    {
        if (IsInCombat(m))
        {
            Notify(m, "You cannot seem to hide here.");
            return SkillUseResult.Failed;
        }
        double hiding = m.GetSkill(SkillName.Hiding);
        // The success chance is Hiding / 100, clamped to 0.1 to 0.95: Hiding 50 gives 0.5, and
        // Hiding 0 still gives 0.1.
        if (TryGainSkill(m, SkillName.Hiding, Math.Clamp(hiding / 100.0, 0.1, 0.95)))
        {
            // MaxValue keeps the mobile hidden until something such as Reveal resets HiddenUntil.
            m.HiddenUntil = double.MaxValue;
            Notify(m, "You have hidden yourself well.");
            return SkillUseResult.Ok;
        }
        Notify(m, "You cannot seem to hide here.");
        return SkillUseResult.Failed;
    }
}

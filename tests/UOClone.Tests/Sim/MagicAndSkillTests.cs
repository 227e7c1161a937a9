/*
 * Drives the world simulation's spell casting, skill use and pet taming through calls on a fresh
 * world from SimWorld.New, with mobiles placed by tile. Time moves only when a test passes a time
 * to MagicTick or TamingTick, so each cast or taming attempt advances in steps the test chooses. A
 * targeted spell runs in order: TryCast, ticks past its cast time, then TryTargetSpell. Outcomes
 * are read from result codes and from the mobiles' state.
 */
using System.Linq;
using UOClone.Shared;
using UOClone.Sim;
using Xunit;

namespace UOClone.Tests.Sim;

public class MagicAndSkillTests
{
    /// <summary>
    /// Makes a player at 100,100 with Magery 100 and a book holding only Heal and Strength; with
    /// reagents, two of each go in the pack, so one cast leaves exactly one of each reagent the
    /// spell uses.
    /// </summary>
    static SimMobile Mage(WorldSim sim, bool reagents)
    {
        var p = sim.Player(100, 100);
        p.SetSkill(SkillName.Magery, 100);
        sim.CreateSpellbook(sim.BackpackOf(p), new[] { SpellId.Heal, SpellId.Strength });
        if (reagents)
            foreach (Reagent r in SpellTable.AllReagents) sim.SpawnItemInBackpack(p, SpellTable.GraphicOf(r), 2);
        return p;
    }

    [Fact]
    public void CastingSpendsReagentsAndManaAndTakesEffect()
    {
        var sim = SimWorld.New();
        var p = Mage(sim, true);
        // Hits are lowered to 20 so the heal's gain can be checked against the spell's effect
        // range.
        p.Hits = 20;
        SpellTable.TryGet(SpellId.Heal, out SpellInfo heal);
        Assert.Equal(CastResult.Ok, sim.TryCast(p, SpellId.Heal));
        Assert.Equal(CastResult.AlreadyCasting, sim.TryCast(p, SpellId.Heal));
        // A one-second tick does not finish the cast; a further tick of the full cast time leaves
        // it waiting for a target.
        sim.MagicTick(1.0);
        Assert.False(p.AwaitingTarget);
        sim.MagicTick(heal.CastSeconds);
        Assert.True(p.AwaitingTarget);
        Assert.Equal(CastResult.Ok, sim.TryTargetSpell(p, p.Serial));

        Assert.InRange(p.Hits, 20 + heal.MinEffect, 20 + heal.MaxEffect);
        // The caster starts at full mana, so only the spell's cost is gone.
        Assert.Equal(p.ManaMax - heal.Mana, p.Mana);
        foreach (Reagent r in heal.Reagents) Assert.Equal(1, sim.CountInBackpack(p, SpellTable.GraphicOf(r)));
        Assert.False(p.IsCasting || p.AwaitingTarget);
    }

    [Fact]
    public void AnAllysReflectionLetsABlessingThrough()
    {
        var sim = SimWorld.New();
        var p = Mage(sim, true);
        // Reflection does not turn back a blessing, and it is still set after the spell lands.
        var ally = sim.Player(101, 100);
        ally.MagicReflect = true;
        int str = ally.Str;
        SpellTable.TryGet(SpellId.Strength, out SpellInfo strength);
        Assert.Equal(CastResult.Ok, sim.TryCast(p, SpellId.Strength));
        sim.MagicTick(strength.CastSeconds);
        Assert.Equal(CastResult.Ok, sim.TryTargetSpell(p, ally.Serial));
        Assert.True(ally.Str > str);
        Assert.True(ally.MagicReflect);
    }

    [Fact]
    public void SummonDaemonCallsUpADaemonThatServesTheCaster()
    {
        var sim = SimWorld.New();
        var p = Mage(sim, true);
        // A second book adds Summon Daemon; Int and Mana are raised to 100 to meet its cost, and
        // no target step follows the cast.
        sim.CreateSpellbook(sim.BackpackOf(p), new[] { SpellId.SummonDaemon });
        p.Int = p.Mana = 100;
        SpellTable.TryGet(SpellId.SummonDaemon, out SpellInfo daemon);
        Assert.Equal(CastResult.Ok, sim.TryCast(p, SpellId.SummonDaemon));
        sim.MagicTick(daemon.CastSeconds);
        SimMobile summoned = sim.FollowersOf(p).Single();
        Assert.True(Bestiary.TryGet("daemon", out CreatureRow row));
        Assert.Equal((row.Name, row.Str), (summoned.Name, summoned.Str));
    }

    [Fact]
    public void CastingIsRefusedWithoutBookSpellReagentsOrMana()
    {
        var sim = SimWorld.New();
        // Each refusal is hit on its own: no book, no reagents, a spell missing from the book,
        // then no mana.
        Assert.Equal(CastResult.NoSpellbook, sim.TryCast(sim.Player(90, 90), SpellId.Heal));
        var p = Mage(sim, false);
        Assert.Equal(CastResult.NoReagents, sim.TryCast(p, SpellId.Heal));
        Assert.Equal(CastResult.NotInBook, sim.TryCast(p, SpellId.MagicArrow));
        p = Mage(sim, true);
        p.Mana = 0;
        Assert.Equal(CastResult.NotEnoughMana, sim.TryCast(p, SpellId.Heal));
        // With no cast pending, targeting is refused.
        Assert.Equal(CastResult.NotTargeting, sim.TryTargetSpell(p, p.Serial));
    }

    [Fact]
    public void UsingASkillRaisesItUnlessLockedAndHasACooldown()
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        double gained = 0;
        // The handler keeps the last value given, which the test checks equals the new skill
        // level.
        sim.SkillGained += (m, s, v) => gained = v;
        sim.UseSkill(p, SkillName.Hiding);
        Assert.True(p.GetSkill(SkillName.Hiding) > 0);
        Assert.Equal(p.GetSkill(SkillName.Hiding), gained);
        Assert.Equal(SkillUseResult.TooSoon, sim.UseSkill(p, SkillName.Hiding));

        var q = sim.Player(90, 90);
        // A locked skill starting at 0 stays at 0 after use.
        q.SetSkillLock(SkillName.Hiding, SkillLock.Locked);
        sim.UseSkill(q, SkillName.Hiding);
        Assert.Equal(0, q.GetSkill(SkillName.Hiding));
    }

    [Fact]
    public void TameAPetThenOrderAndReleaseIt()
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        p.SetSkill(SkillName.AnimalTaming, 100);
        var wolf = sim.Npc("wolf", 102, 100);
        double now = 0;
        // Up to 20 attempts, 9 seconds apart, each ticking at its start and 8 seconds later, stop
        // once the wolf has an owner: attempts run at 0, 9, 18 and so on.
        for (int i = 0; i < 20 && wolf.OwnerSerial == 0; i++, now += 9)
        {
            sim.TamingTick(now);
            Assert.Equal(SkillUseResult.Ok, sim.UseSkillOn(p, SkillName.AnimalTaming, wolf));
            sim.TamingTick(now + 8);
        }
        Assert.Equal(p.Serial, wolf.OwnerSerial);
        Assert.Same(wolf, sim.FollowersOf(p).Single());
        // A creature that already has an owner cannot be tamed again.
        Assert.Equal(SkillUseResult.Failed, sim.TryTame(p, wolf));

        wolf.Name = "Rex";
        // The name matches regardless of case, and the rest of the line comes back as the verb.
        Assert.Same(wolf, sim.MatchFollower(p, "rex, stay", out string verb));
        Assert.Equal(PetCommand.Stay, PetCommands.ParseVerb(verb));
        Assert.True(sim.OrderFollower(wolf, FollowerOrder.Stay));
        // Stay holds the pet where it stood, at x 102.
        Assert.Equal((FollowerOrder.Stay, 102), (wolf.Order, wolf.HoldX));
        Assert.Equal(PetCommand.Follow, PetCommands.Parse("All follow!"));
        Assert.Equal(1, sim.OrderFollowers(p, FollowerOrder.Follow));
        Assert.Equal(PetCommand.Release, PetCommands.Parse("all release"));
        Assert.Equal(1, sim.ReleaseFollowers(p));
        Assert.Equal(0u, wolf.OwnerSerial);
    }

    [Fact]
    public void TamingRefusesTownsfolkAndBeastsOutOfReach()
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        p.SetSkill(SkillName.AnimalTaming, 100);
        // A provisioner one tile away and a rat ten tiles away are both refused.
        Assert.Equal(SkillUseResult.Failed, sim.TryTame(p, sim.Npc("provisioner", 101, 100)));
        var rat = sim.Npc("rat", 110, 100);
        Assert.Equal(SkillUseResult.Failed, sim.TryTame(p, rat));
        Assert.Equal(0u, rat.OwnerSerial);
    }
}

/*
 * Tests melee and corpse looting in the simulation. A war-mode player kills an adjacent rat, which
 * leaves a corpse holding its pack and claimed by the killer. An attack needs war mode and a
 * living target other than oneself. Looting another player's claimed corpse makes the looter
 * criminal until the claim runs out.
 */
using System.Linq;
using UOClone.Shared;
using UOClone.Sim;
using Xunit;

namespace UOClone.Tests.Sim;

public class CombatTests
{
    /// <summary>
    /// Shared setup: the player gets Wrestling 100 and an adjacent rat carries one item. The
    /// simulation is then run, the rat must be dead, and the only corpse in the world is returned.
    /// </summary>
    static (WorldSim sim, SimMobile killer, SimItem corpse) KillRat()
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        p.SetSkill(SkillName.Wrestling, 100);
        var rat = sim.Npc("rat", 101, 100);
        sim.SpawnItemInBackpack(rat, 0x0F51, 1);
        p.WarMode = true;
        Assert.Equal(AttackResult.Ok, sim.TryAttack(p, rat.Serial));
        sim.Run(0, 60);
        Assert.True(rat.IsDead);
        return (sim, p, sim.Items.Values.Single(i => i.IsCorpse));
    }

    [Fact]
    public void MeleeKillsTheNpcWhichLeavesACorpseWithItsPack()
    {
        var (sim, p, corpse) = KillRat();
        // A killed NPC leaves the mobile list entirely, and the killer's combat target is reset to
        // 0.
        Assert.DoesNotContain(sim.Mobiles.Values, m => m.IsNpc);
        Assert.Equal("rat", corpse.Corpse.OwnerTemplate);
        Assert.Equal(p.Serial, corpse.Corpse.ClaimSerial);
        Assert.Contains(corpse.Contents, s => sim.Items[s].Graphic == 0x0F51);
        Assert.Equal(0u, p.CombatTarget);
    }

    [Fact]
    public void AttackNeedsWarModeAndALivingTarget()
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        var rat = sim.Npc("rat", 101, 100);
        Assert.Equal(AttackResult.NotInWarMode, sim.TryAttack(p, rat.Serial));
        p.WarMode = true;
        // Attacking oneself gives Invalid, while a target already killed gives NotFound.
        Assert.Equal(AttackResult.Invalid, sim.TryAttack(p, p.Serial));
        sim.Kill(rat);
        Assert.Equal(AttackResult.NotFound, sim.TryAttack(p, rat.Serial));
    }

    [Fact]
    public void OnlyTheKillerLootsFreelyUntilTheClaimRunsOut()
    {
        var (sim, killer, corpse) = KillRat();
        var other = sim.Player(corpse.Location.X, corpse.Location.Y + 1);
        uint first = corpse.Contents[0];
        uint second = sim.SpawnItemInContainer(corpse, 0x0F51, 1).Serial;
        uint third = sim.SpawnItemInContainer(corpse, 0x0F51, 1).Serial;

        Assert.Equal(ItemActionResult.Ok, sim.TryPickUp(killer, first));
        // The claim holder stays innocent but marks the corpse as looted. Another player who takes
        // from it inside the claim time turns criminal.
        Assert.Equal(Notoriety.Innocent, killer.NotorietyAt(sim.Now));
        Assert.True(corpse.Corpse.Looted);
        Assert.Equal(ItemActionResult.Ok, sim.TryPickUp(other, second));
        Assert.Equal(Notoriety.Criminal, other.NotorietyAt(sim.Now));

        // A CombatTick just past LootClaimSeconds ends the claim, and after that a newcomer loots
        // without penalty.
        sim.CombatTick(sim.Now + WorldSim.LootClaimSeconds + 1);
        var late = sim.Player(corpse.Location.X + 1, corpse.Location.Y);
        Assert.Equal(ItemActionResult.Ok, sim.TryPickUp(late, third));
        Assert.Equal(Notoriety.Innocent, late.NotorietyAt(sim.Now));
    }
}

/*
 * Tests item handling in the simulation: picking up, equipping, unequipping, moving into bags and
 * dropping to the ground. It also checks the result returned when a move is refused for range,
 * layer, containment, blessing or weight.
 */
using UOClone.Shared;
using UOClone.Sim;
using Xunit;

namespace UOClone.Tests.Sim;

public class ItemTests
{
    const ushort Bardiche = 0x0F4D, Halberd = 0x143E, Bag = 3702;

    [Fact]
    public void PickUpEquipUnequipBagAndDrop()
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        var pack = sim.BackpackOf(p);
        var weapon = sim.SpawnWorldItem(Bardiche, 1, new Point3D(101, 100, 0));

        // A picked-up item goes straight into the backpack.
        Assert.Equal(ItemActionResult.Ok, sim.TryPickUp(p, weapon.Serial));
        Assert.Equal(pack.Serial, weapon.ParentSerial);
        Assert.Equal(ItemActionResult.Ok, sim.TryEquip(p, weapon.Serial));
        Assert.Same(weapon, sim.WeaponOf(p));
        Assert.Equal("bardiche", sim.SwingStats(p).Name);
        // The bardiche sits on the two-handed layer, so unequipping that layer removes it.
        Assert.Equal(ItemActionResult.Ok, sim.TryUnequip(p, Layer.TwoHanded));
        Assert.Null(sim.WeaponOf(p));

        var bag = sim.SpawnItemInBackpack(p, Bag, 1);
        bag.MakeContainer();   // the blank tile data flags nothing as a container
        Assert.Equal(ItemActionResult.Ok, sim.TryDropInto(p, weapon.Serial, bag.Serial));
        Assert.Equal(bag.Serial, weapon.ParentSerial);
        // IsCarriedBy also counts an item inside a bag in the pack, not only items held directly
        // in the backpack.
        Assert.True(sim.IsCarriedBy(p, weapon));

        // Dropping two tiles away puts the item on the ground, adds it to that tile's sector list
        // and removes it from the bag's contents.
        Assert.Equal(ItemActionResult.Ok, sim.TryDropItemAt(p, weapon.Serial, 102, 100));
        Assert.True(weapon.OnGround);
        Assert.Contains(weapon.Serial, sim.WorldItemsInSector(WorldSim.SectorKey(102, 100)));
        Assert.DoesNotContain(weapon.Serial, bag.Contents);
    }

    [Fact]
    public void ItemRulesRefuseWhatCannotBeDone()
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        var far = sim.SpawnWorldItem(Bardiche, 1, new Point3D(110, 100, 0));
        Assert.Equal(ItemActionResult.OutOfRange, sim.TryPickUp(p, far.Serial));
        Assert.Equal(ItemActionResult.NotFound, sim.TryEquip(p, 9999));

        var a = sim.SpawnItemInBackpack(p, Bardiche, 1);
        var b = sim.SpawnItemInBackpack(p, Halberd, 1);
        Assert.Equal(ItemActionResult.Ok, sim.TryEquip(p, a.Serial));
        // A second weapon can't take the occupied slot, and the backpack layer can't be
        // unequipped.
        Assert.Equal(ItemActionResult.SlotOccupied, sim.TryEquip(p, b.Serial));
        Assert.Equal(ItemActionResult.WrongLayer, sim.TryUnequip(p, Layer.Backpack));

        var bag = sim.SpawnItemInBackpack(p, Bag, 1);
        bag.MakeContainer();
        var inner = sim.SpawnItemInContainer(bag, Bag, 1);
        inner.MakeContainer();
        // Dropping a bag into a bag it holds is refused with the CantWearThat result.
        Assert.Equal(ItemActionResult.CantWearThat, sim.TryDropInto(p, bag.Serial, inner.Serial));

        b.Blessed = true;
        // A blessed item can't be dropped even one tile away, and five tiles away is out of range.
        Assert.Equal(ItemActionResult.CursedRefused, sim.TryDropItemAt(p, b.Serial, 101, 100));
        Assert.Equal(ItemActionResult.OutOfRange, sim.TryDropItemAt(p, bag.Serial, 105, 100));
        // gold weighs a stone per 50 coins: 60000 is past what Str 50 carries
        var pile = sim.SpawnWorldItem(WorldSim.GoldGraphic, 60000, p.Location);
        // At one stone per 50 coins, 60000 coins weigh 1200 stones.
        Assert.Equal(ItemActionResult.TooHeavyToCarry, sim.TryPickUp(p, pile.Serial));

        // at full weight, what is in the pack still moves into a bag there, but the bank's gold does not come out
        var carried = sim.Gold(p, (p.MaxWeight - sim.CarriedWeight(p)) * WorldSim.GoldPerStone);
        // The amount is the spare capacity in stones times GoldPerStone, so the carried weight
        // lands exactly on MaxWeight.
        Assert.Equal(p.MaxWeight, sim.CarriedWeight(p));
        Assert.Equal(ItemActionResult.Ok, sim.TryDropInto(p, carried.Serial, bag.Serial));
        sim.Npc("banker", 102, 100);
        var banked = sim.SpawnItemInContainer(sim.BankBoxOf(p), WorldSim.GoldGraphic, 100);
        // The bag sits in the pack, so gold from the bank would add to a load already at MaxWeight
        // and is refused.
        Assert.Equal(ItemActionResult.NotEnoughWeight, sim.TryDropInto(p, banked.Serial, bag.Serial));
    }
}

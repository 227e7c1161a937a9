/*
 * Tests crafting, carving, vendor trade and player-to-player trade in the simulation. Crafting
 * uses recipe materials from the backpack, and carving with a blade leaves meat in the corpse.
 * Buying and selling need the vendor in range and move gold and stock. A trade swaps both offers
 * only once both sides accept the current offers, and it is cancelled when the parties move apart.
 */
using System;
using System.Linq;
using UOClone.Shared;
using UOClone.Sim;
using Xunit;

namespace UOClone.Tests.Sim;

public class CraftAndTradeTests
{
    const ushort Lockpick = 5372;

    [Fact]
    public void CraftingSpendsTheMaterialsAndFailsWithoutThem()
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        p.SetSkill(SkillName.Carpentry, 100);
        Recipe stool = Array.Find(CraftTable.For(CraftTable.Saw), r => r.Name == "a stool");

        // With no boards the craft returns Failed. With 10 boards one stool leaves 1, so it uses
        // 9, and the next attempt fails again without touching the last board.
        Assert.Equal(SkillUseResult.Failed, sim.TryCraft(p, stool));
        sim.SpawnItemInBackpack(p, CraftTable.Boards, 10);
        Assert.Equal(SkillUseResult.Ok, sim.TryCraft(p, stool));
        Assert.Equal(1, sim.CountInBackpack(p, CraftTable.Boards));
        Assert.Equal(1, sim.CountInBackpack(p, stool.Output));
        Assert.Equal(SkillUseResult.Failed, sim.TryCraft(p, stool));
        Assert.Equal(1, sim.CountInBackpack(p, CraftTable.Boards));
    }

    [Theory]
    [InlineData("chicken", CarveTable.RawBird)]
    [InlineData("sheep", CarveTable.RawLambLeg)]
    public void CarvingACorpseLeavesItsKindOfMeat(string template, ushort meat)
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        var dagger = sim.SpawnItemInBackpack(p, 0x0F52, 1);
        sim.Kill(sim.Npc(template, 101, 100), p);
        var corpse = sim.Items.Values.Single(i => i.IsCorpse);

        // Carving returns Done rather than Ok, and the meat appears inside the corpse.
        Assert.Equal(ItemActionResult.Done, sim.TryCarve(p, dagger, corpse));
        Assert.True(sim.CountInContainer(corpse, meat) > 0);
    }

    [Fact]
    public void BuyFromAVendorAndSellBack()
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        var vendor = sim.Npc("provisioner", 102, 100);
        var goods = WorldSim.StockFor(vendor.Vendor);
        // Buy and RemainingOf take a position in the vendor's stock list, so the lockpick's index
        // is found by graphic first.
        int index = goods.ToList().FindIndex(g => g.Graphic == Lockpick);
        sim.Gold(p, 100);

        Assert.Equal(ItemActionResult.Ok, sim.Buy(p, vendor, index, 2, out int bought, out int paid));
        // Buying 2 charges twice the listed price and lowers that entry's remaining stock by 2.
        Assert.Equal((2, 2 * goods[index].Price), (bought, paid));
        Assert.Equal(100 - paid, sim.GoldCarried(p));
        Assert.Equal(goods[index].Stock - 2, sim.RemainingOf(vendor, index));
        var pick = sim.FindInBackpack(p, Lockpick);

        // Selling pays the vendor's buyback price for the graphic, not the price paid, and deletes
        // the sold item.
        Assert.Equal(ItemActionResult.Ok, sim.Sell(p, vendor, pick.Serial, 0, out int sold, out int gold));
        Assert.Equal(WorldSim.BuybackOf(vendor.Vendor, Lockpick), gold);
        Assert.Equal(100 - paid + gold, sim.GoldCarried(p));
        Assert.False(sim.Items.ContainsKey(pick.Serial));

        Assert.Equal(ItemActionResult.CantAfford, sim.Buy(p, vendor, index, 100));
        Assert.Equal(ItemActionResult.NoInterest, sim.Sell(p, vendor, sim.SpawnItemInBackpack(p, 0x0F4D, 1).Serial));
        p.Location = new Point3D(120, 100, 0);
        Assert.Equal(ItemActionResult.OutOfRange, sim.Buy(p, vendor, index));

        // a sale worth more than one pile of gold holds is paid in full
        p.Location = vendor.Location;
        int before = sim.GoldCarried(p);
        var picks = sim.SpawnItemInBackpack(p, Lockpick, 60000);
        // Selling 60000 lockpicks earns more than ushort.MaxValue, yet the carried gold still
        // rises by the full sum.
        Assert.Equal(ItemActionResult.Ok, sim.Sell(p, vendor, picks.Serial, 0, out _, out gold));
        Assert.True(gold > ushort.MaxValue);
        Assert.Equal(before + gold, sim.GoldCarried(p));
    }

    [Fact]
    public void TradeSwapsTheOffersOnceBothAccept()
    {
        var sim = SimWorld.New();
        var a = sim.Player(100, 100);
        var b = sim.Player(101, 100);
        var pick = sim.SpawnItemInBackpack(a, Lockpick, 1);
        var coins = sim.Gold(b, 50);
        TradeSession ended = null;
        sim.TradeEnded += s => ended = s;

        // A player can be in only one trade, so the reverse request is refused while the first
        // session is open.
        Assert.True(sim.StartTrade(a, b));
        Assert.False(sim.StartTrade(b, a));
        sim.TradeOffer(a, pick, false);
        sim.TradeSetAccept(a, true);
        sim.TradeOffer(b, coins, false);
        Assert.False(sim.TradeOf(a.Serial).AcceptA);   // a new offer takes back both accepts
        sim.TradeSetAccept(a, true);
        sim.TradeSetAccept(b, true);

        // Once both accept, TradeEnded fires, the session is gone, and each offer now belongs to
        // the other side.
        Assert.NotNull(ended);
        Assert.Null(sim.TradeOf(a.Serial));
        Assert.True(sim.IsCarriedBy(b, pick));
        Assert.True(sim.IsCarriedBy(a, coins));
    }

    [Fact]
    public void ATradeIsCancelledWhenThePartiesPart()
    {
        var sim = SimWorld.New();
        var a = sim.Player(100, 100);
        var b = sim.Player(101, 100);
        Assert.True(sim.StartTrade(a, b));
        b.Location = new Point3D(110, 100, 0);
        // With the parties nine tiles apart, the next TradeTick cancels the session.
        sim.TradeTick();
        Assert.Null(sim.TradeOf(b.Serial));
        Assert.False(sim.StartTrade(a, b));   // too far to open one
    }
}

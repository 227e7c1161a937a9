/*
 * Drives the banker in a simulated world: depositing by dropping gold into the bank box, asking
 * the balance, withdrawing, and writing checks paid from the box's gold and cashing them. It also
 * covers refusals for bad amounts, criminals and distance. The banker's replies arrive through the
 * Notified event, which each test stores in said.
 */
using UOClone.Shared;
using UOClone.Sim;
using Xunit;

namespace UOClone.Tests.Sim;

public class BankTests
{
    [Fact]
    public void DepositWithdrawWriteAndCashACheck()
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        sim.Npc("banker", 103, 100);
        string said = null;
        sim.Notified += (m, text) => said = text;
        var box = sim.BankBoxOf(p);

        Assert.Equal(ItemActionResult.Ok, sim.TryDropInto(p, sim.Gold(p, 9000).Serial, box.Serial));
        Assert.True(sim.TryBankBalance(p));
        Assert.Equal("Thy current bank balance is 9,000 gold.", said);
        Assert.True(sim.TryWithdraw(p, 1000));
        Assert.Equal((8000, 1000), (sim.BankGoldOf(p), sim.GoldCarried(p)));

        Assert.True(sim.TryWriteCheck(p, 6000));
        // A check is an item in the bank box that carries its worth. Writing one takes that sum
        // from the box's gold at once, so the balance of 8000 drops to 2000.
        SimItem check = sim.FindByGraphic(box, WorldSim.BankCheckGraphic, 0);
        Assert.Equal((6000, 2000), (check.CheckWorth, sim.BankGoldOf(p)));
        Assert.True(sim.CheckInBankOf(p, check));
        // Cashing puts the 6000 back into the box's gold and deletes the check item.
        sim.TryCashCheck(p, check);
        Assert.Equal(8000, sim.BankGoldOf(p));
        Assert.False(sim.Items.ContainsKey(check.Serial));

        // once the loose gold runs out, a check is paid from the gold in a bag in the box
        var bag = sim.SpawnItemInContainer(box, 3702, 1);
        bag.MakeContainer();
        sim.SpawnItemInContainer(bag, WorldSim.GoldGraphic, 2000);
        // The bag's 2000 raises the balance to 10000, so a 9000 check leaves 1000.
        Assert.True(sim.TryWriteCheck(p, 9000));
        Assert.Equal(1000, sim.BankGoldOf(p));
    }

    [Fact]
    public void TheBankerRefusesBadRequestsCriminalsAndTheFarAway()
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        sim.Npc("banker", 103, 100);
        string said = null;
        sim.Notified += (m, text) => said = text;
        sim.TryDropInto(p, sim.Gold(p, 9000).Serial, sim.BankBoxOf(p).Serial);

        // These calls return true even when the banker refuses. The refusal comes through
        // Notified, and the balance stays at 9000.
        Assert.True(sim.TryWithdraw(p, 6000));
        Assert.StartsWith("Thou canst not withdraw more than", said);
        Assert.True(sim.TryWriteCheck(p, 100));
        Assert.StartsWith("A check must be written for", said);
        Assert.True(sim.TryWriteCheck(p, 10000));
        Assert.StartsWith("Ah, art thou trying to fool me?", said);
        Assert.Equal(9000, sim.BankGoldOf(p));

        sim.MakeCriminal(p);
        Assert.True(sim.TryWithdraw(p, 100));
        Assert.Equal("Thou art a criminal and cannot access thy bank box.", said);
        Assert.Equal(0, sim.GoldCarried(p));

        // Thirty tiles from the banker, the balance request fails and the box can't be reached for
        // a drop.
        p.Location = new Point3D(130, 100, 0);
        Assert.False(sim.TryBankBalance(p));
        var gold = sim.Gold(p, 10);
        Assert.Equal(ItemActionResult.OutOfRange, sim.TryDropInto(p, gold.Serial, sim.BankBoxOf(p).Serial));
    }
}

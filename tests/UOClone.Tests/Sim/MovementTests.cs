/*
 * Checks stepping in the simulated world: queued steps played through the ticks, and single moves
 * against the map edge, another body and the mover's own pet. Each test builds its own world.
 */
using UOClone.Shared;
using UOClone.Sim;
using Xunit;

namespace UOClone.Tests.Sim;

public class MovementTests
{
    [Fact]
    public void QueuedStepsTurnThenWalkAtTheStepPace()
    {
        var sim = SimWorld.New();
        var p = sim.Player(100, 100);
        var results = new System.Collections.Generic.List<MoveResult>();
        sim.MoveResolved += (m, tag, r) => results.Add(r);
        // A fresh player does not face East, so the first of the three queued steps only turns it.
        Assert.True(sim.EnqueueStep(p, Direction.East, false, 1, 0));
        Assert.True(sim.EnqueueStep(p, Direction.East, false, 2, 0));
        Assert.True(sim.EnqueueStep(p, Direction.East, false, 3, 0));
        sim.Run(0, 0.2);
        Assert.Equal(new[] { MoveResult.Turned, MoveResult.Moved }, results);
        Assert.Equal(new Point3D(101, 100, 0), p.Location);
        // The step that moved inside the first run still holds the pace, so a direct move at 0.2
        // is refused.
        Assert.Equal(MoveResult.TooSoon, sim.QueueMove(p, Direction.East, 0.2, false));
        sim.Run(0.3, 1);
        Assert.Equal(102, p.Location.X);
    }

    [Fact]
    public void MapEdgeAndBodiesBlockUnlessTheMoverCanShove()
    {
        var sim = SimWorld.New();
        var p = sim.Player(0, 10);
        p.Facing = Direction.West;
        Assert.Equal(MoveResult.Blocked, sim.TryMove(p, Direction.West, 0));

        var other = sim.Player(1, 10);
        Assert.Equal(1, other.Location.X);
        p.Facing = Direction.East;
        p.Stam = p.StamMax - 1;
        // One point short of full stamina the mover cannot push past the body; at full stamina it
        // can, and it pays 10.
        Assert.Equal(MoveResult.Blocked, sim.TryMove(p, Direction.East, 1));
        p.Stam = p.StamMax;
        Assert.Equal(MoveResult.Moved, sim.TryMove(p, Direction.East, 2));
        Assert.Equal(p.StamMax - 10, p.Stam);

        // the mover's own pet never blocks
        var pet = sim.Npc("rat", 2, 10);
        pet.OwnerSerial = p.Serial;
        p.Stam = 0;
        Assert.Equal(MoveResult.Moved, sim.TryMove(p, Direction.East, 3));
    }
}

using System;
using System.IO;
using UOClone.ClientData;
using UOClone.Shared;
using UOClone.Sim;

namespace UOClone.Tests.Sim;

/// <summary>A world on the placeholder client data, built the way the server builds it.</summary>
static class SimWorld
{
    static readonly Lazy<string> Dir = new(() =>
    {
        string dir = Path.Combine(Path.GetTempPath(), "uoclone-clientdata-" + Environment.ProcessId);
        ClientDataWriter.WriteAll(dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(dir, true);
        return dir;
    });

    public static WorldSim New(int seed = 7) => new(new WorldMap(Dir.Value), seed);

    /// <summary>A fresh character as character creation makes one.</summary>
    public static SimMobile Player(this WorldSim sim, int x, int y, int stat = 50)
    {
        SimMobile m = sim.AddMobile(sim.WorldMap.FindWalkableNear(x, y));
        m.Name = "player" + m.Serial;
        m.Str = m.Dex = m.Int = stat;
        m.Hits = m.HitsMax; m.Stam = m.StamMax; m.Mana = m.ManaMax;
        return m;
    }

    public static SimMobile Npc(this WorldSim sim, string template, int x, int y)
    {
        SimMobile m = sim.AddMobile(sim.WorldMap.FindWalkableNear(x, y));
        NpcTemplates.ByName(template)(sim, m);
        return m;
    }

    public static SimItem Gold(this WorldSim sim, SimMobile m, int amount) => sim.SpawnItemInBackpack(m, WorldSim.GoldGraphic, (ushort)amount);

    /// <summary>Runs the world's ticks from <paramref name="from"/> to <paramref name="to"/> in tenths of a second.</summary>
    public static void Run(this WorldSim sim, double from, double to)
    {
        for (double t = from; t <= to + 1e-9; t += 0.1)
        {
            sim.CombatTick(t); sim.MovementTick(t); sim.RegenTick(t); sim.MagicTick(t); sim.EffectsTick(t);
            sim.TamingTick(t); sim.TradeTick(); sim.DecayTick(t);
        }
    }
}

using System;
using UOClone.Shared;
using UOClone.Sim;

namespace UOClone.Server
{
    /// <summary>One spawn point: it keeps a creature of its template alive at its home, raising a
    /// new one <see cref="RespawnSeconds"/> after the last is gone. A one-off (not persistent)
    /// spawns once and is dropped with its creature.</summary>
    public sealed class MonsterSpawner
    {
        /// <summary>The spawners table's row id; 0 for a spawner with no row.</summary>
        public readonly long Id;
        public readonly Point3D Home;
        public readonly string TemplateName;
        public readonly double RespawnSeconds;
        public readonly bool Persistent;
        internal readonly Action<WorldSim, SimMobile> Make;

        /// <summary>The creature's serial; 0 before the first spawn.</summary>
        public uint Serial { get; internal set; }
        public bool Alive { get; internal set; }

        /// <summary>Sim time of the next spawn while none is alive.</summary>
        internal double SpawnAt;

        internal MonsterSpawner(long id, Point3D home, Action<WorldSim, SimMobile> make, bool persistent,
            string template, double respawnSeconds)
        {
            Id = id;
            Home = home;
            Make = make;
            Persistent = persistent;
            TemplateName = template;
            RespawnSeconds = respawnSeconds;
        }

        /// <summary>Seconds until the next spawn; 0 while the creature lives.</summary>
        public double RespawnRemaining(double now) => Alive ? 0 : Math.Max(0, SpawnAt - now);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UOClone.Shared;
using UOClone.Sim;

namespace UOClone.Server
{
    /// <summary>
    /// The world's heartbeat on the server. Each frame it ticks the WorldSim on the network clock
    /// (the clock queued steps are stamped with), raises the spawners' creatures, gives the
    /// creatures near a player their turn to act, and keeps every mobile's network object in
    /// step with the sim: NPCs get one when they appear and lose it when they go.
    /// </summary>
    public sealed class ServerCombatTicker : MonoBehaviour
    {
        /// <summary>Creatures farther than this from every player do not act.</summary>
        public int aiRadius = 18;
        /// <summary>How near a player must come for a creature that is not passive to attack.</summary>
        public int aggroRange = 8;

        WorldSim _sim;
        readonly List<MonsterSpawner> _spawners = new();
        readonly Dictionary<uint, NetworkMobile> _npcViews = new();
        readonly List<SimMobile> _players = new();

        public IReadOnlyList<MonsterSpawner> Spawners => _spawners;

        /// <summary>Creatures that acted in the last tick, and how many of them are followers.</summary>
        public int AiAwake { get; private set; }
        public int FollowerBrains { get; private set; }

        public void ServerStart(WorldSim sim)
        {
            _sim = sim;
            sim.MoveResolved += OnMoveResolved;
            sim.SwingResolved += OnSwing;
            sim.HarvestStroke += OnHarvestStroke;
            sim.MobileSummoned += SpawnView;
            sim.MobileDespawned += DropView;
            sim.MobileTeleported += OnTeleported;
            sim.CreatureSound += OnCreatureSound;
        }

        public void ServerStop()
        {
            if (_sim != null)
            {
                _sim.MoveResolved -= OnMoveResolved;
                _sim.SwingResolved -= OnSwing;
                _sim.HarvestStroke -= OnHarvestStroke;
                _sim.MobileSummoned -= SpawnView;
                _sim.MobileDespawned -= DropView;
                _sim.MobileTeleported -= OnTeleported;
                _sim.CreatureSound -= OnCreatureSound;
                _sim = null;
            }
            _spawners.Clear();
            _npcViews.Clear();
        }

        /// <summary>Adds a spawner; its first creature comes on the next tick.</summary>
        public void AddSpawner(Point3D home, Action<WorldSim, SimMobile> make, bool persistent,
            long databaseId = 0, string template = null, double respawnSeconds = 60) =>
            _spawners.Add(new MonsterSpawner(databaseId, home, make, persistent, template, respawnSeconds));

        /// <summary>Removes the spawner with this row id, and its creature with it.</summary>
        public bool RemoveSpawner(long id)
        {
            MonsterSpawner s = _spawners.Find(x => x.Id == id && id != 0);
            if (s == null) return false;
            _spawners.Remove(s);
            if (s.Alive && _sim.Mobiles.TryGetValue(s.Serial, out SimMobile mob)) _sim.Dismiss(mob);
            return true;
        }

        void Update()
        {
            if (_sim == null || !NetworkServer.active) return;
            double now = NetworkTime.time;
            _sim.MovementTick(now);
            _sim.CombatTick(now);
            _sim.MagicTick(now);
            _sim.EffectsTick(now);
            _sim.FieldsTick(now);
            _sim.RegenTick(now);
            _sim.DoorTick(now);
            _sim.DecayTick(now);
            _sim.GuardTick(now);
            _sim.SummonsTick(now);
            _sim.TamingTick(now);
            _sim.TradeTick();
            _sim.ResupplyTick(now);
            _sim.AmbienceTick(now);
            TickSpawners(now);
            Think(now);
            SyncViews(now);
        }

        void TickSpawners(double now)
        {
            for (int i = _spawners.Count - 1; i >= 0; i--)
            {
                MonsterSpawner s = _spawners[i];
                if (s.Alive && (!_sim.Mobiles.TryGetValue(s.Serial, out SimMobile m) || m.IsDead))
                {
                    s.Alive = false;
                    if (!s.Persistent) { _spawners.RemoveAt(i); continue; }
                    s.SpawnAt = now + s.RespawnSeconds;
                }
                if (s.Alive || now < s.SpawnAt) continue;
                SimMobile mob = _sim.AddMobile(s.Home);
                s.Make(_sim, mob);
                s.Serial = mob.Serial;
                s.Alive = true;
                SpawnView(mob);
            }
        }

        /// <summary>Each creature near a player acts: a follower on its owner's orders, a wild one
        /// against the nearest player in reach unless it is passive; both close in on their foe.</summary>
        void Think(double now)
        {
            _players.Clear();
            _players.AddRange(_sim.Mobiles.Values.Where(m => !m.IsNpc && !m.IsDead));
            int awake = 0, followers = 0;
            foreach (SimMobile npc in _sim.Mobiles.Values.ToArray())
            {
                if (!npc.IsNpc || npc.IsDead || npc.IsGuard || npc.IsBanker || npc.Vendor != WorldSim.VendorKind.None
                    || !_players.Exists(p => WorldSim.Distance(p.Location, npc.Location) <= aiRadius)) continue;
                awake++;
                if (npc.OwnerSerial != 0) followers++;
                SimMobile foe = Foe(npc, now);
                if (foe != null)
                {
                    if (npc.CombatTarget != foe.Serial) _sim.TryAttack(npc, foe.Serial);
                    StepToward(npc, foe.Location.X, foe.Location.Y, now, run: true);
                }
                else if (npc.OwnerSerial == 0 && npc.HerdUntil > now) StepToward(npc, npc.HerdX, npc.HerdY, now);
                else if (npc.OwnerSerial != 0 && _sim.Mobiles.TryGetValue(npc.OwnerSerial, out SimMobile owner))
                {
                    if (npc.Order is FollowerOrder.Follow or FollowerOrder.Guard)
                        StepToward(npc, owner.Location.X, owner.Location.Y, now, run: true);
                    else StepToward(npc, npc.HoldX, npc.HoldY, now);
                }
            }
            AiAwake = awake;
            FollowerBrains = followers;
        }

        /// <summary>Whom the creature fights: an ordered kill, the foe it has, whoever attacks a
        /// guarded owner, or for a wild creature that is not passive the nearest player in reach.</summary>
        SimMobile Foe(SimMobile npc, double now)
        {
            if (Living(npc.CommandedTarget) is { } ordered) return ordered;
            if (Living(npc.CombatTarget) is { } current) return current;
            if (npc.OwnerSerial != 0)
                return npc.Order == FollowerOrder.Guard
                    ? _sim.Mobiles.Values.FirstOrDefault(m => m.CombatTarget == npc.OwnerSerial && !m.IsDead) : null;
            if (npc.Passive || npc.PassiveUntil > now) return null;
            return _players.Where(p => !_sim.IsHidden(p) && WorldSim.Distance(p.Location, npc.Location) <= aggroRange)
                .OrderBy(p => WorldSim.Distance(p.Location, npc.Location)).FirstOrDefault();
        }

        SimMobile Living(uint serial) =>
            serial != 0 && _sim.Mobiles.TryGetValue(serial, out SimMobile m) && !m.IsDead ? m : null;

        /// <summary>One step toward a tile, once the last one is done, unless already beside it.</summary>
        void StepToward(SimMobile npc, int x, int y, double now, bool run = false)
        {
            var goal = new Point3D(x, y, npc.Location.Z);
            if (WorldSim.Distance(npc.Location, goal) <= 1 || npc.HasPendingMove) return;
            Direction d = MonsterBrain.DirectionTo(npc.Location, goal);
            if (_sim.CanPathStep(npc.Location, d, out _)) _sim.QueueMove(npc, d, now, run);
        }

        /// <summary>Every network object follows its mobile: place (NPCs; a player's comes with
        /// each step's answer), vitals, death, looks and foe. An NPC that left the world loses its
        /// object.</summary>
        void SyncViews(double now)
        {
            foreach (NetworkMobile view in NetworkMobile.ServerViews.Values.ToArray())
            {
                if (!_sim.Mobiles.TryGetValue(view.serial, out SimMobile mob))
                {
                    DropView(view.serial);
                    continue;
                }
                if (mob.IsNpc && (view.Location != mob.Location || view.facing != (byte)mob.Facing))
                    view.ServerSetState(mob.Location, mob.Facing);
                view.ServerSetVitals(mob);
                view.Networkdead = mob.IsDead;
                view.ServerSetIdentity(mob, now);
                view.attackTargetNetId = NetworkMobile.ServerViews.TryGetValue(mob.CombatTarget, out NetworkMobile foe) ? foe.netId : 0;
            }
        }

        /// <summary>A network object for an NPC, made from the player prefab as a player's is.</summary>
        void SpawnView(SimMobile mob)
        {
            if (NetworkMobile.ServerViews.ContainsKey(mob.Serial)) return;
            GameObject go = Instantiate(GetComponent<NetworkManager>().playerPrefab,
                UONetworkManager.IsoPosition(mob.Location), Quaternion.identity);
            go.name = $"Npc_{mob.Serial}";
            var view = go.GetComponent<NetworkMobile>();
            view.serial = mob.Serial;
            view.ServerSetState(mob.Location, mob.Facing);
            view.ServerSetVitals(mob);
            view.Networkdead = mob.IsDead;
            view.ServerSetIdentity(mob, _sim.Now);
            view.ServerSetWorn(mob, _sim);
            _npcViews[mob.Serial] = view;
            NetworkServer.Spawn(go);
        }

        void DropView(SimMobile mob) => DropView(mob.Serial);

        void DropView(uint serial)
        {
            if (_npcViews.Remove(serial, out NetworkMobile view) && view != null) NetworkServer.Destroy(view.gameObject);
        }

        void OnMoveResolved(SimMobile mob, int tag, MoveResult result)
        {
            if (NetworkMobile.ServerViews.TryGetValue(mob.Serial, out NetworkMobile view)) view.ServerResolveMove(mob, tag, result);
        }

        void OnTeleported(SimMobile mob)
        {
            if (NetworkMobile.ServerViews.TryGetValue(mob.Serial, out NetworkMobile view)) view.ServerForceResync(mob);
        }

        /// <summary>A swing plays its pose and its hit or miss sound on every client.</summary>
        void OnSwing(SimMobile attacker, SimMobile defender, bool hit, int damage)
        {
            WeaponStats swing = _sim.SwingStats(attacker);
            Swing(attacker, hit ? swing.HitSound : swing.MissSound);
        }

        /// <summary>A harvesting stroke shows as a swing of the tool.</summary>
        void OnHarvestStroke(SimMobile mob, HarvestKind kind) => Swing(mob, 0);

        void Swing(SimMobile mob, ushort sound)
        {
            if (!NetworkMobile.ServerViews.TryGetValue(mob.Serial, out NetworkMobile view)) return;
            view.swingSound = sound;
            view.swingSeq++;
        }

        void OnCreatureSound(SimMobile mob, ushort sound) =>
            NetworkServer.SendToReady(new WorldSoundMsg { sound = sound, x = mob.Location.X, y = mob.Location.Y });
    }
}

using System.Text;
using Mirror;
using UOClone.Shared;
using UOClone.Sim;
using UnityEngine;

namespace UOClone.Server
{
    /// <summary>The server is authoritative over each mobile's position: every connected client
    /// observes mobiles through this component (synced by Mirror), and the local player's client
    /// owns exactly one instance. Steps requested by the owning client are queued on the server's
    /// WorldSim and answered with an ack or a deny carrying the official state.</summary>
    public sealed class NetworkMobile : NetworkBehaviour
    {
        [SyncVar(hook = nameof(OnTileChangedHook))] public Vector3Int tile;
        [SyncVar] public byte facing;
        [SyncVar] public bool running = true;

        [SyncVar] public ushort hits, maxHits;
        [SyncVar(hook = nameof(OnDeadChangedHook))] public bool dead;
        /// <summary>Sets <see cref="dead"/>, as the setter the IL weaver makes for a [SyncVar].</summary>
        public bool Networkdead { get => dead; set => dead = value; }
        /// <summary>Server-side serial key of this mobile in WorldSim.Mobiles (not the Mirror netId).</summary>
        [System.NonSerialized] public uint serial;

        // In-game name, synced so observers can render bodies without a global serial registry
        // (only the mobiles a player can see are networked to them).
        [SyncVar] public string mobileName = "";

        /// <summary>Server-side lookup by serial, for resolving a target serial to its network
        /// object without each caller re-walking NetworkServer.spawned. Populated on the server
        /// only (client-side instances have serial==0 and are never looked up).</summary>
        public static readonly System.Collections.Generic.Dictionary<uint, NetworkMobile> ServerViews = new();

        /// <summary>Animation body id.</summary>
        [SyncVar] public ushort animBody;
        /// <summary>Visible equipment: "graphic,layer,hue" tuples joined by ';' (synced to observers).</summary>
        [SyncVar] public string worn = "";

        public event System.Action<Vector3Int, Vector3Int> TileChanged;
        public event System.Action<bool> DeadChanged;

        /// <summary>
        /// z is cast to sbyte, so only -128..127 round-trips.
        /// </summary>
        public Point3D Location => new(tile.x, tile.y, (sbyte)tile.z);

        /// <summary>Register on the server so server code can find this mobile by serial without
        /// scanning spawned network objects.</summary>
        public override void OnStartServer()
        {
            // Serial 0 means unassigned, so that view is not registered.
            if (serial != 0) ServerViews[serial] = this;
        }

        public override void OnStopServer()
        {
            // Remove only when the entry still points to this instance, so a newer view registered
            // under the same serial keeps its entry.
            if (serial != 0 && ServerViews.TryGetValue(serial, out var v) && v == this) ServerViews.Remove(serial);
        }

        [Server]
        public void ServerSetState(Point3D loc, Direction dir)
        {
            tile = new Vector3Int(loc.X, loc.Y, loc.Z);
            facing = (byte)dir;
            // Without a local client role the transform is not driven by anyone else, so
            // re-anchor it to the authoritative tile.
            if (!NetworkClient.active) transform.position = UONetworkManager.IsoPosition(loc);
        }

        [Server]
        public void ServerSetVitals(SimMobile mob)
        {
            hits = (ushort)mob.Hits;
            maxHits = (ushort)mob.HitsMax;
        }

        /// <summary>Rebuild the visible equipment string (backpack excluded) and publish it
        /// only when it changed.</summary>
        [Server]
        public void ServerSetWorn(SimMobile mob, WorldSim world)
        {
            var sb = new StringBuilder();
            foreach (var entry in mob.Equipment)
            {
                // Skip the backpack and any slot whose item is no longer in the world.
                if (entry.Key == Layer.Backpack || !world.Items.TryGetValue(entry.Value, out var item)) continue;
                if (sb.Length > 0) sb.Append(';');
                // Two visible items give, for example, "100,1,0;200,2,5".
                sb.Append((int)item.Graphic).Append(',').Append((int)entry.Key).Append(',').Append((int)item.Hue);
            }
            var s = sb.ToString();
            // Assign only on change so an unchanged outfit doesn't mark the SyncVar dirty.
            if (s != worn) worn = s;
        }

        [SyncVar] public byte swingSeq;
        [SyncVar] public ushort swingSound;
        /// <summary>The equipped weapon's animation stance (0 unarmed).</summary>
        [SyncVar] public byte swingAnim;

        /// <summary>Ships this mobile's identity: display name, player/banker flags, summon timer,
        /// notoriety, war stance, combat flag, vendor kind, animation body, hue, hidden/mounted
        /// state, step time and the owner's netId.</summary>
        [Server]
        public void ServerSetIdentity(SimMobile mob, double now)
        {
            mobileName = mob.Name ?? "";
            isPlayerChar = !mob.IsNpc;
            isBanker = mob.IsBanker;
            if (mob.SummonExpires > 0)
            {
                if (summonEndsNet <= 0)
                {
                    // Sim time and NetworkTime run on different clocks, so only the remaining span
                    // is carried over: expiring at sim 130 with now at 100 gives NetworkTime.time
                    // + 30 and a total of 30. This is set only on the first call of a summon, so
                    // repeated calls don't shift the end.
                    summonEndsNet = NetworkTime.time + (mob.SummonExpires - now);
                    summonTotalSecs = mob.SummonExpires - now;
                }
            }
            else
            {
                // Resetting to 0 lets a later summon start a fresh countdown.
                summonEndsNet = 0;
                summonTotalSecs = 0;
            }
            // Without a world, fall back to the mobile's own notoriety.
            notoriety = (byte)(UONetworkManager.World?.NotorietyOf(mob, now) ?? mob.NotorietyAt(now));
            warMode = mob.InWarStance;
            inCombat = UONetworkManager.World?.IsInCombat(mob) ?? false;
            vendor = (byte)mob.Vendor;
            animBody = (ushort)NpcTemplates.AnimBodyOf(mob);
            hue = (ushort)mob.Hue;
            hidden = UONetworkManager.World?.IsHidden(mob) ?? false;
            mounted = UONetworkManager.World?.IsMounted(mob) ?? false;
            SetStepMs(mob);
            // 0 when there is no owner or the owner has no server view.
            ownerNetId = mob.OwnerSerial != 0 && ServerViews.TryGetValue(mob.OwnerSerial, out var owner) ? owner.netId : 0u;
        }

        // Visual state shared with observers of other players.
        [SyncVar] public byte body;
        [SyncVar] public ushort hue;
        public ushort Networkhue { get => hue; set => hue = value; }
        [SyncVar] public byte notoriety;
        [SyncVar] public bool warMode;
        [SyncVar] public uint attackTargetNetId;
        [SyncVar] public bool inCombat;
        [SyncVar] public bool hidden;
        [SyncVar] public bool mounted;
        public bool Networkmounted { get => mounted; set => mounted = value; }

        /// <summary>NPC vendor shop flag (VendorKind as a byte; 0 = not a vendor).</summary>
        [SyncVar] public byte vendor;

        [SyncVar] public uint ownerNetId;
        [SyncVar] public double summonEndsNet;
        [SyncVar] public double summonTotalSecs;
        [SyncVar] public bool isPlayerChar;
        [SyncVar] public bool isBanker;
        /// <summary>Step duration in milliseconds for the current movement mode.</summary>
        [SyncVar] public ushort stepMs;

        /// <summary>
        /// Set by every deny and cleared only by the next move carrying seq 0; meanwhile all other
        /// moves are ignored.
        /// </summary>
        private bool _awaitSeqZero;

        /// <summary>
        /// Mirror calls these when the values change; they are passed on as events for view code.
        /// </summary>
        private void OnTileChangedHook(Vector3Int oldTile, Vector3Int newTile) => TileChanged?.Invoke(oldTile, newTile);
        private void OnDeadChangedHook(bool wasDead, bool nowDead) => DeadChanged?.Invoke(nowDead);

        [Server]
        private void SetStepMs(SimMobile mob)
        {
            var seconds = UONetworkManager.World?.StepSecondsOf(mob) ?? 0.2;
            // Rounded to whole milliseconds and kept within 1..65535: 0.2 s gives 200, and 0 s
            // gives 1, never 0.
            stepMs = (ushort)System.Math.Clamp((int)System.Math.Round(seconds * 1000.0), 1, ushort.MaxValue);
        }

        // --- Movement validation -------------------------------------------------------------
        public event System.Action<ushort, Vector3Int, byte, byte> MoveAcked;
        public event System.Action<ushort, Vector3Int, byte> MoveDenied;

        [Command]
        public void CmdMove(byte dir, bool run, ushort seq)
        {
            var world = UONetworkManager.World;
            // Commands from a view whose serial has no sim mobile are ignored.
            if (world == null || !world.Mobiles.TryGetValue(serial, out var mob)) return;
            // After a deny the next accepted move must carry seq 0: the client resumes
            // prediction from the official state only once it has applied that reply.
            // A stale in-flight seq is dropped.
            if (_awaitSeqZero) { if (seq != 0) return; _awaitSeqZero = false; }

            var arrived = NetworkTime.time;
            // A rejected enqueue is answered at once with an official-state deny.
            if (!world.EnqueueStep(mob, (Direction)(dir & 7), run, seq, arrived))
                ServerDenyMove(mob, seq);
        }

        /// <summary>Publish the just-applied step and answer with the verdict.</summary>
        [Server]
        public void ServerResolveMove(SimMobile mob, int tag, MoveResult result)
        {
            // Run/walk mode and step time can change between steps, so both are republished with
            // each resolved step.
            running = mob.Running;
            SetStepMs(mob);
            ServerSetState(mob.Location, mob.Facing);
            // A turn counts as an ack as well as a step: both mean the request was accepted.
            if (result is MoveResult.Moved or MoveResult.Turned)
                TargetMoveAck((ushort)tag, tile, facing, (byte)result);
            else
                ServerDenyMove(mob, (ushort)tag);
        }

        /// <summary>Scripted repositions (teleport destinations, death translation) that bypass
        /// the step queue: publish the fresh tile and push an official state.</summary>
        [Server]
        public void ServerForceResync(SimMobile mob) => ServerDenyMove(mob, 0);

        [Server]
        private void ServerDenyMove(SimMobile mob, ushort seq)
        {
            // Anything further the client queued is stale once the deny lands.
            mob.StepQueue.Clear();
            // Latch the pending state before the reply leaves so a move sent after it can't slip past.
            _awaitSeqZero = true;
            // Refresh tile and facing first so the deny carries the official position, not the
            // last published one.
            ServerSetState(mob.Location, mob.Facing);
            TargetMoveDeny(seq, tile, facing);
        }

        [TargetRpc]
        private void TargetMoveAck(ushort seq, Vector3Int at, byte face, byte result)
            => MoveAcked?.Invoke(seq, at, face, result);

        [TargetRpc]
        private void TargetMoveDeny(ushort seq, Vector3Int at, byte face)
            => MoveDenied?.Invoke(seq, at, face);

        // --- Validated requests from a client -------------------------------------------------
        [Command]
        public void CmdAttack(uint targetNetId)
        {
            var world = UONetworkManager.World;
            if (world == null || !world.Mobiles.TryGetValue(serial, out var attacker)) return;
            // Ignore unknown net ids and objects without a NetworkMobile.
            if (!NetworkServer.spawned.TryGetValue(targetNetId, out var ident)) return;
            var target = ident.GetComponent<NetworkMobile>();
            if (target == null) return;
            world.TryAttack(attacker, target.serial);
        }

        [Command]
        public void CmdResurrect()
        {
            var world = UONetworkManager.World;
            if (world == null || !world.Mobiles.TryGetValue(serial, out var mob)) return;
            world.Resurrect(mob);
        }

        [Command]
        public void CmdClearAttack()
        {
            var world = UONetworkManager.World;
            if (world != null && world.Mobiles.TryGetValue(serial, out var mob))
                world.ClearAttack(mob);
        }

        [Command]
        public void CmdSetWarMode(bool war)
        {
            var world = UONetworkManager.World;
            if (world == null || !world.Mobiles.TryGetValue(serial, out var mob)) return;
            mob.WarMode = war;
            // Leaving war mode also drops the current attack target.
            if (!war) world.ClearAttack(mob);
            // Publish the resulting stance rather than the requested flag, since the two may
            // differ.
            warMode = mob.InWarStance;
        }
    }
}

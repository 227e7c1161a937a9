/*
 * Connects the server's world simulation to the clients over Mirror. The message handlers
 * registered in ServerStart turn client requests into simulation calls, and the simulation's
 * events come back out as messages to one client or to all ready clients. Each client sees world
 * items by 8×8-tile sectors around its mobile: Update tracks the sector the mobile stands in, and
 * Resubscribe sends newly entered sectors and withdraws far ones. Per-connection tables hold open
 * containers, snoop grants, the open craft menu and one-shot target cursors, and OnSpellTarget
 * decides what the shared target answer was for by checking those tables in a fixed order.
 * ServerStart must run before any traffic, and ServerStop detaches the item, equipment, stat and
 * spell events and clears the view tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UOClone.Shared;
using UOClone.Sim;

namespace UOClone.Server {
    /// <summary>
    /// _sim is null until ServerStart and again after ServerStop. While it is null, Update returns
    /// at once and MobileOf yields null, so every handler that begins with MobileOf does nothing.
    /// </summary>
    public sealed class ItemSyncServer : MonoBehaviour {
        WorldSim _sim;
        /// <summary>
        /// Half-width of the subscribed square, in sectors of 8×8 tiles. At 2 the client is sent
        /// 5×5 = 25 sectors, a 40×40-tile area, and sectors are kept until they are more than
        /// radius + 1 away, so up to 7×7 can be held at once.
        /// </summary>
        public int sectorRadius = 2;
        /// <summary>
        /// Handles both the add and the change event, so a changed item is resent in full as an
        /// add. Only connections whose subscription set holds the item's current sector get it, so
        /// SectorKey must encode keys the same way Resubscribe does. A client not yet subscribed to
        /// that sector sees the item later, in that sector's full listing.
        /// </summary>
        void OnWorldItemAdded(SimItem item) {
            long key = WorldSim.SectorKey(item.Location.X, item.Location.Y);
            var msg = new WorldItemAddMsg { item = ToData(item) };
            foreach (var pair in _subscribed)
                if (pair.Value.Contains(key))
                    pair.Key.Send(msg);
        }
        /// <summary>
        /// The sector keys each connection currently holds. A connection enters on ItemsReady and
        /// leaves on disconnect. Update walks this table, so a connection without an entry gets no
        /// reach checks, craft refreshes, buff pushes or sector tracking.
        /// </summary>
        readonly Dictionary<NetworkConnectionToClient, HashSet<long>> _subscribed
            = new Dictionary<NetworkConnectionToClient, HashSet<long>>();
        /// <summary>
        /// The sector the connection's mobile was in at its last resubscription. Update compares
        /// against it so a player walking inside one sector causes no traffic.
        /// </summary>
        readonly Dictionary<NetworkConnectionToClient, (int x, int y)> _lastSector
            = new Dictionary<NetworkConnectionToClient, (int, int)>();
        /// <summary>
        /// Container serials each connection has open. A change to one of them resends its
        /// contents, and Update closes entries that are gone or out of reach. OnSheetChanged also
        /// uses this table's keys to find the connection of a mobile whose sheet changed.
        /// </summary>
        readonly Dictionary<NetworkConnectionToClient, HashSet<uint>> _openContainers
            = new Dictionary<NetworkConnectionToClient, HashSet<uint>>();
        // Packs opened by snooping: they are not in the viewer's reach, so the grant keeps them
        // open while the snooper stays close to the owner.
        readonly Dictionary<NetworkConnectionToClient, HashSet<uint>> _snoopGrants
            = new Dictionary<NetworkConnectionToClient, HashSet<uint>>();
        /// <summary>
        /// Scratch list reused by Resubscribe and cleared before each use. It holds the sector keys
        /// that have left the retain ring.
        /// </summary>
        readonly List<long> _retiring = new List<long>();
        /// <summary>
        /// Scratch list reused by Resubscribe and cleared before each use. It collects the item
        /// serials of every retired sector, so the client gets one removal message.
        /// </summary>
        readonly List<uint> _retired = new List<uint>();
        // Per player: the newest thing they used, and its graphic, so "use last" can fall back to
        // another item of the same kind.
        readonly Dictionary<int, (uint serial, ushort graphic)> _lastUsed = new();
        // The open craft menu per connection: the tool and the forge/heat state it was built with.
        readonly Dictionary<int, (uint serial, bool smithyComplete, bool nearForge, bool nearHeat)> _craftOpen = new();
        // Connections whose material source changed since their craft menu was last built.
        readonly HashSet<int> _craftSourceDirty = new();
        /// <summary>
        /// Blade serial armed by using a blade. The next target answer names what it should carve.
        /// </summary>
        readonly Dictionary<int, uint> _carvePending = new Dictionary<int, uint>();
        /// <summary>
        /// Ore serial armed by using ore. The next target answer names where it is smelted.
        /// </summary>
        readonly Dictionary<int, uint> _smeltPending = new Dictionary<int, uint>();
        /// <summary>
        /// Admin operation armed by RequestAdminTarget and read back by HandleAdminTarget on the
        /// next target answer.
        /// </summary>
        readonly Dictionary<int, byte> _adminTargetPending = new Dictionary<int, byte>();
        /// <summary>
        /// Craft-menu slot awaiting a container pick: 0 is the material source, any other value the
        /// output container.
        /// </summary>
        readonly Dictionary<int, byte> _containerPending = new Dictionary<int, byte>();
        /// <summary>
        /// Containers chosen for the connection's craft menu. A missing entry reads as (0, 0)
        /// through SlotsOf, and 0 means no container chosen.
        /// </summary>
        readonly Dictionary<int, (uint resource, uint deposit)> _craftSlots
            = new Dictionary<int, (uint, uint)>();
        // One-shot target cursors: each table records what the connection's next target answer
        // is meant for.
        readonly Dictionary<int, uint> _petKillPending = new Dictionary<int, uint>();
        // Skill targeting: the skill that armed the cursor, a first pick for two-step skills,
        // the harvest kind and the tool or item involved.
        readonly Dictionary<int, (SkillName skill, uint firstPick, HarvestKind harvest, uint tool)>
            _skillTargetPending = new Dictionary<int, (SkillName, uint, HarvestKind, uint)>();
        /// <summary>
        /// Follower serial whose patrol point the next target answer names. A value of 0 orders all
        /// of the owner's followers.
        /// </summary>
        readonly Dictionary<int, uint> _petPatrolPending = new Dictionary<int, uint>();
        /// <summary>
        /// Binds the simulation and registers every client message handler. The true argument is
        /// Mirror's requireAuthentication, so unauthenticated connections cannot reach these
        /// handlers. EquipmentChanged feeds two handlers: one refreshes the mobile's worn look for
        /// everyone, the other refreshes its owner's sheet.
        /// </summary>
        public void ServerStart(WorldSim sim) {
            _sim = sim;
            _sim.WorldItemAdded += OnWorldItemAdded;
            _sim.WorldItemChanged += OnWorldItemAdded;
            _sim.WorldItemRemoved += OnWorldItemRemoved;
            _sim.ContainerChanged += OnContainerChanged;
            NetworkServer.RegisterHandler<ItemsReadyMsg>(OnItemsReady, true);
            NetworkServer.RegisterHandler<PickUpRequestMsg>(OnPickUpRequest, true);
            NetworkServer.RegisterHandler<StowItemMsg>(OnStowItem, true);
            NetworkServer.RegisterHandler<OpenShopMsg>(OnOpenShop, true);
            NetworkServer.RegisterHandler<BuyItemMsg>(OnBuyItem, true);
            NetworkServer.RegisterHandler<SellItemsMsg>(OnSellItems, true);
            NetworkServer.RegisterHandler<MoveItemMsg>(OnMoveItem, true);
            NetworkServer.RegisterHandler<DropItemAtMsg>(OnDropItemAt, true);
            NetworkServer.RegisterHandler<OpenContainerMsg>(OnOpenContainer, true);
            NetworkServer.RegisterHandler<CloseContainerMsg>(OnCloseContainer, true);
            NetworkServer.RegisterHandler<EquipItemMsg>(OnEquipItem, true);
            NetworkServer.RegisterHandler<UnequipItemMsg>(OnUnequipItem, true);
            NetworkServer.RegisterHandler<UseSkillMsg>(OnUseSkill, true);
            NetworkServer.RegisterHandler<PetOrderMsg>(OnPetOrder, true);
            NetworkServer.RegisterHandler<SnoopMsg>(OnSnoop, true);
            NetworkServer.RegisterHandler<CashCheckMsg>(OnCashCheck, true);
            NetworkServer.RegisterHandler<TradeRequestMsg>(OnTradeRequest, true);
            NetworkServer.RegisterHandler<TradeOfferMsg>(OnTradeOffer, true);
            NetworkServer.RegisterHandler<TradeRetractMsg>(OnTradeRetract, true);
            NetworkServer.RegisterHandler<TradeAcceptMsg>(OnTradeAccept, true);
            NetworkServer.RegisterHandler<TradeCancelMsg>(OnTradeCancel, true);
            NetworkServer.RegisterHandler<SetSkillLockMsg>(OnSetSkillLock, true);
            NetworkServer.RegisterHandler<StuckRequestMsg>(OnStuckRequest, true);
            NetworkServer.RegisterHandler<WarpToSpawnMsg>(OnWarpToSpawn, true);
            NetworkServer.RegisterHandler<MountMsg>(OnMount, true);
            NetworkServer.RegisterHandler<DismountMsg>(OnDismount, true);
            NetworkServer.RegisterHandler<CraftRequestMsg>(OnCraftRequest, true);
            NetworkServer.RegisterHandler<UseLastMsg>(OnUseLast, true);
            NetworkServer.RegisterHandler<AutoStackMsg>(OnAutoStack, true);
            NetworkServer.RegisterHandler<PoolStacksMsg>(OnPoolStacks, true);
            NetworkServer.RegisterHandler<CraftContainerPickMsg>(OnCraftContainerPick, true);
            NetworkServer.RegisterHandler<UseItemMsg>(OnUseItem, true);
            NetworkServer.RegisterHandler<CastSpellMsg>(OnCastSpell, true);
            NetworkServer.RegisterHandler<SpellTargetMsg>(OnSpellTarget, true);
            NetworkServer.RegisterHandler<CancelTargetMsg>(OnCancelTarget, true);
            NetworkServer.RegisterHandler<SetCastOptionsMsg>(OnSetCastOptions, true);
            _sim.Notified += OnNotified;
            _sim.Snooped += OnSnooped;
            _sim.TradeChanged += PushTradeState;
            _sim.TradeEnded += PushTradeEnd;
            _sim.SpellAwaitingTarget += OnSpellAwaitingTarget;
            _sim.SpellResolved += OnSpellResolved;
            _sim.AreaSpellHit += OnAreaSpellHit;
            _sim.SpellStarted += OnSpellStarted;
            _sim.SpellInterrupted += OnSpellInterrupted;
            _sim.BandageFinished += OnBandageFinished;
            _sim.SkillGained += OnSkillGained;
            _sim.StatGained += OnStatGained;
            _sim.EquipmentChanged += OnSheetChanged;
            _sim.EquipmentChanged += OnWornChanged;
            _sim.StatsChanged += OnSheetChanged;
            _sim.HealthChanged += OnSheetChanged;
        }
        /// Equipment changed somewhere: the mobile's view gets the fresh appearance and mount state.
        void OnWornChanged(SimMobile mob) {
            // Mobiles without a server-side view are skipped. The view carries the worn appearance
            // and the mounted flag to observers.
            if (NetworkMobile.ServerViews.TryGetValue(mob.Serial, out var view)) {
                view.ServerSetWorn(mob, _sim);
                view.Networkmounted = _sim.IsMounted(mob);
            }
        }
        /// <summary>
        /// The client names the steed by network id. It has to map to a spawned identity, a
        /// NetworkMobile on it, and a simulation mobile with that serial, or the request is dropped
        /// silently.
        /// </summary>
        void OnMount(NetworkConnectionToClient conn, MountMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob == null
                || !NetworkServer.spawned.TryGetValue(msg.targetNetId, out NetworkIdentity target))
                return;
            NetworkMobile view = target.GetComponent<NetworkMobile>();
            if (view == null || !_sim.Mobiles.TryGetValue(view.serial, out SimMobile steed)) return;
            ItemActionResult r = _sim.TryMount(mob, steed);
            // TooFar always gets a message. Any other failure is worded as an ownership refusal,
            // but only when the creature has a mount item id. Creatures with MountItemId 0 fail
            // with no reply.
            if (r == ItemActionResult.TooFar)
                conn.Send(new GameMessageMsg {
                    text = "You are too far away to mount that.",
                    channel = (byte)ChatChannel.System
                });
            // Creatures that are no mount at all fail silently.
            else if (r != ItemActionResult.Ok && steed.MountItemId != 0)
                conn.Send(new GameMessageMsg {
                    text = "That is not yours to ride.",
                    channel = (byte)ChatChannel.System
                });
        }
        /// <summary>
        /// The dismount result is not reported. The client sees the change through the
        /// EquipmentChanged path in OnWornChanged.
        /// </summary>
        void OnDismount(NetworkConnectionToClient conn, DismountMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob != null) _sim.TryDismount(mob);
        }
        /// <summary>
        /// Setting _sim to null after unhooking is what makes Update and MobileOf stop. The view
        /// tables are cleared so a later ServerStart begins with no subscribers.
        /// </summary>
        public void ServerStop() {
            if (_sim != null) {
                _sim.WorldItemAdded -= OnWorldItemAdded;
                _sim.WorldItemChanged -= OnWorldItemAdded;
                _sim.WorldItemRemoved -= OnWorldItemRemoved;
                _sim.ContainerChanged -= OnContainerChanged;
                _sim.EquipmentChanged -= OnWornChanged;
                _sim.EquipmentChanged -= OnSheetChanged;
                _sim.StatsChanged -= OnSheetChanged;
                _sim.HealthChanged -= OnSheetChanged;
                _sim.BandageFinished -= OnBandageFinished;
                _sim.SkillGained -= OnSkillGained;
                _sim.StatGained -= OnStatGained;
                _sim.SpellResolved -= OnSpellResolved;
                _sim.AreaSpellHit -= OnAreaSpellHit;
                _sim.SpellStarted -= OnSpellStarted;
                _sim.SpellInterrupted -= OnSpellInterrupted;
                _sim.SpellAwaitingTarget -= OnSpellAwaitingTarget;
                _sim = null;
            }
            _petKillPending.Clear();
            _petPatrolPending.Clear();
            _carvePending.Clear();
            _containerPending.Clear();
            _craftSlots.Clear();
            _craftOpen.Clear();
            _craftSourceDirty.Clear();

            _subscribed.Clear();
            _lastSector.Clear();
            _openContainers.Clear();
        }
        // Per-frame upkeep: reach checks, craft-menu refreshes, a buff push every 2 s,
        // and resubscription when a player crosses into another sector.
        double _nextBuffPush;
        /// <summary>
        /// For each subscribed connection whose mobile exists, in this order: close containers it
        /// can no longer reach, rebuild a stale craft menu, push buffs if the timer is due, then
        /// resubscribe if the mobile has changed sector. The whole pass is timed under
        /// "ItemSync.Update".
        /// </summary>
        void Update() {
            if (_sim == null || !NetworkServer.active) return;
            long profileStart = ServerProfiler.Begin();
            // _nextBuffPush starts at 0, so the first frame pushes. Example: Now = 10.0 pushes and
            // sets the next push to 12.0, and frames before 12.0 skip. The timer is shared, so
            // every connection gets its buffs in the same frame.
            bool pushBuffs = _sim.Now >= _nextBuffPush;
            if (pushBuffs) _nextBuffPush = _sim.Now + 2d;
            foreach (var pair in _subscribed) {
                NetworkConnectionToClient conn = pair.Key;
                SimMobile mob = MobileOf(conn);
                if (mob == null) continue;
                CloseOutOfReachContainers(conn, mob);
                RefreshCraftMenu(conn, mob);
                if (pushBuffs) SendBuffs(conn, mob);
                // A sector is the tile coordinate shifted right by 3, that is, divided by 8
                // rounding toward negative infinity. Tile (1000, 2003) lies in sector (125, 250),
                // and tile (-1, 5) in sector (-1, 0).
                var sector = (mob.Location.X >> 3,
                              mob.Location.Y >> 3);
                // OnItemsReady records the starting sector, so the first Update after it finds a
                // match and sends nothing again.
                if (_lastSector.TryGetValue(conn, out var previous)
                    && previous == sector) continue;
                _lastSector[conn] = sector;
                Resubscribe(conn, pair.Value, sector);
            }
            ServerProfiler.End("ItemSync.Update", profileStart);
        }
        /// <summary>
        /// The client's signal that it can receive items. The subscription set is kept if one
        /// exists, but the open-container set is always replaced with an empty one, which drops any
        /// earlier entries.
        /// </summary>
        void OnItemsReady(NetworkConnectionToClient conn, ItemsReadyMsg _) {
            if (!_subscribed.ContainsKey(conn))
                _subscribed[conn] = new HashSet<long>();
            _openContainers[conn] = new HashSet<uint>();
            var mob = MobileOf(conn);
            // Without a simulation mobile the connection stays registered with no sectors. A later
            // Update sees a null mobile and skips it until one exists.
            if (mob == null) return;
            _lastSector[conn] = (mob.Location.X >> 3,
                                 mob.Location.Y >> 3);
            // Sectors go first so the world is listed, then the backpack opens through the usual
            // lock and reach checks, then the sheet (with buffs) and the spellbook follow.
            Resubscribe(conn, _subscribed[conn], _lastSector[conn]);
            OpenFor(conn, mob, mob.BackpackSerial);
            SendSheet(conn, mob);
            SendSpellbook(conn, mob);
        }
        /// Tracks one connection's view: newly entered sectors are sent in full, and sectors
        /// that have left the retain ring are forgotten and named in a single removal message.
        void Resubscribe(NetworkConnectionToClient conn, HashSet<long> current,
            (int x, int y) center) {
            // Builds the (2r+1)² keys around the center. With radius 2 and center (125, 250) that
            // is columns 123..127 by rows 248..252.
            var nearby = new HashSet<long>();
            for (int dy = -sectorRadius; dy <= sectorRadius; dy++)
                for (int dx = -sectorRadius; dx <= sectorRadius; dx++)
                    nearby.Add(((long)(center.x + dx) << 32) | (uint)(center.y + dy));
            // Each sector not yet held is sent whole in its own SectorItemsMsg and then added to
            // the set. Every serial WorldItemsInSector returns must be in Items, since the indexer
            // throws on a missing key.
            foreach (long key in nearby)
                if (!current.Contains(key)) {
                    var serials = _sim.WorldItemsInSector(key);
                    var data = new WorldItemData[serials.Count];
                    for (int i = 0; i < serials.Count; i++)
                        data[i] = ToData(_sim.Items[serials[i]]);
                    conn.Send(new SectorItemsMsg { sectorKey = key, items = data });
                    current.Add(key);
                }
            // A held sector is retired only beyond radius + 1, which leaves a one-sector band of
            // slack. Center moving 125 → 126: column 128 is added and column 123, 3 away, is kept.
            // Moving on to 127 makes 123 four away, so it is retired. Stepping back and forth
            // across one border therefore resends nothing.
            _retiring.Clear();
            foreach (long key in current) {
                // Decodes the key as it was built above: the arithmetic shift gives back a signed
                // x, and the uint-then-int cast gives back a signed y.
                int sx = (int)(key >> 32), sy = (int)(uint)key;
                if (Math.Abs(sx - center.x) > sectorRadius + 1
                    || Math.Abs(sy - center.y) > sectorRadius + 1)
                    _retiring.Add(key);
            }
            // No retired sectors means no removal message and no scratch work.
            if (_retiring.Count == 0) return;
            _retired.Clear();
            foreach (long key in _retiring) {
                current.Remove(key);
                // Serials are read from the simulation's current sector lists, so items that left
                // a sector earlier were already withdrawn by OnWorldItemRemoved or were never
                // counted here.
                _retired.AddRange(_sim.WorldItemsInSector(key));
            }
            // A retired ring with no items sends nothing, even though the keys were dropped.
            if (_retired.Count > 0)
                conn.Send(new WorldItemsRemoveMsg { serials = _retired.ToArray() });
        }
        /// <summary>
        /// The removal goes to subscribers of the sector the event names as the item's old one, not
        /// to subscribers of its current location.
        /// </summary>
        void OnWorldItemRemoved(SimItem item, long oldSector) {
            var msg = new WorldItemRemoveMsg { serial = item.Serial };
            foreach (var pair in _subscribed)
                if (pair.Value.Contains(oldSector))
                    pair.Key.Send(msg);
            // Anyone still holding the container view must let go before the serial
            // can name something else.
            var close = new CloseContainerMsg { serial = item.Serial };
            // Remove both tests for the serial and drops it, so only viewers that actually had it
            // open get a close.
            foreach (var pair in _openContainers)
                if (pair.Value.Remove(item.Serial))
                    pair.Key.Send(close);
        }
        /// <summary>
        /// A content change touches three audiences: the carrier's sheet, craft menus drawing on
        /// this container, and every viewer with the container open or carrying it.
        /// </summary>
        void OnContainerChanged(SimItem container) {
            // Walks up to the outermost container and asks whose backpack that is. A change deep
            // inside a carried bag therefore refreshes the carrier's weight on the sheet.
            SimMobile owner = _sim.BackpackOwner(_sim.RootContainer(container).Serial);
            if (owner != null) {   // carried weight and gold on the owner's sheet change too
                NetworkConnectionToClient carrier = ConnectionOf(owner);
                if (carrier != null) SendSheet(carrier, owner);
            }
            // Only connections with a craft menu open are checked. If the changed container is the
            // material root or sits inside it, the connection is marked dirty, and the next Update
            // rebuilds its menu through RefreshCraftMenu.
            foreach (var online in _subscribed)
                if (_craftOpen.ContainsKey(online.Key.connectionId)) {
                    SimMobile crafter = MobileOf(online.Key);
                    if (crafter != null && InsideOrIs(
                        container, _sim.ResourceRoot(crafter, SlotsOf(online.Key).resource)))
                        _craftSourceDirty.Add(online.Key.connectionId);
                }
            // Contents are resent to viewers with this container open. The spellbook list is
            // resent to anyone who carries the container, whether or not it is open.
            foreach (var pair in _openContainers) {
                SimMobile mob = MobileOf(pair.Key);
                if (mob == null) continue;
                if (pair.Value.Contains(container.Serial))
                    SendContents(pair.Key, mob, container);
                // A carried container may hold a spellbook whose spells just changed.
                if (_sim.IsCarriedBy(mob, container))
                    SendSpellbook(pair.Key, mob);
            }
        }
        void OnOpenContainer(NetworkConnectionToClient conn, OpenContainerMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob != null) OpenFor(conn, mob, msg.serial);
        }
        /// Opens a container for a connection after the lock and reach checks, and sends
        /// its contents.
        void OpenFor(NetworkConnectionToClient conn, SimMobile mob, uint serial) {
            // Checks run in this order: the serial must exist and be a container, then it must not
            // be locked, then it must be reachable. Each failure replies differently, and a
            // non-container is ignored without a reply.
            if (!_sim.Items.TryGetValue(serial, out SimItem container) || !container.IsContainer)
                return;
            if (container.Locked) {
                conn.Send(new GameMessageMsg { text = "That is locked.",
                    channel = (byte)ChatChannel.System });
                return;
            }
            if (!_sim.CanReach(mob, container)) {
                conn.Send(new ItemActionFailedMsg { serial = serial,
                    reason = (byte)ItemActionResult.TooFar });
                return;
            }
            // The serial is recorded before the contents go out, so any later change to this
            // container is pushed to this viewer as well.
            if (!_openContainers.TryGetValue(conn, out var open))
                _openContainers[conn] = open = new HashSet<uint>();
            open.Add(serial);
            SendContents(conn, mob, container);
        }
        /// <summary>
        /// A client-side close only forgets the serial. Closing a serial that is not open does
        /// nothing and sends no reply.
        /// </summary>
        void OnCloseContainer(NetworkConnectionToClient conn, CloseContainerMsg msg) {
            if (_openContainers.TryGetValue(conn, out var open)) open.Remove(msg.serial);
        }
        /// The mobile's own bank box, opened like any other container when a banker is near.
        /// A criminal is refused.
        public void OpenBankFor(NetworkConnectionToClient conn, SimMobile mob) {
            // Without a banker nearby the request is dropped silently. The criminal check comes
            // before the box is fetched.
            if (_sim == null || !_sim.BankerNearby(mob)) return;
            if (mob.NotorietyAt(_sim.Now) == Notoriety.Criminal) {
                conn.Send(new GameMessageMsg {
                    text = "Thou art a criminal and cannot access thy bank box.",
                    channel = (byte)ChatChannel.System });
                return;
            }
            SimItem box = _sim.BankBoxOf(mob);
            if (box == null) return;
            // The count is of direct entries only: a bag holding 10 items counts as 1. The box
            // then goes through OpenFor like any container, including its reach check.
            conn.Send(new GameMessageMsg {
                text = $"Bank container has {box.Contents.Count} items.",
                channel = (byte)ChatChannel.System });
            OpenFor(conn, mob, box.Serial);
        }
        /// <summary>
        /// Opens the victim's pack for the snooper with no reach check, then records a grant so
        /// CloseOutOfReachContainers keeps it open while SnoopStillHolds is true.
        /// </summary>
        void OnSnooped(SimMobile snooper, SimMobile mark) {
            NetworkConnectionToClient conn = ConnectionOf(snooper);
            if (conn == null
                || !_sim.Items.TryGetValue(mark.BackpackSerial, out SimItem pack))
                return;
            if (!_openContainers.TryGetValue(conn, out var open))
                _openContainers[conn] = open = new HashSet<uint>();
            open.Add(pack.Serial);
            // The pack is not within reach, so a grant keeps it open past the reach check.
            if (!_snoopGrants.TryGetValue(conn, out var ours))
                _snoopGrants[conn] = ours = new HashSet<uint>();
            ours.Add(pack.Serial);
            SendContents(conn, snooper, pack);
        }
        /// Whether a snoop grant still stands: the pack's owner must be alive and within four
        /// tiles of the viewer. The owner is found by the backpack serial.
        bool SnoopStillHolds(NetworkConnectionToClient conn, SimMobile viewer, uint serial) {
            if (!_snoopGrants.TryGetValue(conn, out var ours) || !ours.Contains(serial)) return false;
            // Scans every mobile for the one wearing this backpack serial, and the first match
            // decides. Example: the owner 3 tiles away and alive holds the grant, 5 tiles away
            // ends it. No matching mobile also ends it.
            foreach (SimMobile cand in _sim.Mobiles.Values) {
                if (cand.BackpackSerial != serial) continue;
                return !cand.IsDead && WorldSim.Distance(viewer.Location, cand.Location) <= 4;
            }
            return false;
        }
        /// Closes every open container that is gone or out of reach, unless a snoop grant
        /// still holds it open.
        void CloseOutOfReachContainers(NetworkConnectionToClient conn, SimMobile mob) {
            if (!_openContainers.TryGetValue(conn, out var open)) return;
            // Serials to close are collected first and removed afterwards, because removing from
            // the set inside its own foreach would throw. The list is allocated only when
            // something actually closes.
            List<uint> shut = null;
            foreach (uint serial in open) {
                // A container that no longer exists fails the same test as one out of reach, so
                // its view is closed as well.
                if (!_sim.Items.TryGetValue(serial, out SimItem container)
                    || !_sim.CanReach(mob, container)) {
                    if (!SnoopStillHolds(conn, mob, serial))
                        (shut ??= new List<uint>()).Add(serial);
                }
            }
            if (shut == null) return;
            foreach (uint serial in shut) {
                open.Remove(serial);
                conn.Send(new CloseContainerMsg { serial = serial });
            }
        }
        /// <summary>
        /// Sends a full snapshot of the container's direct children with their grid positions.
        /// Nested containers are flagged but not expanded, so their contents need their own open.
        /// </summary>
        void SendContents(NetworkConnectionToClient conn, SimMobile viewer,
            SimItem container) {
            var items = new ContainerItemData[container.Contents.Count];
            for (int i = 0; i < container.Contents.Count; i++) {
                // Every serial in Contents must be present in Items, since the indexer throws on a
                // missing one. Null names and crafters are sent as empty strings.
                SimItem child = _sim.Items[container.Contents[i]];
                items[i] = new ContainerItemData {
                    serial = child.Serial, graphic = child.Graphic, amount = child.Amount,
                    hue = child.Hue, cx = child.ContainerX, cy = child.ContainerY,
                    isContainer = child.IsContainer,
                    name = child.Name ?? "",
                    exceptional = child.Exceptional, blessed = child.Blessed,
                    crafter = child.Crafter ?? ""
                };
            }
            // The snapshot also carries viewer-specific flags: loot rights for corpses, and
            // whether the viewer carries the container.
            conn.Send(new ContainerContentsMsg {
                serial = container.Serial, parentSerial = container.ParentSerial,
                graphic = container.Graphic, name = container.Name ?? "",
                isCorpse = container.IsCorpse,
                hasLootRights = _sim.HasLootRights(viewer, container),
                isOwn = _sim.IsCarriedBy(viewer, container),
                items = items
            });
        }

        /// <summary>
        /// Report sends nothing on success. The client learns of the change through the equipment
        /// and sheet events.
        /// </summary>
        void OnEquipItem(NetworkConnectionToClient conn, EquipItemMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob != null)
                Report(conn, msg.serial, _sim.TryEquip(mob, msg.serial));
        }
        /// <summary>
        /// Unequip names a layer, not an item, so a failure is reported against serial 0.
        /// </summary>
        void OnUnequipItem(NetworkConnectionToClient conn, UnequipItemMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob != null)
                Report(conn, 0, _sim.TryUnequip(mob, (Layer)msg.layer));
        }
        /// Double-click use: doors toggle, tools arm their target cursors, and worn
        /// equipment comes off back into the pack.
        void OnUseItem(NetworkConnectionToClient conn, UseItemMsg msg) {
            // Existence is the only check here. Reach and ownership are left to the branches of
            // UseItem.
            SimMobile mob = MobileOf(conn);
            if (mob == null || !_sim.Items.TryGetValue(msg.serial, out SimItem item)) return;
            UseItem(conn, mob, item);
        }
        /// Uses the last used item again while it is still worn or carried; otherwise another
        /// item of the same graphic from the pack takes its place.
        void OnUseLast(NetworkConnectionToClient conn, UseLastMsg _) {
            // Example: the player last used a dagger that was then dropped on the ground. The
            // remembered serial is neither worn nor carried, so the first top-level pack item with
            // the same graphic is used in its place. If none exists the player is told so by the
            // tile's name.
            SimMobile mob = MobileOf(conn);
            if (mob == null) return;
            if (!_lastUsed.TryGetValue(conn.connectionId, out var last)) {
                conn.Send(new GameMessageMsg { text = "You have not used anything yet.",
                    channel = (byte)ChatChannel.System });
                return;
            }
            // The remembered item is used as-is only while it is worn or carried, so a remembered
            // item lying on the ground is never used from afar.
            if (_sim.Items.TryGetValue(last.serial, out SimItem remembered)
                && (remembered.EquippedOn == mob.Serial || _sim.IsCarriedBy(mob, remembered))) {
                UseItem(conn, mob, remembered);
                return;
            }
            SimItem pack = _sim.BackpackOf(mob);
            SimItem next = pack != null ? _sim.FindByGraphic(pack, last.graphic, 0) : null;
            if (next == null) {
                // The tile data's name for the graphic gives the wording, and an empty name falls
                // back to a generic line.
                string label = _sim.WorldMap.TileData.Statics[last.graphic].Name;
                conn.Send(new GameMessageMsg {
                    text = string.IsNullOrEmpty(label) ? "You have no more of those."
                        : $"You have no more {label}.",
                    channel = (byte)ChatChannel.System });
                return;
            }
            UseItem(conn, mob, next);
        }
        void OnAutoStack(NetworkConnectionToClient conn, AutoStackMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob != null) _sim.TryAutoStack(mob, msg.serial);
        }
        void OnPoolStacks(NetworkConnectionToClient conn, PoolStacksMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob != null) _sim.TryPoolStacks(mob, msg.serial);
        }
        /// <summary>
        /// The branches are tried in a fixed order and the first match wins: door, scroll, harvest
        /// tool, the graphic switch, cookable, potion, craft tool, smithy furniture, crook, blade,
        /// bandage, then worn item. An item fitting two kinds takes the earlier branch.
        /// </summary>
        void UseItem(NetworkConnectionToClient conn, SimMobile mob, SimItem item) {
            // Remember movable things that get used; corpses and fixtures are not "used last".
            if (item.Movable && !item.IsCorpse)
                _lastUsed[conn.connectionId] = (item.Serial, item.Graphic);
            if (item.IsDoor) {
                Report(conn, item.Serial, _sim.UseDoor(mob, item));
                return;
            }
            // A spell scroll is inscribed into the spellbook on use.
            if (item.TeachesSpell != SpellId.None) {
                // Only a successful inscription gets a message and a spellbook refresh. Failures
                // go out as an item failure on the scroll.
                ItemActionResult r = _sim.UseScroll(mob, item);
                if (r == ItemActionResult.Ok) {
                    SpellInfo def = default;
                    SpellTable.TryGet(item.TeachesSpell, out def);
                    conn.Send(new GameMessageMsg { text = "You inscribe " + def.Name + " into your spellbook.",
                        channel = (byte)ChatChannel.System });
                    SendSpellbook(conn, mob);
                }
                else Report(conn, item.Serial, r);
                return;
            }
            // A harvest tool arms a target cursor for whatever it harvests.
            HarvestKind harvest = HarvestTiles.ToolKind(item.Graphic);
            // ResolveSkillTarget routes this entry by its harvest kind and the tool serial. Its
            // skill field does not pick the branch, because every skill-specific test there either
            // needs a harvest of None or fails for this skill.
            if (harvest != HarvestKind.None) {
                _skillTargetPending[conn.connectionId] = (SkillName.Alchemy, 0, harvest, item.Serial);
                conn.Send(new TargetCursorMsg {
                    active = true, spellName = HarvestTiles.ToolPrompt(harvest),
                    context = (byte)TargetContext.Location });
                return;
            }
            switch (item.Graphic) {
            // Reach is checked before the cursor goes out, so the later smelt answer starts from
            // ore that was in reach.
            case WorldSim.IronOre:   // ore → pick the forge to smelt it on
                if (!_sim.CanReach(mob, item)) {
                    conn.Send(new GameMessageMsg { text = "You cannot reach the ore.",
                        channel = (byte)ChatChannel.System });
                    return;
                }
                _smeltPending[conn.connectionId] = item.Serial;
                conn.Send(new TargetCursorMsg { active = true,
                    spellName = "Select the forge to smelt your ore." });
                return;
            case CraftTable.Kindling:   // kindling → a campfire here
                _sim.TryCamp(mob, item);
                return;
            case WorldSim.BankCheckGraphic:    // bank check: cashed at once inside the bank box, confirmed first elsewhere
                // A check with no worth falls out of the switch through break and goes on to the
                // checks below, as any other item would.
                if (item.CheckWorth > 0) {
                    // Inside the bank box the check is cashed with no prompt. Elsewhere the client
                    // gets a confirmation carrying the simulation's warning text, and the answer
                    // comes back as CashCheckMsg.
                    if (_sim.CheckInBankOf(mob, item)) {
                        _sim.TryCashCheck(mob, item);
                        return;
                    }
                    conn.Send(new CashCheckConfirmMsg { serial = item.Serial,
                        text = _sim.CashCheckWarning(mob, item) });
                    return;
                }
                break;
            case CraftTable.Lockpick:   // lockpicks → pick the lock to work on
                // The lockpick serial rides along as the tool, and the answer goes to the generic
                // item-or-mobile branch of ResolveSkillTarget.
                _skillTargetPending[conn.connectionId] = (SkillName.Lockpicking, 0, HarvestKind.None, item.Serial);
                conn.Send(new TargetCursorMsg {
                    active = true, spellName = "Pick what?",
                    context = (byte)TargetContext.Item
                });
                return;
            }
            // Cooking and drinking start right away with no target and their results are not
            // reported here. A craft tool opens its menu as a fresh build, which forgets any
            // chosen containers.
            if (CraftTable.IsCookable(item.Graphic)) { _sim.TryCook(mob, item); return; }
            if (PotionTable.IsPotion(item.Graphic)) { _sim.TryDrink(mob, item); return; }
            if (CraftTable.IsCraftTool(item.Graphic)) {
                SendCraftMenu(conn, mob, item);
                return;
            }
            // Smithy furniture opens the smith's menu for the hammer the player carries.
            if (CraftTable.IsSmithyFurniture(item.Graphic)) {
                // The hammer is looked for in the one-handed slot, then among the pack's top-level
                // items. A hammer inside a bag in the pack is not found.
                SimItem hammer = FindCraftTool(mob, SkillName.Blacksmith);
                if (hammer == null) {
                    conn.Send(new GameMessageMsg { text = "You have no smith's hammer.",
                        channel = (byte)ChatChannel.System });
                    return;
                }
                SendCraftMenu(conn, mob, hammer);
                return;
            }
            switch (item.Graphic) {
            case 0xE81 or 0xE82:
                // Shepherd's crook: the first pick is the animal to herd.
                _skillTargetPending[conn.connectionId] = (SkillName.Herding, 0, HarvestKind.None, item.Serial);
                conn.Send(new TargetCursorMsg { active = true, spellName = "Herd what?",
                    context = (byte)TargetContext.Support });
                return;
            }
            // A blade arms the carve table, not the skill table. OnSpellTarget checks the skill
            // table first, so a pending skill target would take the answer before the carve does.
            if (CarveTable.IsBlade(item.Graphic)) {
                _carvePending[conn.connectionId] = item.Serial;
                conn.Send(new TargetCursorMsg { active = true, context = (byte)TargetContext.Item,
                    spellName = "What do you want to use this item on?" });
                return;
            }
            // Bandages: choose whose wounds to attend, resolved as a Healing target.
            if (item.Graphic == 0xE21) {
                // A bandage already in progress is refused before any cursor is armed.
                if (mob.IsBandaging) {
                    conn.Send(new GameMessageMsg {
                        text = "You are already applying bandages.",
                        channel = (byte)ChatChannel.System });
                    return;
                }
                // The bandage serial is kept as the tool so TryBandage knows which stack to use.
                _skillTargetPending[conn.connectionId] = (SkillName.Healing, 0, HarvestKind.None, item.Serial);
                conn.Send(new TargetCursorMsg {
                    active = true, spellName = "Bandage whom?",
                    context = (byte)TargetContext.Support
                });
                return;
            }
            // This last branch only acts on items the mobile wears. A carried item with no other
            // use does nothing and gets no reply.
            if (item.EquippedOn == mob.Serial) {
                // The backpack and bank box stay on; any other worn item comes off.
                Layer layer = _sim.LayerOf(item);
                if (layer == Layer.Backpack || layer == Layer.Bank) return;
                Report(conn, item.Serial, _sim.TryUnequip(mob, layer));
            }
        }

        /// Whether the container is the root or sits somewhere inside it, walking up the
        /// parent chain.
        bool InsideOrIs(SimItem container, SimItem root) {
            // Walks parent serials until one matches root or names no item. Example: bag B in pack
            // P, with root P: B → P matches and returns true. Root must not be null, since its
            // Serial is read on the first step.
            for (SimItem at = container; at != null;) {
                if (at.Serial == root.Serial) return true;
                at = _sim.Items.TryGetValue(at.ParentSerial, out SimItem parent) ? parent : null;
            }
            return false;
        }

        /// The matching skill's tool on the mobile: worn hand first, then anything in the pack
        /// (nested bags are not searched).
        SimItem FindCraftTool(SimMobile mob, SkillName skill) {
            // The first matching item in pack order wins. Worn tools in slots other than
            // one-handed are not considered.
            SimItem worn = _sim.EquippedAt(mob, Layer.OneHanded);
            if (worn != null && CraftTable.IsToolFor(worn.Graphic, skill)) return worn;
            SimItem pack = _sim.BackpackOf(mob);
            if (pack == null) return null;
            foreach (uint serial in pack.Contents)
                if (_sim.Items.TryGetValue(serial, out SimItem held)
                    && CraftTable.IsToolFor(held.Graphic, skill))
                    return held;
            return null;
        }

        /// <summary>
        /// Builds the full menu and records it in _craftOpen so RefreshCraftMenu can tell when it
        /// goes stale. Row order is the contract with OnCraftRequest: inscription rows follow
        /// InscribableSpells, while recipe rows follow the recipe array and are then followed by
        /// the recycling rows.
        /// </summary>
        void SendCraftMenu(NetworkConnectionToClient conn, SimMobile mob, SimItem tool,
            bool refresh = false) {
            // A fresh menu forgets the chosen containers; a refresh keeps them.
            if (!refresh) _craftSlots.Remove(conn.connectionId);
            var entries = new List<CraftEntryData>();
            string title;
            SkillName shown = SkillName.Inscribe;
            // The pen branch lists spells from InscribableSpells, and OnCraftRequest indexes the
            // same list again. It must therefore come back in the same order between the menu
            // build and the request.
            if (tool.Graphic == CraftTable.ScribePen || tool.Graphic == 0xFC0) {
                title = "Inscription";
                // A scribe's pen lists the scrolls that can be written from the spellbook.
                SpellInfo def = default;
                foreach (SpellId spell in _sim.InscribableSpells(mob)) {
                    SpellTable.TryGet(spell, out def);
                    // The skill floor depends only on the spell's circle. A row can be made when
                    // the player meets the floor, has at least one blank scroll from the chosen
                    // source, has the reagents, and has at least the spell's mana.
                    double floorSkill = CraftTable.InscriptionMinSkill(def.Circle);
                    entries.Add(new CraftEntryData {
                        name = $"a {def.Name} scroll", minSkill = (float)floorSkill,
                        canMake = mob.GetSkill(SkillName.Inscribe) >= floorSkill
                            && _sim.CountForCraft(
                                mob, SlotsOf(conn).resource, CraftTable.BlankScroll) > 0
                            && _sim.HasReagents(mob, def)
                            && !(mob.Mana < def.Mana),
                        category = $"Circle {def.Circle}",
                        output = WorldSim.ScrollGraphic,
                        materials = $"{CraftTable.BlankScroll},1",
                        held = _sim.CountForCraft(mob, SlotsOf(conn).resource, CraftTable.BlankScroll),
                        success = (float)_sim.CraftSuccessChance(
                            mob, SkillName.Inscribe, floorSkill),
                        exceptional = 0
                    });
                }
            } else {
                Recipe[] recipes = CraftTable.For(tool.Graphic);
                // A tool with no recipes sends nothing and leaves _craftOpen as it was. recipes[0]
                // sets the title and shown skill, so a non-null array needs at least one entry.
                if (recipes == null) return;
                title = SkillNames.Display(recipes[0].Skill);
                shown = recipes[0].Skill;
                string missing = _sim.SmithyMissing(mob);
                bool hot = _sim.NearHeatSource(mob, false);
                // Each row starts from the skill check and is narrowed with non-short-circuit &=,
                // so every material is still counted when an earlier test has failed.
                foreach (Recipe r in recipes) {
                    bool ok = mob.GetSkill(r.Skill) >= r.MinSkill;
                    var materials = new System.Text.StringBuilder();
                    int held = 0;
                    // The materials string lists graphic,amount pairs joined by ';'. Example: A×10
                    // then B×2 gives "A,10;B,2". held is the player's count of the first material
                    // only.
                    foreach (var (graphic, amount) in r.Materials) {
                        int have = _sim.CountForCraft(mob, SlotsOf(conn).resource, graphic);
                        ok &= have >= amount;
                        if (materials.Length == 0) held = have;
                        else materials.Append(';');
                        materials.Append(graphic).Append(',').Append(amount);
                    }
                    // A forge recipe needs SmithyMissing to return null. A heat recipe uses
                    // NearHeatSource(mob, false), which is not the forge flag.
                    if (r.NeedsForge) ok &= missing == null;
                    if (r.NeedsHeat) ok &= hot;
                    // Some recipes also ask for a minimum in a second skill.
                    bool secondOk = r.SecondSkillMin <= 0
                        || mob.GetSkill(r.SecondSkill) >= r.SecondSkillMin;
                    ok &= secondOk;
                    double chance = _sim.CraftSuccessChance(mob, r);
                    entries.Add(new CraftEntryData {
                        name = r.Name, category = r.Category,
                        minSkill = (float)r.MinSkill, canMake = ok,
                        output = r.Output,
                        materials = materials.ToString(), held = held,
                        secondSkill = r.SecondSkillMin > 0
                            ? SkillNames.Display(r.SecondSkill) : "",
                        secondMin = (float)r.SecondSkillMin, secondOk = secondOk,
                        success = (float)chance,
                        // Only single-item recipes whose output can be exceptional show a chance.
                        exceptional = r.OutputAmount == 1
                            && CraftTable.CanBeExceptional(r.Output)
                            ? (float)CraftTable.ExceptionalChance(
                                chance, mob.GetSkill(r.Skill))
                            : 0
                    });
                }
                // Recycling rows follow the recipes: a held item is melted back into ingots
                // near a fire.
                List<Recipe> recyclable = CraftTable.Recyclable(recipes);
                // Recycle rows need at least one crafted piece from the chosen source and
                // NearHeatSource(mob, true), the same flag stored as nearForge. Their materials
                // string is the ingot graphic and the amount RecycleReturn gives back.
                if (recyclable.Count > 0) {
                    bool hotFire = _sim.NearHeatSource(mob, true);
                    foreach (Recipe recipe in recyclable) {
                        int held = _sim.CountForCraft(mob, SlotsOf(conn).resource, recipe.Output);
                        entries.Add(new CraftEntryData {
                            name = recipe.Name, category = CraftTable.RecycleCategory,
                            minSkill = 0, canMake = held > 0 && hotFire,
                            output = recipe.Output,
                            materials = $"{CraftTable.Ingot},"
                                        + CraftTable.RecycleReturn(in recipe),
                            held = held, success = 1f, exceptional = 0,
                            recycle = true
                        });
                    }
                }
            }
            // Clearing the dirty mark and storing the three flags marks the menu current. The
            // stored flags are in the same order RefreshCraftMenu recomputes: smithy complete,
            // NearHeatSource(true), NearHeatSource(false).
            _craftSourceDirty.Remove(conn.connectionId);
            _craftOpen[conn.connectionId] = (tool.Serial, _sim.SmithyMissing(mob) == null,
                _sim.NearHeatSource(mob, true), _sim.NearHeatSource(mob, false));
            conn.Send(new CraftMenuMsg {
                refresh = refresh,
                playerSkill = (float)mob.GetSkill(shown),
                toolSerial = tool.Serial,
                title = title, entries = entries.ToArray()
            });
        }

        /// Rebuilds an open craft menu when the forge or heat state changed or its material
        /// source did, so every line shows what making it would do now.
        void RefreshCraftMenu(NetworkConnectionToClient conn, SimMobile mob) {
            // Runs every Update for each connection with a menu open. Most frames it only
            // recomputes three flags, and it resends only on a difference or a dirty mark.
            if (!_craftOpen.TryGetValue(conn.connectionId, out var open)) return;
            // A tool that is gone or no longer on the player ends the menu's tracking.
            if (!_sim.Items.TryGetValue(open.serial, out SimItem tool)
                || (tool.EquippedOn != mob.Serial && !_sim.IsCarriedBy(mob, tool))) {
                // Dropping the entry ends refreshes. The client's menu is not told to close.
                _craftOpen.Remove(conn.connectionId);
                _craftSourceDirty.Remove(conn.connectionId);
                return;
            }
            // The same three flags as stored at build time.
            bool smithyComplete = _sim.SmithyMissing(mob) == null;
            bool nearForge = _sim.NearHeatSource(mob, true);
            bool nearHeat = _sim.NearHeatSource(mob, false);
            // Example: a player steps away from the forge, so nearForge goes from true to false
            // and the menu is rebuilt with refresh set, keeping the chosen containers.
            if (smithyComplete != open.smithyComplete || nearForge != open.nearForge || nearHeat != open.nearHeat
                || _craftSourceDirty.Contains(conn.connectionId))
                SendCraftMenu(conn, mob, tool, refresh: true);
        }

        /// Picks or clears the container a craft menu takes materials from (slot 0) or puts
        /// its work into.
        void OnCraftContainerPick(NetworkConnectionToClient conn, CraftContainerPickMsg msg) {
            // Clearing a slot needs no cursor and takes effect at once. Picking arms the container
            // cursor, and the answer arrives in OnSpellTarget.
            SimMobile mob = MobileOf(conn);
            if (mob == null) return;
            if (msg.clear) {
                // toolSerial only serves the menu rebuild.
                SetCraftSlot(conn, mob, (CraftSlot)msg.slot, 0, msg.toolSerial);
                return;
            }
            // The slot byte is stored as sent. OnSpellTarget treats 0 as the material source and
            // any other value as the output container.
            _containerPending[conn.connectionId] = msg.slot;
            conn.Send(new TargetCursorMsg {
                active = true, spellName = msg.slot == 0 ? "Take materials from where?" : "Where should the work go?",
                context = (byte)TargetContext.Item
            });
        }

        /// <summary>
        /// Writes one slot and keeps the other. It tells the client the chosen container, with
        /// graphic 0 and an empty name when none is chosen, then rebuilds the menu so the held
        /// counts follow the new source.
        /// </summary>
        void SetCraftSlot(NetworkConnectionToClient conn, SimMobile mob, CraftSlot slot, uint serial,
            uint toolSerial) {
            var (resource, deposit) = SlotsOf(conn);
            // Any slot value other than Resource writes the deposit side.
            if (slot == CraftSlot.Resource) resource = serial; else deposit = serial;
            _craftSlots[conn.connectionId] = (resource, deposit);
            _sim.Items.TryGetValue(serial, out SimItem source);
            conn.Send(new CraftContainerMsg {
                toolSerial = toolSerial, slot = (byte)slot, serial = serial,
                graphic = source?.Graphic ?? 0, name = source?.Name ?? ""
            });
            // The menu's counts depend on the chosen containers, so it is rebuilt.
            if (toolSerial != 0 && _sim.Items.TryGetValue(toolSerial, out SimItem tool))
                SendCraftMenu(conn, mob, tool, refresh: true);
        }

        /// The client's pick from the crafting list, by row: recipes first, then the
        /// recycling rows after them.
        void OnCraftRequest(NetworkConnectionToClient conn, CraftRequestMsg msg) {
            // The tool must still exist and be worn or carried. A menu left open after the tool is
            // dropped gets the on-person refusal.
            SimMobile mob = MobileOf(conn);
            if (mob == null || !_sim.Items.TryGetValue(msg.toolSerial, out SimItem tool)) return;
            // The tool must be worn or carried.
            if (tool.EquippedOn != mob.Serial && !_sim.IsCarriedBy(mob, tool)) {
                conn.Send(new GameMessageMsg { text = "The tool must be on your person to use.",
                    channel = (byte)ChatChannel.System });
                return;
            }
            // Same pen test as SendCraftMenu, so row indexes line up with the inscription rows.
            if (tool.Graphic == CraftTable.ScribePen || tool.Graphic == 0xFC0) {
                var writable = _sim.InscribableSpells(mob);
                if (msg.index < writable.Count) _sim.TryInscribe(mob, writable[msg.index]);
            } else {
                Recipe[] recipes = CraftTable.For(tool.Graphic);
                if (recipes != null && msg.index < recipes.Length) {
                    // TryCraft takes the deposit before the resource, while TryRecycle below takes
                    // the resource first. The argument order differs between the two calls.
                    Recipe chosen = recipes[msg.index];
                    var slots = SlotsOf(conn);
                    var result = _sim.TryCraft(mob, chosen, slots.deposit, slots.resource,
                        out bool exceptional, out int spent);
                    conn.Send(new CraftResultMsg {
                        ok = result == SkillUseResult.Ok,
                        exceptional = exceptional,
                        spent = spent
                    });
                } else if (recipes != null) {
                    // Rows past the recipes are the recycling rows.
                    List<Recipe> recyclable = CraftTable.Recyclable(recipes);
                    // Example: 12 recipes and 3 recyclable ones make rows 0–11 recipes and rows
                    // 12–14 recycling. Row 13 gives ri = 1, the second recyclable recipe.
                    int ri = msg.index - recipes.Length;
                    if (ri < recyclable.Count) {
                        var slots = SlotsOf(conn);
                        var r = _sim.TryRecycle(mob, recyclable[ri],
                            slots.resource, slots.deposit, out int spent);
                        conn.Send(new CraftResultMsg {
                            ok = r == SkillUseResult.Ok, returned = spent
                        });
                    }
                }
            }
            // The menu is rebuilt after every request, including out-of-range rows, so counts
            // reflect what was just used.
            SendCraftMenu(conn, mob, tool, refresh: true);
        }
        /// <summary>
        /// Success says nothing here. The cast bar and target cursor follow from the SpellStarted
        /// and SpellAwaitingTarget events.
        /// </summary>
        void OnCastSpell(NetworkConnectionToClient conn, CastSpellMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob == null) return;
            CastResult r = _sim.TryCast(mob, (SpellId)msg.spell);
            if (r != CastResult.Ok)
                conn.Send(new GameMessageMsg { text = CastFailure(r), channel = (byte)ChatChannel.System });
        }

        /// Arms the client's next target cursor for the named admin op.
        public void RequestAdminTarget(NetworkConnectionToClient conn, byte op) {
            // Only the cursor is armed here, with no access check. A second call before an answer
            // replaces the pending operation.
            _adminTargetPending[conn.connectionId] = op;
            conn.Send(new TargetCursorMsg {
                active = true,
                spellName = (AdminOp)op switch {
                    AdminOp.Dupe => "Duplicate what?",
                    AdminOp.Lockdown => "Lock down (or release) what?",
                    AdminOp.Resupply => "Set resupply rules on which container?",
                    _ => "Target what?"
                }
            });
        }
        /// <summary>
        /// Reads the admin cursor's answer. The cursor is closed first, so every outcome, refusals
        /// included, ends targeting. Only an item answer is accepted.
        /// </summary>
        void HandleAdminTarget(NetworkConnectionToClient conn, SimMobile mob, byte op,
            SpellTargetMsg msg) {
            void Refuse(string why) => conn.Send(new AdminResultMsg { op = op, ok = false, text = why });
            conn.Send(new TargetCursorMsg { active = false });   // the answer has been read — stop the cursor
            // Access is checked again on the answer, not only when the cursor was armed.
            if (!Access.AtLeast(conn, AccessLevel.GameMaster)) { Refuse("You do not have permission to use that."); return; }
            var item = _sim.Items.TryGetValue(msg.itemSerial, out var found) ? found : null;
            if (item == null) { Refuse("That is not an item."); return; }
            // An item's own name wins. An unnamed item is labeled by its graphic's tile-data name.
            string label = !string.IsNullOrEmpty(item.Name) ? item.Name : _sim.WorldMap.TileData.Statics[item.Graphic].Name;
            switch ((AdminOp)op) {
                case AdminOp.Dupe:
                    // A null copy is the refusal. A stack shows its count, as in "20 x arrows in
                    // your pack."
                    SimItem copy = _sim.DuplicateItem(mob, item);
                    conn.Send(new AdminResultMsg { op = op, ok = copy != null,
                        text = copy == null ? "That cannot be duplicated."
                            : (copy.Amount > 1 ? $"{copy.Amount} x {label} in your pack."
                                : label + " duplicated into your pack.") });
                    break;
                case AdminOp.Lockdown:
                    // Lockdown toggles and reports the new state. Items inside containers or worn
                    // are refused.
                    if (!item.OnGround) { Refuse("Only an item on the ground can be locked down."); break; }
                    bool locked = _sim.ToggleLockdown(item);
                    conn.Send(new AdminResultMsg { op = op, ok = true,
                        text = locked ? label + ": locked down." : label + ": released." });
                    break;
                case AdminOp.Resupply:
                    // Resupply rules need a non-corpse container that is already immovable. The
                    // current rules are listed as graphic and amount pairs for the client's
                    // editor.
                    if (!(item.IsContainer && !item.IsCorpse)) { Refuse("That is not a container."); break; }
                    if (item.Movable) { Refuse("Lock the container down first."); break; }
                    var rules = _sim.ResupplyRulesFor(item.Serial);
                    var rows = new AdminResupplyRow[rules.Count];
                    for (int i = 0; i < rules.Count; i++)
                        rows[i] = new AdminResupplyRow { graphic = rules[i].Item1, amount = rules[i].Item2 };
                    conn.Send(new AdminResupplyMsg { containerSerial = item.Serial,
                        containerName = label, rows = rows });
                    break;
                default:
                    Refuse("Unknown admin command.");
                    break;
            }
        }

        (uint resource, uint deposit) SlotsOf(NetworkConnectionToClient conn) {
            // (0, 0) stands for no container chosen on either slot.
            return _craftSlots.TryGetValue(conn.connectionId, out var slots)
                ? slots : (0u, 0u);
        }
        /// <summary>
        /// Arms the attack cursor. A follower of 0 orders all followers to attack, and a serial
        /// orders that one.
        /// </summary>
        public void RequestPetKillTarget(NetworkConnectionToClient conn, uint follower = 0) {
            _petKillPending[conn.connectionId] = follower;
            conn.Send(new TargetCursorMsg { active = true, spellName = "Attack",
                harmful = true, context = (byte)TargetContext.Combat });
        }
        /// <summary>
        /// Arms the patrol cursor the same way: 0 means all followers.
        /// </summary>
        public void RequestPetPatrolTarget(NetworkConnectionToClient conn, uint follower = 0) {
            _petPatrolPending[conn.connectionId] = follower;
            conn.Send(new TargetCursorMsg { active = true, spellName = "Patrol where?" });
        }
        /// An order's subject: one follower by serial, or all of them (0). A serial that is
        /// no longer a living follower of this owner yields null.
        SimMobile NamedFollower(SimMobile owner, uint serial) {
            // Returns null for 0 as well. Callers test the stored serial for 0 before using the
            // result, so the all-followers path never reads it.
            if (serial == 0
                || !_sim.Mobiles.TryGetValue(serial, out SimMobile pet)
                || pet.IsDead || pet.OwnerSerial != owner.Serial)
                return null;
            return pet;
        }
        /// <summary>
        /// Resolves the network id to a serial, then accepts it only if FollowersOf lists it for
        /// this owner. Any other mobile, including another owner's pet, is ignored silently.
        /// </summary>
        void OnPetOrder(NetworkConnectionToClient conn, PetOrderMsg msg) {
            void Tell(string text) => conn.Send(new GameMessageMsg { text = text,
                channel = (byte)ChatChannel.System });
            SimMobile owner = MobileOf(conn);
            if (owner == null
                || !NetworkServer.spawned.TryGetValue(msg.followerNetId, out NetworkIdentity target)
                || target == null) return;
            NetworkMobile view = target.GetComponent<NetworkMobile>();
            if (view == null) return;
            SimMobile pet = null;
            // Only the owner's own followers take orders.
            foreach (SimMobile cand in _sim.FollowersOf(owner))
                if (cand.Serial == view.serial) { pet = cand; break; }
            if (pet == null) return;
            // Follow, Stay and Guard apply at once. Patrol and Attack arm a cursor tied to this
            // pet's serial. An unrecognised order value does nothing.
            switch ((PetOrder)msg.order) {
                case PetOrder.Follow:
                    _sim.OrderFollower(pet, FollowerOrder.Follow);
                    Tell(pet.Name + " falls in behind you.");
                    break;
                case PetOrder.Stay:
                    _sim.OrderFollower(pet, FollowerOrder.Stay);
                    Tell(pet.Name + " holds its ground.");
                    break;
                case PetOrder.Guard:
                    _sim.OrderFollower(pet, FollowerOrder.Guard);
                    Tell(pet.Name + " moves to guard you.");
                    break;
                case PetOrder.Patrol:
                    RequestPetPatrolTarget(conn, pet.Serial);
                    break;
                case PetOrder.Attack:
                    RequestPetKillTarget(conn, pet.Serial);
                    break;
                case PetOrder.Release:
                    // Release is only confirmed when the simulation agrees, and a refusal is
                    // silent.
                    if (_sim.ReleaseFollower(owner, pet))
                        Tell(pet.Name + " wanders off.");
                    break;
            }
        }

        /// <summary>
        /// Skills that need no target resolve inside UseSkill. Only the two target-needing results
        /// arm the cursor, with the context chosen by the skill.
        /// </summary>
        void OnUseSkill(NetworkConnectionToClient conn, UseSkillMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob == null) return;
            var skill = (SkillName)msg.skill;
            SkillUseResult r = _sim.UseSkill(mob, skill);
            // A skill that wants a target is remembered before the cursor goes out: the
            // answer carries nothing that says which skill it was for.
            if (r == SkillUseResult.NeedsMobileTarget || r == SkillUseResult.NeedsItemTarget) {
                _skillTargetPending[conn.connectionId] = (skill, 0, HarvestKind.None, 0);
                conn.Send(new TargetCursorMsg { active = true, spellName = SkillNames.Display(skill),
                    context = (byte)TargetContexts.OfSkill(skill) });
            }
        }
        void OnSetSkillLock(NetworkConnectionToClient conn, SetSkillLockMsg msg) {
            SimMobile mob = MobileOf(conn);
            // An out-of-range lock state or a skill not in SkillNames.All is ignored with no
            // reply. A valid change resends the sheet so the client shows the new lock.
            if (mob == null || msg.state > (byte)SkillLock.Locked
                || Array.IndexOf(SkillNames.All, (SkillName)msg.skill) < 0) return;
            mob.SetSkillLock((SkillName)msg.skill, (SkillLock)msg.state);
            SendSheet(conn, mob);
        }

        /// "I'm stuck": if any adjacent step is possible the player is told to walk;
        /// otherwise they are moved to the nearest walkable ground.
        void OnStuckRequest(NetworkConnectionToClient conn, StuckRequestMsg _) {
            // Tries all eight directions and stops at the first open step. The stepped-to point is
            // not used, since only the possibility matters.
            SimMobile mob = MobileOf(conn);
            if (mob == null) return;
            Point3D next = default;
            for (int d = 0; d < 8; d++)
                if (_sim.WorldMap.CanStep(mob.Location, (Direction)d, out next)) {
                    conn.Send(new GameMessageMsg {
                        text = "You are not stuck — you can walk from here.",
                        channel = (byte)ChatChannel.System });
                    return;
                }
            Point3D dest;
            // FindWalkableNear reports failure by throwing InvalidOperationException, which is
            // turned into a message here.
            try {
                dest = _sim.WorldMap.FindWalkableNear(mob.Location.X, mob.Location.Y,
                    mob.Location.Z);
            } catch (InvalidOperationException) {
                conn.Send(new GameMessageMsg {
                    text = "No safe ground could be found nearby. Ask a god for a lift.",
                    channel = (byte)ChatChannel.System });
                return;
            }
            // The step queue is cleared so steps queued from the old spot do not run from the new
            // one. The server view is moved so observers see the jump.
            mob.Location = dest;
            mob.StepQueue.Clear();
            if (NetworkMobile.ServerViews.TryGetValue(mob.Serial, out var view))
                view.ServerSetState(dest, mob.Facing);
            conn.Send(new GameMessageMsg {
                text = "You wriggle free onto solid ground.",
                channel = (byte)ChatChannel.System });
        }

        /// Moves the player to walkable ground near the configured spawn point.
        void OnWarpToSpawn(NetworkConnectionToClient conn, WarpToSpawnMsg _) {
            // The spawn point comes from the network manager. If the manager is not a
            // UONetworkManager the request is ignored.
            SimMobile mob = MobileOf(conn);
            var mgr = Mirror.NetworkManager.singleton as UONetworkManager;
            if (mob == null || mgr == null) return;
            Point3D dest;
            try {
                dest = _sim.WorldMap.FindWalkableNear(mgr.spawnX, mgr.spawnY,
                    int.MinValue);
            } catch (InvalidOperationException) {
                conn.Send(new GameMessageMsg {
                    text = "The spawn point could not be reached.",
                    channel = (byte)ChatChannel.System });
                return;
            }
            mob.Location = dest;
            mob.StepQueue.Clear();
            if (NetworkMobile.ServerViews.TryGetValue(mob.Serial, out var view))
                view.ServerSetState(dest, mob.Facing);
            conn.Send(new GameMessageMsg {
                text = "You are pulled back to the shard's spawn point.",
                channel = (byte)ChatChannel.System });
        }

        /// Resolves the answer to a skill's target cursor. Returns false when no skill
        /// target is pending, so the caller can try the other pending targets.
        bool ResolveSkillTarget(NetworkConnectionToClient conn, SimMobile mob,
            uint targetSerial, uint itemSerial, SpellTargetMsg msg) {
            // The entry is removed up front, so every path below consumes it. Only the two-step
            // branch puts it back.
            if (!_skillTargetPending.TryGetValue(conn.connectionId, out var pending))
                return false;
            _skillTargetPending.Remove(conn.connectionId);
            // Provocation and Herding take two picks: the first one is remembered as `firstPick`
            // and a second cursor goes out.
            if ((pending.skill == SkillName.Provocation || pending.skill == SkillName.Herding)
                && pending.firstPick == 0 && pending.harvest == HarvestKind.None) {
                // A first pick that hit no mobile cancels the whole skill, with the cursor closed.
                if (targetSerial == 0) {
                    conn.Send(new TargetCursorMsg { active = false });
                    return true;
                }
                // The first pick is stored in the firstPick field. The next answer then takes the
                // branches below, because firstPick is no longer 0.
                _skillTargetPending[conn.connectionId] =
                    (pending.skill, targetSerial, HarvestKind.None, pending.tool);
                conn.Send(new TargetCursorMsg { active = true,
                    spellName = pending.skill == SkillName.Provocation
                        ? "Provoke onto" : "Drive it where?" });
                return true;
            }
            // From here on the cursor is closed before the skill acts, whatever the outcome.
            conn.Send(new TargetCursorMsg { active = false });
            // The second herding pick is a place: a tile, else the clicked mobile's position. An
            // item answer does nothing.
            if (pending.skill == SkillName.Herding && pending.firstPick != 0) {
                _sim.Mobiles.TryGetValue(pending.firstPick, out SimMobile herd);
                if (msg.hasTile) _sim.Herd(mob, herd, msg.tileX, msg.tileY);
                else if (targetSerial != 0 && _sim.Mobiles.TryGetValue(targetSerial, out var victim))
                    _sim.Herd(mob, herd, victim.Location.X, victim.Location.Y);
                return true;
            }
            // Bandaging: the answer is the patient.
            if (pending.skill == SkillName.Healing && pending.harvest == HarvestKind.None) {
                // No patient means nothing is bandaged and nothing is said.
                if (targetSerial == 0) return true;
                ItemActionResult res = _sim.TryBandage(mob, targetSerial, pending.tool);
                // Any result other than Ok, TooFar or NotFound is worded by the mobile's state:
                // already bandaging, or a patient with no damage.
                conn.Send(new GameMessageMsg {
                    text = res switch {
                        ItemActionResult.Ok => "You begin applying the bandages.",
                        ItemActionResult.TooFar => "That is too far away.",
                        ItemActionResult.NotFound => "You have no bandages.",
                        _ => mob.IsBandaging ? "You are already applying bandages."
                            : "They are not damaged."
                    },
                    channel = (byte)ChatChannel.System });
                return true;
            }
            if (pending.harvest != HarvestKind.None) {
                // The harvest tool must still be worn or carried when the answer arrives, not only
                // when the cursor was armed.
                if (!_sim.Items.TryGetValue(pending.tool, out var held)
                    || (held.EquippedOn != mob.Serial && !_sim.IsCarriedBy(mob, held))) {
                    conn.Send(new GameMessageMsg {
                        text = "You are not carrying that tool.",
                        channel = (byte)ChatChannel.System });
                    return true;
                }
                // A corpse under a harvest tool's cursor is carved rather than harvested.
                if (itemSerial != 0 && _sim.Items.TryGetValue(itemSerial, out SimItem carcass)
                    && carcass.IsCorpse) {
                    _sim.TryCarve(mob, held, carcass);
                    return true;
                }
                // The spot is taken from a tile, else a clicked mobile's location, else a clicked
                // item's location. An answer with none of these does nothing.
                if (msg.hasTile) _sim.TryHarvest(mob, pending.harvest, msg.tileX, msg.tileY, held);
                else if (targetSerial != 0 && _sim.Mobiles.TryGetValue(targetSerial, out SimMobile who))
                    _sim.TryHarvest(mob, pending.harvest, who.Location.X, who.Location.Y, held);
                else if (itemSerial != 0 && _sim.Items.TryGetValue(itemSerial, out SimItem where))
                    _sim.TryHarvest(mob, pending.harvest, where.Location.X, where.Location.Y, held);
                return true;
            }
            // Provocation's second pick: the first creature is turned onto this one.
            if (pending.skill == SkillName.Provocation) {
                // Either creature can be missing, in which case null goes through to Provoke.
                _sim.Mobiles.TryGetValue(pending.firstPick, out SimMobile provoker);
                _sim.Mobiles.TryGetValue(targetSerial, out SimMobile provoked);
                _sim.Provoke(mob, provoker, provoked);
                return true;
            }
            // An item answer goes before a mobile answer.
            if (itemSerial != 0 && _sim.Items.TryGetValue(itemSerial, out SimItem target)) {
                // When an answer carries both an item and a mobile serial, the item is used.
                _sim.UseSkillOnItem(mob, pending.skill, target);
            } else if (targetSerial != 0 && _sim.Mobiles.TryGetValue(targetSerial, out SimMobile victim)) {
                _sim.UseSkillOn(mob, pending.skill, victim);
            } else {
                // Nothing the skill can act on: the refusal is named to the player.
                _sim.RefuseSkillTarget(mob, pending.skill);
            }
            return true;
        }

        /// <summary>
        /// One target answer serves every cursor. The order is admin, smelt, skill, container pick,
        /// carve, patrol, kill, and last the spell. A connection holding two pending tables has its
        /// answer taken by the earlier one.
        /// </summary>
        void OnSpellTarget(NetworkConnectionToClient conn, SpellTargetMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob == null) return;
            uint targetSerial = 0;
            // targetSerial stays 0 unless the net id names a spawned object with a NetworkMobile.
            // Item and tile answers therefore carry targetSerial 0.
            if (NetworkServer.spawned.TryGetValue(msg.targetNetId, out NetworkIdentity target)) {
                var view = target.GetComponent<NetworkMobile>();
                if (view != null) targetSerial = view.serial;
            }
            // One target answer serves every cursor: the pending tables decide what it was for,
            // checked in a fixed order, with spell targeting last.
            if (_adminTargetPending.Remove(conn.connectionId, out byte adminOp)) {
                HandleAdminTarget(conn, mob, adminOp, msg);
                return;
            }
            // Smelting: the answer is where the ore is smelted.
            if (_smeltPending.Remove(conn.connectionId, out uint oreSerial)) {
                // The smelt answer is passed through whole (item, tile flag and tile). Choosing a
                // forge is left to TrySmeltOn.
                conn.Send(new TargetCursorMsg { active = false });
                if (_sim.Items.TryGetValue(oreSerial, out SimItem ore))
                    _sim.TrySmeltOn(mob, ore, msg.itemSerial, msg.hasTile, msg.tileX, msg.tileY);
                return;
            }
            // ResolveSkillTarget returns false only when no skill target is pending, and then the
            // later tables are tried.
            if (ResolveSkillTarget(conn, mob, targetSerial, msg.itemSerial, msg))
                return;
            // A craft menu's container pick.
            if (_containerPending.Remove(conn.connectionId, out byte forSlot)) {
                // The cursor closes before the slot is written, and SetCraftSlot then rebuilds the
                // open menu.
                conn.Send(new TargetCursorMsg { active = false });
                // The output slot takes a deposit target; the material slot the picked
                // container's root, unless that is the player's own backpack.
                SimItem pack;
                // The Resource slot holds the material source. A pick that resolves to the player's
                // own backpack is stored as 0, the same as no choice.
                if ((CraftSlot)forSlot != CraftSlot.Resource)
                    pack = _sim.DepositTarget(mob, msg.itemSerial);
                else {
                    // For the material slot, the pick resolves to the root the simulation will
                    // draw from.
                    SimItem chosen = _sim.ResourceRoot(mob, msg.itemSerial);
                    pack = chosen != null && chosen.Serial != mob.BackpackSerial ? chosen : null;
                }
                // The open menu's tool serial, or 0 when no menu is tracked, in which case no
                // rebuild follows. An answer with no item clears the slot with no message.
                SetCraftSlot(conn, mob, (CraftSlot)forSlot, pack?.Serial ?? 0,
                    _craftOpen.TryGetValue(conn.connectionId, out var w) ? w.serial : 0);
                if (msg.itemSerial != 0 && pack == null)
                    conn.Send(new GameMessageMsg {
                        text = (CraftSlot)forSlot == CraftSlot.Resource
                            ? "You cannot take materials from that."
                            : "That is not somewhere you can put your work.",
                        channel = (byte)ChatChannel.System });
                return;
            }
            // The blade must still be on the player. Any item answer goes to TryCarve, and only a
            // non-item answer gets the skinning line here.
            if (_carvePending.Remove(conn.connectionId, out uint blade)) {
                conn.Send(new TargetCursorMsg { active = false });
                if (!_sim.Items.TryGetValue(blade, out SimItem knife)
                    || (knife.EquippedOn != mob.Serial
                        && !_sim.IsCarriedBy(mob, knife))) {
                    conn.Send(new GameMessageMsg {
                        text = "You are not carrying that.",
                        channel = (byte)ChatChannel.System });
                    return;
                }
                if (msg.itemSerial != 0 && _sim.Items.TryGetValue(msg.itemSerial, out SimItem corpse))
                    _sim.TryCarve(mob, knife, corpse);
                else conn.Send(new GameMessageMsg {
                    text = "You can only skin dead creatures.",
                    channel = (byte)ChatChannel.System });
                return;
            }
            // The patrol point comes from a tile, taking the owner's own height, or from a clicked
            // mobile's location. Anything else is refused.
            if (_petPatrolPending.Remove(conn.connectionId, out uint patrolFollower)) {
                conn.Send(new TargetCursorMsg { active = false });
                // A tile, else the location of the mobile that was clicked.
                Point3D where;
                if (msg.hasTile) where = new Point3D(msg.tileX, msg.tileY, mob.Location.Z);
                else if (targetSerial != 0 && _sim.Mobiles.TryGetValue(targetSerial, out SimMobile spot))
                    where = spot.Location;
                else {
                    conn.Send(new GameMessageMsg { text = "That is not a place to patrol.",
                        channel = (byte)ChatChannel.System });
                    return;
                }
                SimMobile patroller = NamedFollower(mob, patrolFollower);
                // n counts the followers that took the order: the simulation's count for all of
                // them, or 1 or 0 for one. A named follower no longer valid gets null here.
                int n = patrolFollower == 0
                    ? _sim.OrderFollowers(mob, FollowerOrder.Patrol, where)
                    : _sim.OrderFollower(patroller, FollowerOrder.Patrol, where) ? 1 : 0;
                conn.Send(new GameMessageMsg {
                    text = n == 0 ? "They ignore the command."
                        : patrolFollower == 0 ? $"Your followers move to patrol {where.X}, {where.Y}."
                        : $"{patroller.Name} moves to patrol {where.X}, {where.Y}.",
                    channel = (byte)ChatChannel.System });
                return;
            }
            // No prey gives n = 0 and the "ignore" line. The cursor closes after the order is
            // settled.
            if (_petKillPending.Remove(conn.connectionId, out uint killFollower)) {
                _sim.Mobiles.TryGetValue(targetSerial, out SimMobile prey);
                SimMobile killer = NamedFollower(mob, killFollower);
                int n = prey == null ? 0
                    : killFollower == 0 ? _sim.CommandFollowersKill(mob, prey)
                    : _sim.CommandFollowerKill(killer, prey) ? 1 : 0;
                conn.Send(new TargetCursorMsg { active = false });
                conn.Send(new GameMessageMsg {
                    text = n == 0 ? "They ignore the command."
                        : killFollower == 0 ? "Your followers move to attack."
                        : $"{killer.Name} moves to attack.",
                    channel = (byte)ChatChannel.System });
                return;
            }
            // With nothing else pending, the answer goes to the spell in progress, at the tile or
            // at targetSerial (0 when no mobile was hit).
            CastResult r = msg.hasTile
                ? _sim.TryTargetSpellAt(mob, msg.tileX, msg.tileY)
                : _sim.TryTargetSpell(mob, targetSerial);
            conn.Send(new TargetCursorMsg { active = false });   // targeting is over either way
            if (r != CastResult.Ok)
                conn.Send(new GameMessageMsg { text = CastFailure(r), channel = (byte)ChatChannel.System });
        }
        /// <summary>
        /// Skill targets are cleared alone and quietly. Otherwise every other table is cleared, and
        /// only when none was pending is the spell interrupted.
        /// </summary>
        void OnCancelTarget(NetworkConnectionToClient conn, CancelTargetMsg _) {
            SimMobile mob = MobileOf(conn);
            if (mob == null) return;
            if (_skillTargetPending.Remove(conn.connectionId)) {
                // Cancelling a skill pick says nothing.
                conn.Send(new TargetCursorMsg { active = false });
                return;
            }
            // The non-short-circuit | runs every Remove, so all of these tables are cleared even
            // when the first already held an entry.
            if (_petKillPending.Remove(conn.connectionId)
                | _petPatrolPending.Remove(conn.connectionId)
                | _containerPending.Remove(conn.connectionId)
                | _carvePending.Remove(conn.connectionId)
                | _smeltPending.Remove(conn.connectionId)
                | _adminTargetPending.Remove(conn.connectionId)) {
                conn.Send(new TargetCursorMsg { active = false });
                // No prompt: cancelling is not a failure.
                return;
            }
            // With no table pending, cancelling means abandoning the spell, and InterruptCast
            // raises the SpellInterrupted path.
            _sim.InterruptCast(mob);
            conn.Send(new TargetCursorMsg { active = false });
        }
        /// <summary>
        /// Stores the client's preference on the mobile. The simulation reads it when the caster
        /// moves.
        /// </summary>
        void OnSetCastOptions(NetworkConnectionToClient conn, SetCastOptionsMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob != null) mob.MoveCancelsCast = msg.moveCancelsCast;
        }
        /// <summary>
        /// Hides the cast bar, then opens a cursor whose harmful flag and context come from the
        /// spell's effect.
        /// </summary>
        void OnSpellAwaitingTarget(SimMobile caster, SpellInfo spell) {
            NetworkConnectionToClient conn = ConnectionOf(caster);
            if (conn == null) return;
            // The cast bar gives way to the target cursor.
            conn.Send(new CastBarMsg { active = false });
            conn.Send(new TargetCursorMsg {
                active = true, spellName = spell.Name,
                harmful = SpellTable.IsHarmfulEffect(spell.Effect),
                context = (byte)TargetContexts.OfSpell(ref spell)
            });
        }
        /// <summary>
        /// Maps each refusal to its player-facing line. Values not listed, including future ones,
        /// get the generic refusal.
        /// </summary>
        static string CastFailure(CastResult r) => r switch {
            CastResult.NoSpellbook => "You have no spellbook.",
            CastResult.NotInBook => "That spell is not in your book.",
            CastResult.NotEnoughMana => "You lack the mana for that.",
            CastResult.TooUnskilled => "That spell is beyond your skill.",
            CastResult.NoTarget => "There is nothing there to target.",
            CastResult.OutOfRange => "That is too far away.",
            CastResult.AlreadyCasting => "You are already casting.",
            CastResult.NotTargeting => "You are not targeting anything.",
            CastResult.NoReagents => "You lack the reagents for that spell.",
            CastResult.NotImplemented => "That magic is beyond this world for now.",
            CastResult.CannotSee => "Target cannot be seen.",
            CastResult.Blocked => "That location is blocked.",
            CastResult.NotInTown => "That spell is not permitted in town.",
            _ => "You cannot cast that."
        };
        /// <summary>
        /// Chat can be null when no ChatServer is on this object, and then the words are skipped.
        /// The cast bar only goes to a connected caster.
        /// </summary>
        void OnSpellStarted(SimMobile caster, SpellInfo spell) {
            // The spell's words are spoken aloud to those nearby.
            Chat?.Broadcast(caster, ChatChannel.Emote, spell.Words, true);
            NetworkConnectionToClient conn = ConnectionOf(caster);
            if (conn == null) return;
            conn.Send(new CastBarMsg {
                active = true, seconds = (float)spell.CastSeconds, spellName = spell.Name
            });
        }
        /// <summary>
        /// Only a connected caster gets the bar closed. Nothing else is sent.
        /// </summary>
        void OnSpellInterrupted(SimMobile caster) {
            ConnectionOf(caster)?.Send(new CastBarMsg { active = false });
        }
        /// An area spell's effect on one victim: the spell's graphic from the caster to that
        /// victim, without sound.
        void OnAreaSpellHit(SimMobile caster, SimMobile victim, SpellId spell, int damage) {
            // A spell with no registered visual, or one whose graphic is 0, sends nothing. The
            // damage value does not go out.
            SpellVisual visual = default;
            SpellVisuals.TryGet(spell, ref visual);
            if (visual.Graphic == 0) return;
            var from = caster.Location;
            var to = victim.Location;
            NetworkServer.SendToReady(new SpellEffectMsg {
                graphic = visual.Graphic, kind = (byte)visual.Kind, sound = 0,
                fromX = from.X, fromY = from.Y, fromZ = from.Z,
                toX = to.X, toY = to.Y, toZ = to.Z
            });
        }

        /// Everyone ready sees the effect and hears the sound, sent from the caster to the
        /// target. A fizzle shows the fizzle graphic and sound at the caster. The caster's cast
        /// bar closes and a line says how the spell went.
        void OnSpellResolved(SimMobile caster, SimMobile target, SpellId spell,
                             int effect, bool fizzled) {
            // Example: a fizzle sends the fizzle graphic and sound from the caster to the caster's
            // own tile. A Poison that lands keeps its sound and sends graphic 0. A resolve with
            // neither a graphic nor a sound sends no effect.
            SpellInfo info = default;
            SpellTable.TryGet(spell, out info);
            // A poison that lands plays its sound without a graphic.
            bool sameTile = !fizzled && info.Effect == SpellEffect.Poison;
            var from = caster.Location;
            // A missing target or a fizzle puts the effect's end point on the caster.
            var to = !fizzled && target != null ? target.Location : caster.Location;
            SpellVisual visual = default;
            SpellVisuals.TryGet(spell, ref visual);
            ushort graphic = fizzled ? (ushort)0x3735 : visual.Graphic;
            byte kind = fizzled ? (byte)EffectKind.LocationToLocation : (byte)visual.Kind;
            ushort sound = fizzled ? (ushort)0x5C : SpellTable.SoundOf(spell);
            if (sameTile) graphic = 0;
            if (graphic != 0 || sound != 0)
                NetworkServer.SendToReady(new SpellEffectMsg {
                    graphic = graphic, kind = kind, sound = sound,
                    fromX = from.X, fromY = from.Y, fromZ = from.Z,
                    toX = to.X, toY = to.Y, toZ = to.Z
                });
            NetworkConnectionToClient mine = ConnectionOf(caster);
            if (mine == null) return;
            mine.Send(new CastBarMsg { active = false });
            // The self flag goes to ResultSentence when the graphic was not blanked for a landed
            // Poison and the target is none or the caster.
            string line = fizzled ? $"fails to cast {info.Name}."
                : SpellTable.ResultSentence(info, Name(target),
                    !sameTile && (target == null || target == caster), effect);
            mine.Send(new GameMessageMsg { text = line, channel = (byte)ChatChannel.Emote,
                speaker = Name(caster) });
        }
        /// <summary>
        /// A null mobile reads "nothing" and a nameless one "something", so receipts and emotes
        /// always have a word.
        /// </summary>
        static string Name(SimMobile mobile) =>
            mobile != null
                ? (string.IsNullOrEmpty(mobile.Name) ? "something" : mobile.Name)
                : "nothing";

        /// <summary>
        /// GetComponent runs until a ChatServer is found and is cached after that. Unity's
        /// overloaded null test also treats a destroyed component as missing.
        /// </summary>
        ChatServer Chat => _chat != null ? _chat : (_chat = GetComponent<ChatServer>());
        ChatServer _chat;

        /// The spellbook list: every spell known across all of the player's spellbooks.
        public void SendSpellbook(NetworkConnectionToClient conn, SimMobile mob) {
            // The sorted set merges and orders spell ids across books. Example: books {1, 5} and
            // {5, 9} give [1, 5, 9]. hasBook depends on owning a book, even an empty one.
            var books = _sim.AllSpellbooks(mob);
            var union = new SortedSet<byte>();
            foreach (SimItem book in books)
                if (book.Spells != null)
                    foreach (SpellId id in book.Spells) union.Add((byte)id);
            byte[] spells = new byte[union.Count];
            union.CopyTo(spells);
            conn.Send(new SpellbookMsg { hasBook = books.Count > 0, spells = spells });
        }
        /// <summary>
        /// A simulation notice goes to its subject's connection as a system line. An offline
        /// subject gets nothing.
        /// </summary>
        void OnNotified(SimMobile who, string text) {
            ConnectionOf(who)?.Send(new GameMessageMsg { text = text,
                channel = (byte)ChatChannel.System });
        }
        /// <summary>
        /// Zero healed still gets a line, worded as bandages that barely help.
        /// </summary>
        void OnBandageFinished(SimMobile healer, SimMobile target, int healed) {
            NetworkConnectionToClient conn = ConnectionOf(healer);
            if (conn == null) return;
            // Sent as an emote spoken by the healer.
            conn.Send(new GameMessageMsg {
                text = healed > 0 ? $"bandages {Name(target)} for {healed} damage."
                    : $"applies bandages to {Name(target)}, but they barely help.",
                channel = (byte)ChatChannel.Emote, speaker = Name(healer)
            });
        }
        /// <summary>
        /// The value is formatted to one decimal, so 72.46 reads as 72.5.
        /// </summary>
        void OnSkillGained(SimMobile mobile, SkillName skill, double value) {
            // A system line naming the skill and its new value.
            ConnectionOf(mobile)?.Send(new GameMessageMsg {
                text = $"Your skill in {SkillNames.Display(skill)} has improved to " +
                    $"{value:0.0}.", channel = (byte)ChatChannel.System,
                speaker = Name(mobile)
            });
        }
        void OnStatGained(SimMobile mobile, StatKind stat, int value) {
            // A system line naming the stat and its new value, as for a skill.
            string name = stat switch { StatKind.Str => "strength", StatKind.Dex => "dexterity", _ => "intelligence" };
            ConnectionOf(mobile)?.Send(new GameMessageMsg {
                text = $"Your {name} has increased to {value}.", channel = (byte)ChatChannel.System,
                speaker = Name(mobile)
            });
        }
        /// <summary>
        /// Scans every connection and compares its player's serial, so each lookup costs one pass
        /// over the connections. Connections without a player identity are skipped.
        /// </summary>
        NetworkConnectionToClient ConnectionOf(SimMobile mobile) {
            foreach (var conn in NetworkServer.connections.Values)
                if (conn.identity != null
                    && conn.identity.GetComponent<NetworkMobile>()?.serial == mobile.Serial)
                    return conn;
            return null;
        }
        /// Equipment, stat and health changes all redraw the same sheet.
        void OnSheetChanged(SimMobile mob) {
            // A connection is found through the open-container table, which OnItemsReady fills,
            // and the scan stops at the first match.
            foreach (var pair in _openContainers)
                if (MobileOf(pair.Key)?.Serial == mob.Serial) {
                    SendSheet(pair.Key, mob);
                    break;
                }
        }
        /// The buff bar: active magic effects with the seconds they have left, plus poison
        /// and paralysis.
        void SendBuffs(NetworkConnectionToClient conn, SimMobile mob) {
            // Magic effects show their remaining seconds, clamped at 0. An unnamed effect is
            // labeled by its kind. Poison and paralysis are added as extra rows.
            var buffs = new List<BuffData>();
            foreach (MagicEffect effect in mob.Effects)
                buffs.Add(new BuffData {
                    effect = (byte)effect.Kind,
                    seconds = (float)Math.Max(0, effect.Expires - _sim.Now),
                    name = string.IsNullOrEmpty(effect.Name) ? effect.Kind.ToString() : effect.Name
                });
            if (mob.PoisonLevel > 0)
                buffs.Add(new BuffData { effect = (byte)SpellEffect.Poison,
                    seconds = (float)Math.Max(0, mob.PoisonEnds - _sim.Now),
                    name = "Poisoned" });
            if (mob.ParalyzedUntil > _sim.Now)
                buffs.Add(new BuffData { effect = (byte)SpellEffect.Paralyze,
                    seconds = (float)(mob.ParalyzedUntil - _sim.Now),
                    name = "Paralyzed" });
            conn.Send(new BuffBarMsg { buffs = buffs.ToArray() });
        }
        /// <summary>
        /// The buff bar goes out first, then equipment, all skills with their locks, stats, carried
        /// weight and the connection's access level. Worn serials with no item are left out.
        /// </summary>
        public void SendSheet(NetworkConnectionToClient conn, SimMobile mob) {
            // Every sheet refreshes the buff bar too.
            SendBuffs(conn, mob);
            var worn = new List<EquippedItemData>();
            foreach (var pair in mob.Equipment) {
                if (_sim.Items.TryGetValue(pair.Value, out SimItem item))
                    worn.Add(new EquippedItemData {
                        serial = item.Serial, graphic = item.Graphic, hue = item.Hue,
                        layer = (byte)pair.Key, name = item.Name ?? "",
                        exceptional = item.Exceptional, blessed = item.Blessed,
                        crafter = item.Crafter ?? ""
                    });
            }
            var skills = new List<SkillData>();
            foreach (SkillName skill in SkillNames.All)
                skills.Add(new SkillData {
                    skill = (byte)skill, value = (float)mob.GetSkill(skill),
                    skillLock = (byte)mob.GetSkillLock(skill)
                });
            conn.Send(new CharacterSheetMsg {
                name = mob.Name ?? "", str = mob.Str, dex = mob.Dex, intel = mob.Int,
                hits = mob.Hits, hitsMax = mob.HitsMax, stam = mob.Stam,
                stamMax = mob.StamMax, mana = mob.Mana, manaMax = mob.ManaMax,
                weight = _sim.CarriedWeight(mob), weightMax = mob.MaxWeight,
                equipment = worn.ToArray(), skills = skills.ToArray(),
                accessLevel = (byte)Access.Of(conn)
            });
        }
        /// The shopkeeper for a netId the client named, or null.
        SimMobile VendorOf(uint netId) {
            // Returns null unless the net id is spawned, carries a NetworkMobile, maps to a
            // simulation mobile and that mobile has a vendor kind.
            if (!NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity target)
                || target == null) return null;
            NetworkMobile npc = target.GetComponent<NetworkMobile>();
            return npc != null && _sim.Mobiles.TryGetValue(npc.serial, out SimMobile mob)
                && mob.Vendor != WorldSim.VendorKind.None ? mob : null;
        }
        void OnOpenShop(NetworkConnectionToClient conn, OpenShopMsg msg) {
            SimMobile buyer = MobileOf(conn);
            SimMobile vendor = VendorOf(msg.vendorNetId);
            if (buyer == null || vendor == null) return;
            // Distance is checked on open only. Buy and sell requests go straight to the
            // simulation.
            if (WorldSim.Distance(buyer.Location, vendor.Location) > WorldSim.VendorRange) {
                conn.Send(new ItemActionFailedMsg {
                    reason = (byte)ItemActionResult.TooFar });
                return;
            }
            SendShop(conn, buyer, vendor, msg.vendorNetId);
        }
        /// The vendor's goods with prices, remaining stock and buyback, plus the buyer's gold
        /// and the restock countdown.
        void SendShop(NetworkConnectionToClient conn, SimMobile buyer, SimMobile vendor,
            uint netId) {
            // Row i here matches the index Buy takes. available comes from the vendor's own stock,
            // and buyback from the kind-wide table.
            IReadOnlyList<VendorGood> stock = WorldSim.StockFor(vendor.Vendor);
            var goods = new VendorGoodData[stock.Count];
            for (int i = 0; i < stock.Count; i++)
                goods[i] = new VendorGoodData {
                    graphic = stock[i].Graphic, name = stock[i].Name,
                    price = stock[i].Price,
                    available = _sim.RemainingOf(vendor, i),
                    buyback = WorldSim.BuybackOf(vendor.Vendor, stock[i].Graphic)
                };
            // The restock countdown is truncated to whole seconds, so 59.9 shows as 59.
            conn.Send(new ShopContentsMsg {
                vendorNetId = netId,
                vendorName = vendor.Name ?? "a shopkeeper",
                gold = _sim.GoldCarried(buyer),
                restockSeconds = (int)_sim.RestockCountdown(vendor),
                goods = goods
            });
        }
        /// The sale line the vendor announces after a purchase or a sale.
        static string ReceiptLine(string verb, string what, int count, string preposition,
            string who, int gold)
            => count <= 1 ? $"{verb} {what} {preposition} {who} for {gold} gold."
                : $"{verb} {what} x{count} {preposition} {who} for {gold} gold.";
        /// <summary>
        /// The receipt is said by the vendor. One item reads "sold a bow to Name for 30 gold.", and
        /// twenty read "sold arrows x20 to Name for 60 gold." The shop is resent after success or
        /// failure.
        /// </summary>
        void OnBuyItem(NetworkConnectionToClient conn, BuyItemMsg msg) {
            SimMobile buyer = MobileOf(conn);
            SimMobile vendor = VendorOf(msg.vendorNetId);
            if (buyer == null || vendor == null) return;
            // A quantity of 0 or less is raised to 1.
            ItemActionResult result = _sim.Buy(buyer, vendor, msg.index, Math.Max(1, msg.quantity),
                out int bought, out int paid);
            if (result != ItemActionResult.Ok) {
                conn.Send(new ItemActionFailedMsg { reason = (byte)result });
            } else {
                // The index is checked again, so an index Buy accepted but the table lacks reads
                // as "goods".
                IReadOnlyList<VendorGood> stock = WorldSim.StockFor(vendor.Vendor);
                string what = msg.index >= 0 && msg.index < stock.Count
                    ? stock[msg.index].Name : "goods";
                Chat?.Broadcast(vendor, ChatChannel.System,
                    ReceiptLine("sold", what, bought, "to", buyer.Name, paid), false);
            }
            SendShop(conn, buyer, vendor, msg.vendorNetId);   // restock + gold follow the buy
        }
        /// <summary>
        /// Each line is sold on its own, and earlier lines stay sold when a later one fails. taken
        /// and gold are overwritten per line and only feed that line's receipt.
        /// </summary>
        void OnSellItems(NetworkConnectionToClient conn, SellItemsMsg msg) {
            SimMobile seller = MobileOf(conn);
            SimMobile vendor = VendorOf(msg.vendorNetId);
            if (seller == null || vendor == null || msg.lines == null) return;
            bool failureReported = false;
            int taken = 0, gold = 0;
            foreach (SellLineData line in msg.lines) {
                // The name is read before Sell, because a sold stack may no longer be in Items
                // afterwards.
                string what = _sim.Items.TryGetValue(line.serial, out SimItem candidate)
                    ? WorldSim.GoodNameOf(vendor.Vendor, candidate.Graphic)
                        ?? candidate.Name ?? "goods" : "goods";
                // Taken and gold come back as out values and are used for this line's receipt.
                ItemActionResult r = _sim.Sell(seller, vendor, line.serial, (int)line.quantity, out taken, out gold);
                if (r == ItemActionResult.Ok)
                    Chat?.Broadcast(vendor, ChatChannel.System,
                        ReceiptLine("bought", what, taken, "from", seller.Name, gold), false);
                else if (!failureReported) {
                    // Only the first failing line is reported.
                    conn.Send(new ItemActionFailedMsg { serial = line.serial, reason = (byte)r });
                    failureReported = true;
                }
            }
            SendShop(conn, seller, vendor, msg.vendorNetId);
        }

        void OnStowItem(NetworkConnectionToClient conn, StowItemMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob == null) return;
            // The requested amount is passed on, and its meaning is left to TryStow. Only failures
            // are reported.
            ItemActionResult r = _sim.TryStow(mob, msg.serial, (int)msg.amount);
            if (r != ItemActionResult.Ok)
                conn.Send(new ItemActionFailedMsg { serial = msg.serial, reason = (byte)r });
        }

        /// <summary>
        /// Success is silent. The client sees the move through the container and world item events.
        /// </summary>
        void OnPickUpRequest(NetworkConnectionToClient conn, PickUpRequestMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob == null) return;
            Report(conn, msg.serial, _sim.TryPickUp(mob, msg.serial));
        }

        void OnMoveItem(NetworkConnectionToClient conn, MoveItemMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob == null) return;
            // intoContainer drops into a container with no position. Otherwise the item is placed
            // at the given grid spot in the named container.
            Report(conn, msg.serial, msg.intoContainer
                ? _sim.TryDropInto(mob, msg.serial, msg.containerSerial, (int)msg.amount)
                : _sim.TryMoveItem(mob, msg.serial, msg.containerSerial,
                    (int)msg.cx, (int)msg.cy, (int)msg.amount));
        }

        void OnDropItemAt(NetworkConnectionToClient conn, DropItemAtMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob == null) return;
            // Only a blessed item with the client's destroy flag set takes this path. Anything
            // else is a normal ground drop.
            if (msg.destroyBlessed && _sim.Items.TryGetValue(msg.serial, out SimItem culprit)
                && culprit.Blessed) {
                // Destroying a blessed item is allowed but logged.
                ushort gfx = culprit.Graphic;
                // Graphic, amount and name are copied before destruction, since the item is gone
                // afterwards. The log entry is written only when destruction succeeded and a
                // repository exists.
                ushort amt = culprit.Amount;
                string nm = culprit.Name ?? "";
                if (_sim.DestroyCarriedItem(mob, culprit))
                    UONetworkManager.Repository?.LogDestroyedBlessed(mob.Name ?? "",
                        msg.serial, gfx, amt, nm);
                return;
            }
            Report(conn, msg.serial, _sim.TryDropItemAt(mob, msg.serial, msg.x, msg.y,
                (int)msg.amount));
        }

        /// Trading: request, offers and accepts, then the exchange or a cancel. Every step is
        /// checked by the simulation.
        void OnTradeRequest(NetworkConnectionToClient conn, TradeRequestMsg msg) {
            // Resolves the partner by net id to a simulation mobile. Whether a trade may start is
            // left to StartTrade, and state flows back through PushTradeState.
            SimMobile mob = MobileOf(conn);
            if (mob == null || !NetworkServer.spawned.TryGetValue(msg.targetNetId, out NetworkIdentity target)
                || target == null) return;
            NetworkMobile partner = target.GetComponent<NetworkMobile>();
            if (partner == null || !_sim.Mobiles.TryGetValue(partner.serial, out SimMobile other))
                return;
            _sim.StartTrade(mob, other);
        }
        void OnTradeOffer(NetworkConnectionToClient conn, TradeOfferMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob == null || !_sim.Items.TryGetValue(msg.serial, out SimItem item)) return;
            // Counselor access or above sets the GM hold flag on the offer.
            bool gmHold = Access.Of(conn) >= AccessLevel.Counselor;
            _sim.TradeOffer(mob, item, gmHold);
        }
        void OnTradeRetract(NetworkConnectionToClient conn, TradeRetractMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob != null) _sim.TradeRetract(mob, msg.serial);
        }
        void OnTradeAccept(NetworkConnectionToClient conn, TradeAcceptMsg msg) {
            SimMobile mob = MobileOf(conn);
            if (mob != null) _sim.TradeSetAccept(mob, msg.accepted);
        }
        void OnTradeCancel(NetworkConnectionToClient conn, TradeCancelMsg _) {
            SimMobile mob = MobileOf(conn);
            if (mob != null) _sim.CancelTrade(mob, "The trade is cancelled.");
        }
        /// Each side's view: its own rows, the partner's rows, both accept marks and the names.
        void PushTradeState(TradeSession s) {
            // Each side gets its own view, so "mine" and "theirs" swap between the two messages.
            PushTradeSide(s, s.A);
            PushTradeSide(s, s.B);
        }
        /// <summary>
        /// An offered serial that no longer exists still gets a row with only its serial, so rows
        /// keep their positions.
        /// </summary>
        ContainerItemData ToTradeData(uint serial) {
            if (!_sim.Items.TryGetValue(serial, out SimItem item)) return new ContainerItemData { serial = serial };
            return new ContainerItemData {
                serial = item.Serial, graphic = item.Graphic, amount = item.Amount, hue = item.Hue,
                isContainer = item.IsContainer, name = item.Name ?? "",
                exceptional = item.Exceptional, blessed = item.Blessed, crafter = item.Crafter ?? ""
            };
        }
        /// <summary>
        /// Nothing is sent if either mobile is gone or the side has no connection.
        /// </summary>
        void PushTradeSide(TradeSession s, uint side) {
            if (!_sim.Mobiles.TryGetValue(side, out SimMobile mob)
                || !_sim.Mobiles.TryGetValue(s.PartnerOf(side), out SimMobile partner))
                return;
            NetworkConnectionToClient conn = ConnectionOf(mob);
            if (conn == null) return;
            var mine = new ContainerItemData[s.OfferOf(side).Count];
            for (int i = 0; i < mine.Length; i++) mine[i] = ToTradeData(s.OfferOf(side)[i]);
            var theirs = new ContainerItemData[s.OfferOf(s.PartnerOf(side)).Count];
            for (int i = 0; i < theirs.Length; i++) theirs[i] = ToTradeData(s.OfferOf(s.PartnerOf(side))[i]);
            conn.Send(new TradeStateMsg {
                active = true, partnerName = partner.Name ?? "",
                myAccept = s.AcceptOf(side), theirAccept = s.AcceptOf(s.PartnerOf(side)),
                mine = mine, theirs = theirs
            });
        }
        void PushTradeEnd(TradeSession s) {
            // Both sides get an inactive state with empty lists, which closes their trade windows.
            foreach (uint side in new[] { s.A, s.B })
                if (_sim.Mobiles.TryGetValue(side, out SimMobile mob)
                    && ConnectionOf(mob) is NetworkConnectionToClient conn)
                    conn.Send(new TradeStateMsg { active = false, partnerName = "",
                        mine = Array.Empty<ContainerItemData>(), theirs = Array.Empty<ContainerItemData>() });
        }

        /// A bank check the player confirmed cashing.
        void OnCashCheck(NetworkConnectionToClient conn, CashCheckMsg msg) {
            // Reached only from the client's confirmation of a CashCheckConfirmMsg. The worth is
            // checked again, since the check may have changed since the prompt.
            SimMobile mob = MobileOf(conn);
            if (mob != null && _sim.Items.TryGetValue(msg.serial, out SimItem check)
                && check.CheckWorth > 0)
                _sim.TryCashCheck(mob, check);
        }

        void OnSnoop(NetworkConnectionToClient conn, SnoopMsg msg) {
            // The cooldown is checked here before the skill runs. A successful snoop comes back
            // through the Snooped event, which opens the pack in OnSnooped.
            SimMobile mob = MobileOf(conn);
            if (mob == null || !NetworkServer.spawned.TryGetValue(msg.targetNetId, out NetworkIdentity target)
                || target == null) return;
            NetworkMobile view = target.GetComponent<NetworkMobile>();
            if (view == null || !_sim.Mobiles.TryGetValue(view.serial, out SimMobile victim)) return;
            // Snooping is a skill use, so it waits out the skill cooldown:
            if (_sim.Now < mob.NextSkillUse) {
                conn.Send(new GameMessageMsg { text = "You must wait a few moments to use another skill.",
                    channel = (byte)ChatChannel.System });
                return;
            }
            _sim.UseSkillOn(mob, SkillName.Snooping, victim);
        }

        /// <summary>
        /// Success sends nothing. A failure carries the serial, which may be 0 when a request named
        /// a layer.
        /// </summary>
        void Report(NetworkConnectionToClient conn, uint serial, ItemActionResult result) {
            if (result != ItemActionResult.Ok)
                conn.Send(new ItemActionFailedMsg { serial = serial, reason = (byte)result });
        }

        /// <summary>
        /// The player object must carry a NetworkMobile, since its serial is read with no null
        /// check. A serial not in the simulation gives null.
        /// </summary>
        SimMobile MobileOf(NetworkConnectionToClient conn) {
            if (conn.identity == null || _sim == null) return null;
            uint serial = conn.identity.GetComponent<NetworkMobile>().serial;
            return _sim.Mobiles.TryGetValue(serial, out SimMobile mob) ? mob : null;
        }
        /// <summary>
        /// A running trade is cancelled first so the partner is told. Then the connection's view
        /// tables are dropped.
        /// </summary>
        public void ServerDisconnect(NetworkConnectionToClient conn) {
            var leaving = MobileOf(conn);
            if (leaving != null && _sim.TradeOf(leaving.Serial) != null)
                _sim.CancelTrade(leaving, "The trade is cancelled.");
            _subscribed.Remove(conn);
            _lastSector.Remove(conn);
            _openContainers.Remove(conn);
            _snoopGrants.Remove(conn);
            _skillTargetPending.Remove(conn.connectionId);
            _craftSourceDirty.Remove(conn.connectionId);
        }
        /// <summary>
        /// Builds the wire form of a ground item. The looted, empty and notoriety fields only carry
        /// values for corpses and are 0 or false for anything else.
        /// </summary>
        WorldItemData ToData(SimItem item) => new WorldItemData {
            serial = item.Serial, graphic = item.Graphic, amount = item.Amount,
            hue = item.Hue, x = item.Location.X, y = item.Location.Y, z = item.Location.Z,
            name = item.Name ?? "",
            // Corpses carry a notoriety colour; other items none.
            notoriety = item.IsCorpse ? (byte)_sim.CorpseNotoriety(item) : (byte)0,
            isContainer = item.IsContainer,
            isCorpse = item.IsCorpse,
            looted = item.IsCorpse && item.Corpse.Looted,
            empty = item.IsCorpse && item.Contents.Count == 0,
            movable = item.Movable,
            exceptional = item.Exceptional,
            blessed = item.Blessed,
            crafter = item.Crafter ?? ""
        };
    }
}

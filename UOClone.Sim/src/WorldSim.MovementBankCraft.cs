/*
 * Rebuilds restored items into the world, resolves mobile movement, and runs bank, check, carving
 * and crafting actions against the shared item and mobile dictionaries. Restoration relies on
 * order: RestoreItem stores only each item's ParentSerial, so RelinkRestoredItems must run after
 * every item is restored to build the Contents lists. Movement enters through QueueMove or
 * EnqueueStep and is advanced by MovementTick, and every step funnels through TryMoveSliding into
 * TryMove, which owns the cooldown in NextMoveTime. Banking and crafting walk container trees by
 * serial, edit _items, and raise ContainerChanged so observers can resend contents.
 */
using System;
using System.Collections.Generic;
using UOClone.Shared;
using UOClone.UOData;

namespace UOClone.Sim;
public sealed partial class WorldSim
{
    /// <summary>
    /// Recreates one saved item under its original serial and places it in the world indexes.
    /// Contents are not linked here; only ParentSerial is stored, and RelinkRestoredItems later
    /// builds each container's Contents from it.
    /// </summary>
    public SimItem RestoreItem(uint serial, ushort graphic, ushort amount, uint parentSerial,
        Point3D loc, ushort cx, ushort cy, bool isContainer, string? name, CorpseData? corpse,
        uint equippedOn = 0, Layer layer = Layer.Invalid, List<SpellId>? spells = null)
    {
        var it = new SimItem(serial, graphic, amount)
        {
            ParentSerial = parentSerial, Location = loc, ContainerX = cx, ContainerY = cy,
            Name = name ?? "", Corpse = corpse, EquippedOn = equippedOn, Layer = layer,
            Spells = spells,
        };
        // A corpse is always a container; the explicit container flag is ignored for the
        // spellbook graphic, which then falls back to tiledata like any plain item.
        if (corpse != null || (isContainer && graphic != SpellTable.SpellbookGraphic)) it.MakeContainer();
        else MakeContainerIfTiledataSaysSo(it);
        // Indexing by serial overwrites any item already restored under the same serial.
        _items[serial] = it;
        // Only ground items go into the sector list keyed by their location; contained or equipped
        // items are reached through their parent.
        if (it.OnGround) SectorList(loc).Add(serial);
        // Every restored corpse is registered in both the decay set and the pending rebase set.
        if (corpse != null)
        {
            _decaying.Add(serial);
            _pendingRebase.Add(serial);
        }
        // Keeps fresh serials above every restored one: restoring 120 while _nextSerial is 100
        // raises it to 121, while restoring 50 leaves it at 100.
        _nextSerial = Math.Max(_nextSerial, serial + 1);
        return it;
    }

    /// <summary>
    /// Flags a container as carried so PurgeOrphanContainers never removes it, even when it is
    /// empty and has no parent. The serial is protected even when the item is not loaded; then
    /// nothing else happens.
    /// </summary>
    public void MarkAsCarriedContainer(uint serial)
    {
        _protectedContainers.Add(serial);
        if (!_items.TryGetValue(serial, out var item)) return;
        // Removal must use the old location before it is zeroed, because the sector list is chosen
        // by location.
        SectorList(item.Location).Remove(serial);
        item.Location = default;
        // Forces container behaviour regardless of what tiledata says about the graphic.
        item.MakeContainer();
    }

    /// <summary>
    /// Deletes empty, unparented, unequipped, unprotected non-corpse containers lying at X 0, Y 0,
    /// and returns how many were deleted.
    /// </summary>
    public int PurgeOrphanContainers()
    {
        // Serials are collected first because removing entries from _items while enumerating its
        // values would throw.
        var orphans = new List<uint>();
        foreach (var it in _items.Values)
            if (it.IsContainer && !it.IsCorpse && it.ParentSerial == 0 && !it.IsEquipped &&
                it.Contents.Count == 0 && !_protectedContainers.Contains(it.Serial) &&
                it.Location.X == 0 && it.Location.Y == 0)
                orphans.Add(it.Serial);
        foreach (uint serial in orphans)
        {
            // The item is taken out of the sector list for its location before it is dropped from
            // _items.
            SectorList(_items[serial].Location).Remove(serial);
            _items.Remove(serial);
        }
        return orphans.Count;
    }

    /// <summary>
    /// Rebuilds every container's Contents from the children's ParentSerial values, so it must run
    /// after all RestoreItem calls.
    /// </summary>
    public void RelinkRestoredItems()
    {
        // Contents are cleared first so a second run, or contents already present, cannot list a
        // child twice.
        foreach (var it in _items.Values)
            if (it.IsContainer) it.Contents.Clear();
        foreach (var it in _items.Values)
        {
            if (it.ParentSerial == 0) continue;
            if (_items.TryGetValue(it.ParentSerial, out var parent))
            {
                // A parent that a child names is made a container even when its graphic alone
                // would not make it one.
                parent.MakeContainer();
                parent.Contents.Add(it.Serial);
            }
            else it.ParentSerial = 0; // container missing — drop to ground
        }
        // an empty restored corpse must not linger: cap its decay time
        foreach (var it in _items.Values)
            if (it.Corpse != null && it.Contents.Count == 0)
                it.Corpse.DecayAt = Math.Min(it.Corpse.DecayAt, EmptyCorpseDecaySeconds);
    }

    /// <summary>
    /// Reports whether a living mobile other than the mover stands on the tile's X and Y within
    /// MeleeZReach of height, not inclusive. A mobile whose OwnerSerial is the mover's serial never
    /// counts, so a mover can walk onto its own followers.
    /// </summary>
    public bool OccupiedByOther(SimMobile mover, Point3D tile)
    {
        foreach (var other in _mobiles.Values)
            if (other.Serial != mover.Serial && !other.IsDead &&
                other.Location.X == tile.X && other.Location.Y == tile.Y &&
                Math.Abs(other.Location.Z - tile.Z) < MeleeZReach &&
                // follower exception: the mover's own pet is not an occupant
                (other.OwnerSerial == 0 || other.OwnerSerial != mover.Serial))
                return true;
        return false;
    }

    /// <summary>
    /// Drops only the stored intent; steps waiting in StepQueue are untouched.
    /// </summary>
    public void CancelPendingMove(SimMobile mobile) => mobile.HasPendingMove = false;

    private MoveResult TryMoveSliding(SimMobile mobile, Direction d, double now)
    {
        // when the straight step is blocked, try the ±1 neighbouring directions
        // before falling back to the straight step
        if (!WorldBlocked(mobile, d)) return TryMove(mobile, d, now);
        // Alternatives are tested with StepBlocked, which also counts bodies, while the straight
        // step above was judged by world blockers only.
        foreach (int off in SlideOffsets)
        {
            // Masking with 7 wraps the eight directions: a direction value of 7 plus 1 gives 0,
            // and 0 minus 1 gives -1 & 7 = 7.
            var alt = (Direction)(((int)d + off) & 7);
            if (!StepBlocked(mobile, alt)) return TryMove(mobile, alt, now);
        }
        // When every alternative is blocked, the straight step is still attempted so TryMove
        // reports the real result, such as Blocked, Turned or TooSoon.
        return TryMove(mobile, d, now);
    }

    // world says no: terrain/static step, or a field, door or item at the destination
    private bool WorldBlocked(SimMobile mobile, Direction d)
    {
        // A failed static step counts as blocked; dest only has meaning when CanStep succeeds.
        if (!WorldMap.CanStep(mobile.Location, d, out var dest)) return true;
        return DynamicBlocks(dest);
    }

    /// <summary>
    /// Fields, doors and ground items are tested at the destination CanStep computed, including its
    /// Z.
    /// </summary>
    private bool DynamicBlocks(Point3D dest) =>
        BlockedByField(dest) || DoorBlocks(dest) || ItemBlocksTile(dest);

    // an item on the destination tile blocks per its tiledata height and impassable flag
    public bool ItemBlocksTile(Point3D dest)
    {
        // Only the destination's sector is scanned; its entries are then filtered to ground items
        // on the exact X and Y.
        foreach (uint serial in WorldItemsInSector(SectorKey(dest.X, dest.Y)))
        {
            // Sector entries whose item is no longer in _items are skipped.
            if (!_items.TryGetValue(serial, out var item) || !item.OnGround ||
                item.Location.X != dest.X || item.Location.Y != dest.Y) continue;
            var data = WorldMap.TileData.Statics[item.Graphic];
            // The decision is handed to MoveBlockers with the tiledata impassable flag and height,
            // the item's Z and the destination Z.
            if (MoveBlockers.ItemBlocks(item.Graphic, item.IsContainer, item.IsCorpse,
                    (data.Flags & TileFlag.Impassable) != 0, item.Location.Z,
                    data.Height, dest.Z)) return true;
        }
        return false;
    }

    /// <summary>
    /// True for a non-corpse container whose graphic is flagged impassable in tiledata.
    /// </summary>
    private bool IsBlockingContainer(SimItem it) =>
        it.IsContainer && !it.IsCorpse && (WorldMap.TileData.Statics[it.Graphic].Flags & TileFlag.Impassable) != 0;

    /// <summary>
    /// Decides whether a sliding alternative is blocked, applying the world blockers and the same
    /// body rule as TryMove's shove.
    /// </summary>
    private bool StepBlocked(SimMobile mobile, Direction d)
    {
        if (WorldBlocked(mobile, d)) return true;
        // When WorldBlocked is false, CanStep has already succeeded, so this call only recomputes
        // dest.
        WorldMap.CanStep(mobile.Location, d, out var dest);
        // A body blocks only a living mover below full stamina; a dead mover, or one at full
        // stamina that TryMove lets shove, is not blocked.
        return OccupiedByOther(mobile, dest) && !mobile.IsDead && mobile.Stam < mobile.StamMax;
    }

    /// <summary>
    /// Raised by TickStepQueue once per dequeued step, carrying the step's tag and its result,
    /// whether the step succeeded or not.
    /// </summary>
    public event Action<SimMobile, int, MoveResult>? MoveResolved;
    public bool EnqueueStep(SimMobile mobile, Direction d, bool run, int tag, double now)
    {
        // At most five steps may wait; a full queue rejects the step and returns false so the
        // caller can refuse it.
        if (mobile.StepQueue.Count >= 5) return false;
        // The queue time becomes the step's earliest start and serves as its cadence origin in
        // TickStepQueue.
        mobile.StepQueue.Add(new QueuedStep(d, run, tag, now));
        return true;
    }

    /// <summary>
    /// Attempts an immediate step and, when it is only too early, stores it as the single pending
    /// intent that MovementTick retries. Turned and Blocked results leave HasPendingMove as it was.
    /// </summary>
    public MoveResult QueueMove(SimMobile mobile, Direction d, double now, bool running = true)
    {
        // always adopt the key's gait — it must govern the cooldown even with
        // nothing pending ahead
        mobile.Running = running;
        var result = TryMoveSliding(mobile, d, now);
        if (result == MoveResult.TooSoon)
        {
            // A newer too-early request replaces the stored direction and restarts its age.
            mobile.PendingDirection = d;
            mobile.PendingSince = now;
            mobile.HasPendingMove = true;
        }
        else if (result == MoveResult.Moved) mobile.HasPendingMove = false;
        return result;
    }

    /// <summary>
    /// Advances each mobile's queued steps or pending intent and returns the mobiles that changed
    /// tile. The returned list is the shared _movedBuffer, cleared at the start of the next call,
    /// so callers must use it before then.
    /// </summary>
    public IReadOnlyList<SimMobile> MovementTick(double now)
    {
        _movedBuffer.Clear();
        foreach (var mobile in _mobiles.Values)
        {
            if (mobile.StepQueue.Count > 0)
            {
                // A mobile with queued steps is driven only by its queue this tick; any pending
                // intent waits.
                TickStepQueue(mobile, now);
                continue;
            }
            if (!mobile.HasPendingMove) continue;
            // ageing guard: an intent must not wait forever
            if (now - mobile.PendingSince > MoveIntentLifetime)
            {
                mobile.HasPendingMove = false;
                continue;
            }
            // The 0.005 second slack lets a tick that lands up to 5 ms early still count as on
            // time.
            if (now < mobile.NextMoveTime - 0.005) continue;
            if (TryMoveSliding(mobile, mobile.PendingDirection, now) == MoveResult.Moved)
            {
                // step consumed: clear the intent
                mobile.HasPendingMove = false;
                _movedBuffer.Add(mobile);
            }
            // any other result drops the intent
            else mobile.HasPendingMove = false;
        }
        return _movedBuffer;
    }

    /// <summary>
    /// Runs at most one queued step per tick, first in, first out.
    /// </summary>
    private void TickStepQueue(SimMobile m, double now)
    {
        var step = m.StepQueue[0];
        // A step queued after the cooldown ended starts from its queue time: NextMoveTime 10.0 and
        // QueuedAt 10.3 give origin 10.3.
        double origin = Math.Max(m.NextMoveTime, step.QueuedAt);
        if (now < origin - 0.005) return;
        // The step is dequeued before it is tried, so a blocked or too-early step is spent either
        // way.
        m.StepQueue.RemoveAt(0);
        // The step's own gait is applied before the move so StepSecondsOf prices it correctly.
        m.Running = step.Run;
        var result = TryMoveSliding(m, step.Dir, now);
        if (result == MoveResult.Moved || result == MoveResult.Turned)
        {
            // keep the scheduled cadence: the step's duration counts from the
            // later of the queued origin and now − StepCatchUpSeconds
            double stepSeconds = m.NextMoveTime - now;
            // The step's duration is re-anchored to the later of the queued origin and now minus
            // StepCatchUpSeconds, so a late tick does not push the cadence back by the full
            // lateness. Example: origin 10.0, now 10.5, slack 0.4, stepSeconds 0.4 gives NextMoveTime
            // 10.1 + 0.4 = 10.5 rather than 10.9.
            m.NextMoveTime = Math.Max(origin, now - StepCatchUpSeconds) + stepSeconds;
            // Turns keep the cadence but are not reported as moves.
            if (result == MoveResult.Moved) _movedBuffer.Add(m);
        }
        else
        {
            // a failed step discards the entire queue; the cadence (NextMoveTime) stays
            m.StepQueue.Clear();
        }
        // Listeners get a result for every step taken off the queue.
        MoveResolved?.Invoke(m, step.Tag, result);
    }

    /// <summary>
    /// Applies one step request in a fixed order: casting, paralysis, cooldown, facing, static and
    /// dynamic blockers, bodies, then the move and its side effects. Only a Moved result changes
    /// Location.
    /// </summary>
    public MoveResult TryMove(SimMobile mobile, Direction d, double now)
    {
        if (mobile.IsCasting)
        {
            // A mobile whose cast is not cancelled by moving stays put; otherwise the cast is
            // interrupted even when the step then fails a later check.
            if (!mobile.MoveCancelsCast) return MoveResult.Blocked;
            InterruptCast(mobile);
        }
        if (IsParalyzed(mobile)) return MoveResult.Blocked;
        // Uses the same 0.005 second tolerance as the tick loop, so ticks a few ms early still
        // pass.
        if (now < mobile.NextMoveTime - 0.005) return MoveResult.TooSoon;

        // Changing facing costs a short 0.08 second delay instead of a step; the next request in
        // the same direction can then move.
        if (mobile.Facing != d)
        {
            mobile.Facing = d;
            mobile.NextMoveTime = now + 0.08;
            return MoveResult.Turned;
        }

        // world blockers — terrain, statics, fields, doors, items — always block
        if (!WorldMap.CanStep(mobile.Location, d, out var dest)) return MoveResult.Blocked;
        if (DynamicBlocks(dest)) return MoveResult.Blocked;
        // shoving past another body needs full stamina and costs 10
        if (OccupiedByOther(mobile, dest) && !mobile.IsDead)
        {
            // Only a mover at exactly full stamina may shove: with StamMax 100, Stam 100 passes
            // and drops to 90, while Stam 99 is blocked.
            if (mobile.Stam < mobile.StamMax) return MoveResult.Blocked;
            mobile.Stam -= 10;
            StatsChanged?.Invoke(mobile);
        }
        // The side-effect hooks run after Location is updated, so they see the new tile.
        mobile.Location = dest;
        mobile.LastStepTime = now;
        BreakMeditation(mobile);
        StealthStep(mobile);
        GuardsOnTownStep(mobile);
        // The cooldown is set last, from the gait and mount state in effect after the step.
        mobile.NextMoveTime = now + StepSecondsOf(mobile);
        return MoveResult.Moved;
    }

    // pets ignore their own speed scale and move at mounted pace while their owner rides
    public double StepSecondsOf(SimMobile mobile)
    {
        // A nonzero OwnerSerial marks a pet, whose SpeedScale is replaced by 1, so a pet with
        // scale 1.5 still moves at the base step time.
        bool isPet = mobile.OwnerSerial != 0;
        double riderScale = isPet ? 1 : mobile.SpeedScale;
        // A pet counts as mounted when its owner, looked up by OwnerSerial, is mounted, even when
        // the pet itself is not.
        bool mounted = IsMounted(mobile) ||
            (isPet && _mobiles.TryGetValue(mobile.OwnerSerial, out var owner) && IsMounted(owner));
        return MoveConstants.StepSecondsFor(mobile.Running, mounted) * riderScale;
    }

    /// <summary>
    /// Checks only static and dynamic blockers for a step from any point, ignoring bodies, casting,
    /// paralysis and cooldown, which suits path planning.
    /// </summary>
    public bool CanPathStep(Point3D from, Direction d, out Point3D dest)
    {
        if (!WorldMap.CanStep(from, d, out dest)) return false;
        return !DynamicBlocks(dest);
    }

    // only an item the owner carries or wears can be destroyed
    public bool DestroyCarriedItem(SimMobile owner, SimItem item)
    {
        // Rejects null arguments and items that are neither among the owner's carried items nor
        // equipped directly on the owner.
        if (item == null || owner == null || (!IsCarriedBy(owner, item) && item.EquippedOn != owner.Serial)) return false;
        // The backpack is looked up before Detach so its ContainerChanged can be raised
        // afterwards.
        var backpack = BackpackOf(owner);
        Detach(item);
        // Only the direct contents of a destroyed container are deleted along with it.
        if (item.IsContainer)
            foreach (uint serial in item.Contents) { _items.Remove(serial); _backpackOwners.Remove(serial); }
        _items.Remove(item.Serial);
        _backpackOwners.Remove(item.Serial);
        if (backpack != null) ContainerChanged?.Invoke(backpack);
        Notify(owner, DescribeItem(item) + " crumbles to dust.");
        return true;
    }

    // flips movability; returns true when the item is now locked down
    public bool ToggleLockdown(SimItem item)
    {
        // Only ground items are rebroadcast; a toggle on a carried item raises no event.
        item.Movable = !item.Movable;
        if (item.OnGround) WorldItemChanged?.Invoke(item);
        return !item.Movable;
    }

    /// <summary>
    /// Copies an item into the owner's backpack, refusing corpses, doors, temporary and equipped
    /// items; null inputs give null.
    /// </summary>
    public SimItem? DuplicateItem(SimMobile owner, SimItem original)
    {
        if (owner == null || original == null) return null;
        if (original.IsCorpse || original.IsDoor || original.Temporary || original.IsEquipped) return null;
        return CloneInto(BackpackOf(owner), original);
    }

    /// <summary>
    /// Recursively spawns a copy of original in container and carries over the listed properties;
    /// contents are rebuilt by cloning each held item into the new copy.
    /// </summary>
    private SimItem CloneInto(SimItem container, SimItem original)
    {
        var copy = SpawnItemInContainer(container, original.Graphic, original.Amount);
        copy.Hue = original.Hue;
        copy.Name = original.Name;
        copy.Exceptional = original.Exceptional;
        copy.Crafter = original.Crafter;
        copy.UsesRemaining = original.UsesRemaining;
        copy.TeachesSpell = original.TeachesSpell;
        copy.PoisonCharges = original.PoisonCharges;
        copy.Locked = original.Locked;
        // The spell list gets its own List, so later edits to one book do not change the other.
        if (original.IsSpellbook) copy.Spells = new List<SpellId>(original.Spells);
        if (original.IsContainer)
        {
            copy.MakeContainer();
            // ToArray snapshots the contents, so items spawned during the loop cannot alter the
            // list being walked.
            foreach (uint serial in original.Contents.ToArray())
            {
                // Held corpses, doors and temporary items are left out of the copy, matching
                // DuplicateItem's refusals.
                if (!_items.TryGetValue(serial, out var held) || held.IsCorpse || held.IsDoor || held.Temporary) continue;
                CloneInto(copy, held);
            }
        }
        return copy;
    }

    /// <summary>
    /// Returns the mobile's bank box, creating one on first use; NPCs never get one.
    /// </summary>
    public SimItem? BankBoxOf(SimMobile mobile)
    {
        if (mobile.IsNpc) return null;
        // A stored BankSerial that no longer resolves is replaced by a new box.
        if (mobile.BankSerial != 0 && _items.TryGetValue(mobile.BankSerial, out var found)) return found;
        // The new box is equipped on the bank layer and immovable, and joins no sector list
        // because it has no ground location.
        var box = new SimItem(_nextSerial++, BankBoxGraphic, 1)
        {
            Name = "a bank box", EquippedOn = mobile.Serial, Layer = Layer.Bank, Movable = false
        };
        box.MakeContainer();
        _items[box.Serial] = box;
        mobile.BankSerial = box.Serial;
        return box;
    }

    /// <summary>
    /// True when any living banker is within BankerRange, inclusive, as measured by Distance.
    /// </summary>
    public bool BankerNearby(SimMobile mobile)
    {
        foreach (var mob in _mobiles.Values)
            if (mob.IsBanker && !mob.IsDead && Distance(mob.Location, mobile.Location) <= BankerRange) return true;
        return false;
    }

    // criminals are refused at the bank: one voice for balance, deposit, and withdraw
    private bool BankerRefusesCriminal(SimMobile m)
    {
        // Only Criminal notoriety at the current time is refused; the notice is sent here, so
        // callers just return.
        if (m.NotorietyAt(Now) != Notoriety.Criminal) return false;
        Notify(m, "Thou art a criminal and cannot access thy bank box.");
        return true;
    }

    public int BankGoldOf(SimMobile m)
    {
        var box = BankBoxOf(m);
        // A null box, as for an NPC, reads as zero gold.
        return box == null ? 0 : CountGoldIn(box, 0);
    }

    private int CountGoldIn(SimItem container, int depth)
    {
        if (depth > 8) return 0; // cycle guard
        int total = 0;
        foreach (uint serial in container.Contents)
        {
            if (!_items.TryGetValue(serial, out var held)) continue;
            // A gold pile is matched by graphic alone and is never searched as a container.
            if (held.Graphic == GoldGraphic) total += held.Amount;
            else if (held.IsContainer) total += CountGoldIn(held, depth + 1);
        }
        return total;
    }

    /// <summary>
    /// Removes gold all or nothing, because the total is checked first and a short balance removes
    /// nothing. CountGoldIn and TakeGoldStep share the depth limit of 8, so gold the check counted
    /// is gold the removal can reach.
    /// </summary>
    private bool TakeGoldFrom(SimItem container, int amount)
    {
        if (CountGoldIn(container, 0) < amount) return false;
        // Piles are taken in Contents order, descending into sub-containers as they come: a 300
        // pile followed by a pouch holding 200, with amount 400, deletes the 300 pile and cuts the
        // pouch pile to 100.
        TakeGoldStep(container, ref amount, 0);
        // Only the top container raises ContainerChanged.
        ContainerChanged?.Invoke(container);
        return true;
    }

    private void TakeGoldStep(SimItem container, ref int amount, int depth)
    {
        if (depth > 8 || amount <= 0) return;
        _goldBuffer.Clear();
        // Contents are copied because removing a pile edits the list being walked; the buffer is
        // shared, so a nested call refills it and the loop walks its own snapshot.
        _goldBuffer.AddRange(container.Contents);
        foreach (uint serial in _goldBuffer.ToArray())
        {
            if (amount <= 0) return;
            if (!_items.TryGetValue(serial, out var held)) continue;
            if (held.Graphic == GoldGraphic)
            {
                int take = Math.Min(amount, held.Amount);
                amount -= take;
                // A fully emptied pile is deleted from the world; a partial take is below the
                // pile's amount, so the ushort cast fits.
                if (take >= held.Amount) { Detach(held); _items.Remove(held.Serial); _backpackOwners.Remove(held.Serial); }
                else held.Amount -= (ushort)take;
            }
            else if (held.IsContainer) TakeGoldStep(held, ref amount, depth + 1);
        }
    }

    /// <summary>
    /// Banking actions return false only when no banker is near, so the caller can treat the
    /// request as not handled; every banker reply, refusals included, returns true.
    /// </summary>
    public bool TryBankBalance(SimMobile m)
    {
        if (!BankerNearby(m)) return false;
        if (BankerRefusesCriminal(m)) return true;
        Notify(m, $"Thy current bank balance is {BankGoldOf(m):N0} gold.");
        return true;
    }

    public bool TryWriteCheck(SimMobile m, int amount)
    {
        if (!BankerNearby(m)) return false;
        if (BankerRefusesCriminal(m)) return true;
        // Accepted range is CheckMin to CheckMax gold inclusive.
        if (amount < CheckMin || amount > CheckMax)
        {
            Notify(m, $"A check must be written for {CheckMin:N0} to {CheckMax:N0} gold.");
            return true;
        }
        var box = BankBoxOf(m);
        // The range is checked before gold is taken, so an invalid amount costs nothing.
        if (!TakeGoldFrom(box, amount))
        {
            Notify(m, "Ah, art thou trying to fool me? Thou hast not so much gold!");
            return true;
        }
        // The check is spawned in the bank box itself and carries its value in CheckWorth; its
        // name shows the same amount.
        var check = SpawnItemInContainer(box, BankCheckGraphic, 1);
        check.CheckWorth = amount;
        check.Name = $"a bank check for {amount:N0} gold";
        ContainerChanged?.Invoke(box);
        Notify(m, $"Into thy bank box I have placed a check in the amount of {amount:N0} gold.");
        return true;
    }

    public bool TryWithdraw(SimMobile m, int amount)
    {
        if (!BankerNearby(m)) return false;
        if (BankerRefusesCriminal(m)) return true;
        // A zero or negative amount is accepted silently, with no message.
        if (amount <= 0) return true;
        if (amount > WithdrawMax)
        {
            Notify(m, $"Thou canst not withdraw more than {WithdrawMax:N0} gold at a time.");
            return true;
        }
        var box = BankBoxOf(m);
        if (!TakeGoldFrom(box, amount))
        {
            Notify(m, "Ah, art thou trying to fool me? Thou hast not so much gold!");
            return true;
        }
        // The withdrawn gold goes to the mobile through GiveStacked, not back into the box.
        GiveStacked(m, GoldGraphic, (ushort)amount);
        Notify(m, $"Thou hast withdrawn {amount:N0} gold from thy account.");
        return true;
    }

    /// <summary>
    /// Walks up to 10 parent links from the check; a check in a pouch inside the bank box is found
    /// on the second link. A null check, a zero BankSerial or a broken chain give false.
    /// </summary>
    public bool CheckInBankOf(SimMobile m, SimItem? check)
    {
        uint parent = check?.ParentSerial ?? 0;
        for (int chain = 0; parent != 0 && chain < 10; chain++)
        {
            if (parent == m.BankSerial) return true;
            parent = _items.TryGetValue(parent, out var it) ? it.ParentSerial : 0;
        }
        return false;
    }

    public string CashCheckWarning(SimMobile m, SimItem? check)
    {
        // A null check is described as worth 0.
        int worth = check?.CheckWorth ?? 0;
        // Integer division: with GoldPerStone 50, a 5,075 gold check weighs 101 stones.
        int stones = worth / GoldPerStone;
        int carrying = CarriedWeight(m);
        int capacity = m.MaxWeight;
        // The test is strict: carrying 300 of 400 with 101 stones gives 401, which is over, while
        // exactly 400 is not.
        string overburden = carrying + stones > capacity ? " This WILL overburden you." : "";
        return $"Cash this check for {worth:N0} gold? The coin weighs " +
            $"{stones:N0} stones, and you carry {carrying:N0} of your " +
            $"{capacity:N0}.{overburden} Proceed?";
    }

    /// <summary>
    /// Turns a check lying in a reachable container into gold piles in that same container; null or
    /// worthless checks do nothing.
    /// </summary>
    public void TryCashCheck(SimMobile m, SimItem? check)
    {
        if (check == null || check.CheckWorth <= 0) return;
        if (!CanReach(m, check)) { Notify(m, "You cannot reach that."); return; }
        if (!_items.TryGetValue(check.ParentSerial, out var container) || !container.IsContainer)
        {
            Notify(m, "The check must lie in a container to be cashed.");
            return;
        }
        int worth = check.CheckWorth;
        // The check is removed before gold is created, and its CheckWorth is read again only for
        // the final message.
        Detach(check);
        _items.Remove(check.Serial);
        _backpackOwners.Remove(check.Serial);
        // Piles are capped at 60000 so each fits a ushort amount: a 150,000 check yields 60,000,
        // 60,000 and 30,000.
        const int MaxPileAmount = 60000;
        while (worth > 0)
        {
            var stack = (ushort)Math.Min(MaxPileAmount, worth);
            GiveStacked(container, GoldGraphic, stack);
            worth -= stack;
        }
        ContainerChanged?.Invoke(container);
        Notify(m, $"You cash the check for {check.CheckWorth:N0} gold.");
    }

    /// <summary>
    /// Carves a creature corpse once, spawning its table yield inside the corpse; a reach failure
    /// returns Occupied, while refusals return NoEffect.
    /// </summary>
    public ItemActionResult TryCarve(SimMobile m, SimItem? tool, SimItem? corpse)
    {
        if (m == null || m.IsDead || tool == null || corpse == null) return ItemActionResult.NoEffect;
        if (!CanReach(m, corpse)) { Notify(m, "That is too far away."); return ItemActionResult.Occupied; }
        if (!corpse.IsCorpse || corpse.Corpse == null)
        { Notify(m, "You can only skin dead creatures."); return ItemActionResult.NoEffect; }
        if (corpse.Corpse.Carved) { Notify(m, "You see nothing useful to carve from the corpse."); return ItemActionResult.NoEffect; }
        // Player corpses get the same message as non-corpses and are not marked carved.
        if (corpse.Corpse.OwnerWasPlayer) { Notify(m, "You can only skin dead creatures."); return ItemActionResult.NoEffect; }
        // A missing or empty table entry still marks the corpse carved, so later attempts get the
        // nothing-useful message.
        if (!CarveTable.TryGet(corpse.Corpse.OwnerTemplate, out var carve) || carve.IsEmpty)
        {
            corpse.Corpse.Carved = true;
            Notify(m, "You see nothing useful to carve from the corpse.");
            return ItemActionResult.NoEffect;
        }

        // Hide, feather and wool yields are doubled from the table, so 3 hides become 6.
        int hideTotal = carve.Hides * 2, featherTotal = carve.Feathers * 2, woolTotal = carve.Wool * 2;
        // Cut leather replaces hides only when the tool has a skinning knife graphic and is the
        // very item in the mobile's one-handed layer.
        bool cut = CarveTable.IsSkinningKnife((int)tool.Graphic) && EquippedAt(m, Layer.OneHanded)?.Serial == tool.Serial;
        if (hideTotal > 0) { SpawnItemInContainer(corpse, cut ? CarveTable.CutLeather : CarveTable.Hides, (ushort)hideTotal); Notify(m, cut ? "You skin it and place the cut-up leather in the corpse." : "You skin it and place the hides in the corpse."); }
        if (featherTotal > 0) { SpawnItemInContainer(corpse, CarveTable.Feather, (ushort)featherTotal); Notify(m, "You pluck the bird and place the feathers in the corpse."); }
        if (woolTotal > 0) { SpawnItemInContainer(corpse, CarveTable.Wool, (ushort)woolTotal); Notify(m, "You shear it and place the wool in the corpse."); }
        if (carve.Meat > 0)
        {
            // Meat kinds other than bird and lamb leg fall back to ribs.
            ushort meat = carve.Meal switch
            {
                MeatKind.Bird => CarveTable.RawBird,
                MeatKind.LambLeg => CarveTable.RawLambLeg,
                _ => CarveTable.RawRibs
            };
            SpawnItemInContainer(corpse, meat, (ushort)carve.Meat);
            Notify(m, "You carve away some meat, which remains on the corpse.");
        }
        corpse.Corpse.Carved = true;
        ContainerChanged?.Invoke(corpse);
        // Carving a corpse without loot rights makes the carver criminal, after the yield has been
        // placed.
        if (!HasLootRights(m, corpse)) MakeCriminal(m);
        return ItemActionResult.Done;
    }

    // the container crafting draws materials from: the chosen container when it
    // is a reachable, unlocked one, else the backpack
    public SimItem? ResourceRoot(SimMobile m, uint serial)
    {
        var backpack = BackpackOf(m);
        // Serial 0 or the mobile's own backpack serial selects the backpack directly.
        if (serial == 0 || serial == m.BackpackSerial) return backpack;
        // Any other choice falls back to the backpack when it is unknown, not a container, a
        // corpse, locked or out of reach.
        if (!_items.TryGetValue(serial, out var it) || !it.IsContainer || it.IsCorpse || it.Locked || !CanReach(m, it))
            return backpack;
        return it;
    }

    // total amount of a graphic in the container tree
    public int CountInContainer(SimItem? container, ushort graphic)
    {
        // A locked container counts as empty, at any depth.
        if (container == null || !container.IsContainer || container.Locked) return 0;
        int total = 0;
        foreach (uint s in container.Contents)
        {
            if (!_items.TryGetValue(s, out var it)) continue;
            if (it.Graphic == graphic) total += it.Amount;
            // A matching item that is also a container is both counted and searched.
            if (it.IsContainer) total += CountInContainer(it, graphic);
        }
        return total;
    }

    public int CountForCraft(SimMobile m, uint resourceSerial, ushort graphic)
        => CountInContainer(ResourceRoot(m, resourceSerial), graphic);

    // consumes from this container, then from its sub-containers; returns
    // what is still owed
    private int ConsumeFromTree(SimItem? container, ushort graphic, int count)
    {
        // Nothing is consumed from a null, non-container or locked container, or when nothing is
        // owed, and the count comes back unchanged. Totals are not checked first, so a short tree
        // is partly consumed and the shortfall returned.
        if (container == null || !container.IsContainer || container.Locked || count <= 0) return count;
        // Piles and sub-containers are gathered first because Detach edits Contents during
        // consumption.
        var piles = new List<SimItem>();
        var subs = new List<SimItem>();
        foreach (uint s in container.Contents)
        {
            if (!_items.TryGetValue(s, out var it)) continue;
            if (it.Graphic == graphic) piles.Add(it);
            else if (it.IsContainer) subs.Add(it);
        }
        bool touched = false;
        foreach (var pile in piles)
        {
            if (count <= 0) break;
            int take = Math.Min(count, pile.Amount);
            if (take >= pile.Amount) { Detach(pile); _items.Remove(pile.Serial); }
            else pile.Amount -= (ushort)take;
            count -= take;
            touched = true;
        }
        if (touched) ContainerChanged?.Invoke(container);
        // Direct piles are used before sub-containers: owing 10 with a pile of 4 here and 8 in a
        // sub-container removes the 4 pile and 6 from the sub, returning 0.
        foreach (var sub in subs)
        {
            if (count <= 0) break;
            count = ConsumeFromTree(sub, graphic, count);
        }
        return count;
    }

    /// <summary>
    /// Counts only piles lying directly in the backpack; sub-containers are not searched.
    /// </summary>
    public int CountInBackpack(SimMobile m, ushort graphic)
    {
        var bp = BackpackOf(m);
        if (bp == null) return 0;
        int total = 0;
        foreach (uint s in bp.Contents)
            if (_items.TryGetValue(s, out var it) && it.Graphic == graphic) total += it.Amount;
        return total;
    }

    private bool ConsumeFromBackpack(SimMobile m, ushort graphic, int count)
    {
        // A short backpack consumes nothing and returns false.
        if (CountInBackpack(m, graphic) < count) return false;
        var bp = BackpackOf(m);
        var piles = new List<SimItem>();
        foreach (uint s in bp.Contents)
            if (_items.TryGetValue(s, out var it) && it.Graphic == graphic) piles.Add(it);
        foreach (var pile in piles)
        {
            if (count <= 0) break;
            int take = Math.Min(count, pile.Amount);
            if (take >= pile.Amount) { Detach(pile); _items.Remove(pile.Serial); }
            else pile.Amount -= (ushort)take;
            count -= take;
        }
        ContainerChanged?.Invoke(bp);
        return true;
    }

    public double CraftSuccessChance(SimMobile m, Recipe recipe)
        => CraftSuccessChance(m, recipe.Skill, recipe.MinSkill);

    // the primary skill of any craft-style use action: a recipe, or the bare
    // skill for action-driven tables (cooking) with no graphic recipe
    public double CraftSuccessChance(SimMobile m, SkillName skill, double minSkill)
    {
        var chanceAtMin = CraftTable.ChanceAtMin(skill);
        // Chance rises linearly from ChanceAtMin at minSkill over SkillSpanOf: with ChanceAtMin
        // 0.5, span 50, minSkill 50 and skill 60 it is 0.5 + 10 / 50 × 0.5 = 0.6, clamped to 0..1.
        return Math.Clamp(chanceAtMin + (m.GetSkill(skill) - minSkill) / CraftTable.SkillSpanOf(skill) * (1 - chanceAtMin), 0, 1);
    }

    /// <summary>
    /// The shorter overloads pass 0 for the deposit and resource serials, so materials come from
    /// the backpack.
    /// </summary>
    public SkillUseResult TryCraft(SimMobile m, Recipe recipe) => TryCraft(m, recipe, 0, 0, out _, out _);
    public SkillUseResult TryCraft(SimMobile m, Recipe recipe, uint depositSerial, out bool exceptional)
        => TryCraft(m, recipe, depositSerial, 0, out exceptional, out _);
    public SkillUseResult TryCraft(SimMobile m, Recipe recipe, uint depositSerial, uint resourceSerial, out bool exceptional)
        => TryCraft(m, recipe, depositSerial, resourceSerial, out exceptional, out _);
    // spent = resource units consumed
    public SkillUseResult TryCraft(SimMobile m, Recipe recipe, uint depositSerial, uint resourceSerial, out bool exceptional, out int spent)
    {
        // Outputs are set first so every early failure reports not exceptional and nothing spent.
        exceptional = false;
        spent = 0;
        if (m.IsDead) return SkillUseResult.Failed;
        if (recipe.NeedsForge)
        {
            string? smithyObstacle = SmithyMissing(m);
            if (smithyObstacle != null) { Notify(m, smithyObstacle); return SkillUseResult.Failed; }
        }
        if (recipe.NeedsHeat && !NearHeatSource(m)) { Notify(m, "You need a fire to cook on."); return SkillUseResult.Failed; }
        // All later counting and consuming uses this one container tree.
        var bag = ResourceRoot(m, resourceSerial); // the container this craft draws from
        // Materials are checked before the skill gates, so a lack of materials is reported first.
        foreach (var (graphic, count) in recipe.Materials)
            if (CountInContainer(bag, graphic) < count) { Notify(m, "You lack the materials to make that."); return SkillUseResult.Failed; }
        double skill = m.GetSkill(recipe.Skill);
        if (skill < recipe.MinSkill) { Notify(m, "You are not skilled enough even to attempt that."); return SkillUseResult.Failed; }
        if (recipe.SecondSkillMin > 0 && m.GetSkill(recipe.SecondSkill) < recipe.SecondSkillMin)
        { Notify(m, "You also need " + SkillNames.Display(recipe.SecondSkill) + $" of {recipe.SecondSkillMin:0.#} to make that."); return SkillUseResult.Failed; }

        BreakMeditation(m);
        // A zero sound is skipped.
        if (CraftTable.CraftSound(recipe.Skill) is ushort sound and not 0)
            CreatureSound?.Invoke(m, sound);
        var chance = CraftSuccessChance(m, recipe);
        // A true result from TryGainSkill is taken as success at the computed chance.
        if (TryGainSkill(m, recipe.Skill, chance))
        {
            // consume the materials first, then make the item
            spent = recipe.Materials[0].amount;
            foreach (var (graphic, count) in recipe.Materials) ConsumeFromTree(bag, graphic, count);

            // The output is always spawned in the backpack first and moved afterwards.
            var output = SpawnItemInBackpack(m, recipe.Output, recipe.OutputAmount);
            if (recipe.Output == CraftTable.PracticeLockbox) { output.Name = "a practice lockbox"; output.Locked = true; }

            // Only single-item outputs of eligible graphics can be exceptional, with a chance from
            // ExceptionalChance of the success chance and skill.
            exceptional = recipe.OutputAmount == 1 && CraftTable.CanBeExceptional(output.Graphic) &&
                          Rng.NextDouble() < CraftTable.ExceptionalChance(chance, skill);
            if (exceptional) { output.Exceptional = true; output.Crafter = m.Name ?? ""; ContainerChanged?.Invoke(BackpackOf(m)!); }

            // With a deposit target the output is dropped there; otherwise a stackable output is
            // dropped again into the backpack, and anything else stays where it spawned.
            var target = DepositTarget(m, depositSerial);
            if (target != null) TryDropInto(m, output.Serial, target.Serial);
            else if (IsStackable(output)) TryDropInto(m, output.Serial, m.BackpackSerial);

            Notify(m, exceptional
                ? "You create " + recipe.Name + ". It is of exceptional quality."
                : "You create " + recipe.Name + ".");
            return SkillUseResult.Ok;
        }

        // failure burns part of each material
        double amplitude = Rng.NextDouble();
        // As on success, spent is computed from the first material only.
        spent = CraftTable.FailureLoss((int)recipe.Materials[0].amount, skill, amplitude);
        foreach (var (graphic, count) in recipe.Materials)
            ConsumeFromTree(bag, graphic, CraftTable.FailureLoss(count, skill, amplitude));
        Notify(m, "You fail to create the item, and lose some of the materials.");
        return SkillUseResult.Failed;
    }

    // Blacksmithy: melt a crafted item back down into ingots at a forge
    public SkillUseResult TryRecycle(SimMobile m, Recipe recipe, uint resourceSerial, uint depositSerial, out int returned)
    {
        returned = 0;
        // Only living mobiles may melt, and only recipes CraftTable accepts as recyclable.
        if (m.IsDead || !CraftTable.IsRecyclable(in recipe)) return SkillUseResult.Failed;
        // Melting needs a forge specifically, not just any heat source.
        if (!NearHeatSource(m, forgeOnly: true)) { Notify(m, "You must be near a forge to melt that down."); return SkillUseResult.Failed; }
        var bag = ResourceRoot(m, resourceSerial);
        if (CountInContainer(bag, recipe.Output) < 1) { Notify(m, "You have none of those left to melt down."); return SkillUseResult.Failed; }

        BreakMeditation(m);
        CreatureSound?.Invoke(m, CraftTable.SmeltSound);
        // Exactly one item of the recipe's output graphic is consumed from the chosen tree.
        ConsumeFromTree(bag, recipe.Output, 1);
        returned = CraftTable.RecycleReturn(in recipe);
        // Ingots are spawned in the backpack, then dropped into the deposit target, which defaults
        // to the backpack.
        var ingot = SpawnItemInBackpack(m, CraftTable.Ingot, (ushort)returned);
        var target = DepositTarget(m, depositSerial) ?? BackpackOf(m)!;
        TryDropInto(m, ingot.Serial, target.Serial);
        Notify(m, returned == 1
            ? "You melt " + recipe.Name + " down into an ingot."
            : $"You melt {recipe.Name} down into {returned} ingots.");
        return SkillUseResult.Ok;
    }
}

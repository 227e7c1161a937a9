using System;
using System.Collections.Generic;
using UOClone.Shared;
using UOClone.UOData;

namespace UOClone.Sim;

public sealed partial class WorldSim
{
    public const int InteractRange = 2;
    public const int MeleeRange = 1;
    /// <summary>Max vertical distance for melee.</summary>
    public const int MeleeZReach = 16;
    public const double LootClaimSeconds = 120d;
    public const double CorpseDecaySeconds = 420d;   // 7 minutes
    /// <summary>A body with nothing on it doesn't linger the way one with a life's worth of loot does.</summary>
    public const double EmptyCorpseDecaySeconds = 30d;
    public const ushort CorpseGraphic = 8198;
    public const ushort BackpackGraphic = 3701;
    private bool _reflecting;
    public const int GoldPerStone = 50;
    private double _nextGroundSweep;
    public const double MoveIntentLifetime = 0.35;
    private const double StepCatchUpSeconds = 0.4;
    private static readonly int[] SlideOffsets = { 1, -1 };
    public const ushort BankBoxGraphic = 3708;
    public const int BankerRange = 12;
    public const ushort BankCheckGraphic = 5360;
    public const int CheckMin = 5000;
    public const int CheckMax = 1000000;
    public const int WithdrawMax = 5000;
    public const int DoorGraphicBase = 1701;
    public const double DoorCloseSeconds = 20d;
    private static readonly (int, int)[] DoorSwing = { (-1, 1), (1, 1), (-1, 0), (1, -1), (1, 1), (1, -1), (0, 0), (0, -1) };
    public const double BuffSeconds = 90d;
    public const double PoisonTickSeconds = 4d;
    public const double FieldSeconds = 20d;
    public const double FieldTickSeconds = 2d;
    private double _nextFieldTick;
    public const double GuardStrikeSeconds = 0.7;
    public const double GuardLingerSeconds = 8d;
    public const int GuardCallRange = 12;
    public const double HarvestStrokeSeconds = 1.6;
    public const ushort IronOre = 6585;
    public const ushort IronIngot = 7154;
    public const ushort Logs = 7133;
    public const ushort Campfire = 3555;
    public const double CampfireSeconds = 60d;
    public const int SpellRange = 12;
    public static readonly string[] SummonCreatureTable = { "wolf", "snake", "spider", "scorpion", "slime" };
    private const string ResistNotice = "You feel yourself resisting magical energy.";
    private double _nextResupplySweep;
    public const double SkillUseSeconds = 10d;
    public const double SpiritSpeakSeconds = 120d;
    public const double StealthHidingGate = 80d;
    public const double HurtSoundThrottle = 0.6;
    public const double IdleSoundMinSeconds = 30d;
    public const double IdleSoundMaxSeconds = 90d;
    public const int IdleSoundEarshot = 18;
    public const double SummonSeconds = 120d;
    public const int MaxFollowers = 3;
    public const double TamingSeconds = 8d;
    public const int TamingRange = 3;
    public const double HerdSeconds = 20d;
    public const int TradeRange = 3;
    public const int TradeOfferCap = 8;
    public const ushort GoldGraphic = 3821;
    public const ushort ScrollGraphic = 8014;
    public const int VendorRange = 6;
    public const double VendorBuyBackRate = 0.4;
    public const double VendorRestockSeconds = 600d;
    private static readonly Dictionary<VendorKind, List<VendorGood>> Stock = new();

    public WorldMap WorldMap { get; }
    public Random Rng { get; }
    public double Now { get; private set; }

    /// <summary>Save-restore reanchoring: a snapshot's expiry times are saved relative to the saved clock, so on load
    /// they are shifted onto the running clock — else loot claims and the corpse sweep treat every body as long past its deadline.</summary>
    private void RebasePendingTimers(double now)
    {
        // A listed serial whose item is gone or is no longer a corpse is dropped without change,
        // and still leaves the list.
        foreach (var serial in _pendingRebase)
            if (_items.TryGetValue(serial, out var body) && body.Corpse is { } c)
            {
                // Both expiries are stored as offsets from the saved clock; adding the current
                // clock turns them into absolute times. Each serial must be shifted exactly once,
                // which is why the list is cleared right after.
                c.DecayAt += now;
                c.ClaimExpires += now;
            }
        _pendingRebase.Clear();
        // Criminal flags carry the same relative offset across a save, so they are shifted onto
        // the running clock in the same pass.
        foreach (var serial in _pendingCriminals)
            if (_mobiles.TryGetValue(serial, out var m)) m.CriminalUntil += now;
        _pendingCriminals.Clear();
    }

    /// <summary>
    /// Until a corpse's rebase has run, its DecayAt still holds the time left rather than an
    /// absolute time, so nothing is subtracted. For example, a saved 300 reads as 300 seconds
    /// remaining either way.
    /// </summary>
    public double RemainingDecay(SimItem corpse) => corpse.Corpse == null ? 0
        : Math.Max(0, corpse.Corpse.DecayAt - (_pendingRebase.Contains(corpse.Serial) ? 0 : Now));

    /// <summary>
    /// The claim window follows the same rule as decay: a stored relative value is returned as it
    /// is, and an absolute one has Now subtracted. The result never goes below zero.
    /// </summary>
    public double RemainingClaim(SimItem corpse) => corpse.Corpse == null ? 0
        : Math.Max(0, corpse.Corpse.ClaimExpires - (_pendingRebase.Contains(corpse.Serial) ? 0 : Now));
    private readonly List<uint> _pendingRebase = new();
    private readonly List<uint> _pendingCriminals = new();
    private readonly Dictionary<uint, SimMobile> _mobiles = new();
    private readonly Dictionary<uint, SimItem> _items = new();
    private readonly Dictionary<long, List<uint>> _worldItemsBySector = new();
    private readonly Dictionary<uint, uint> _backpackOwners = new();   // container serial → the mobile a backpack belongs to
    private readonly List<SimMobile> _combatants = new();
    private readonly HashSet<uint> _underAttack = new();
    private readonly List<uint> _decaying = new();
    private uint _nextSerial = 1;
    private readonly List<SimItem> _rotBuffer = new();
    private readonly List<SimMobile> _restoredPets = new();
    private readonly HashSet<uint> _protectedContainers = new();
    private readonly List<SimMobile> _movedBuffer = new();
    private readonly List<uint> _goldBuffer = new();
    private readonly List<uint> _doors = new();
    private readonly Dictionary<long, List<uint>> _closedDoorsByTile = new();
    private readonly List<SimMobile> _effectBuffer = new();
    private readonly Dictionary<uint, SpellField> _fields = new();
    private readonly List<SpellField> _fieldBuffer = new();
    private readonly List<SimMobile> _standingIn = new();
    private uint _nextFieldId = 1;
    private readonly List<SimMobile> _releaseBuffer = new();
    private readonly Dictionary<uint, GuardDuty> _guardDuties = new();
    private readonly List<uint> _guardBuffer = new();
    private readonly List<SimMobile> _castBuffer = new();
    private readonly Dictionary<uint, SimMobile> _riddenSteeds = new();
    private readonly Dictionary<uint, List<(ushort, ushort)>> _resupplyRules = new();
    private readonly Dictionary<uint, double> _resupplyDue = new();
    private readonly List<uint> _resupplyVisit = new();
    private readonly List<SimMobile> _summonBuffer = new();
    private readonly Dictionary<uint, TradeSession> _trades = new();
    private readonly List<TradeSession> _tradeBuffer = new();
    private readonly Dictionary<uint, VendorShelf> _vendorShelves = new();
    private readonly List<SimMobile> _tickBuffer = new();

    public WorldSim(WorldMap map, int rngSeed = 0)
    {
        WorldMap = map;
        Rng = rngSeed == 0 ? new Random() : new Random(rngSeed);
    }

    public IReadOnlyDictionary<uint, SimMobile> Mobiles => _mobiles;
    public IReadOnlyDictionary<uint, SimItem> Items => _items;
    public event Action<SimItem>? WorldItemAdded;
    public event Action<SimItem, long>? WorldItemRemoved;   // world-visibility notifications only — inventory changes are separate events
    public event Action<SimItem>? ContainerChanged;         // a container's contents changed — every viewer of it needs a refresh
    public event Action<SimMobile>? EquipmentChanged;       // worn gear changed — observers redraw the body
    public event Action<SimMobile>? StatsChanged;           // max hits / carrying capacity changed while still alive
    public event Action<SimMobile, SimMobile, bool, int>? SwingResolved;   // attacker, defender, hit, damage
    public event Action<SimMobile>? HealthChanged;          // hit points changed
    public event Action<SimMobile>? MobileDied;
    public event Action<SimMobile>? MobileResurrected;
    public event Action<SimMobile>? NotorietyChanged;       // flipped to/from criminal

    // Sectors are 8×8 tiles.
    public static long SectorKey(int x, int y) => ((long)(x >> 3) << 32) | (uint)(y >> 3);

    public IReadOnlyList<uint> WorldItemsInSector(long sectorKey) =>
        _worldItemsBySector.TryGetValue(sectorKey, out var list) ? list : Array.Empty<uint>();

    public static int Distance(Point3D a, Point3D b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    public SimItem SpawnWorldItem(ushort graphic, ushort amount, Point3D loc)
    {
        var item = new SimItem(_nextSerial++, graphic, amount) { Location = loc };
        MakeContainerIfTiledataSaysSo(item);
        _items[item.Serial] = item;
        SectorList(loc).Add(item.Serial);
        WorldItemAdded?.Invoke(item);
        return item;
    }

    public SimItem SpawnItemInContainer(SimItem container, ushort graphic, ushort amount)
    {
        var item = new SimItem(_nextSerial++, graphic, amount);
        MakeContainerIfTiledataSaysSo(item);
        _items[item.Serial] = item;
        AutoPlace(container, item);
        Insert(container, item);
        ContainerChanged?.Invoke(container);
        return item;
    }

    /// <summary>Tiledata's container flag decides whether a new item holds contents; a spellbook never does.</summary>
    private void MakeContainerIfTiledataSaysSo(SimItem item)
    {
        // A spellbook never becomes a container, whatever its tiledata flag says.
        if (item.Graphic == SpellTable.SpellbookGraphic) return;
        if ((WorldMap.TileData.Statics[item.Graphic].Flags & TileFlag.Container) != 0) item.MakeContainer();
    }
    public SimItem SpawnItemInBackpack(SimMobile mobile, ushort graphic, ushort amount) =>
        SpawnItemInContainer(BackpackOf(mobile), graphic, amount);
    public SimItem Dress(SimMobile mobile, ushort graphic, int hue = 0)
    {
        var layer = (Layer)WorldMap.TileData.Statics[graphic].Layer;   // tiledata gives the item's worn layer
        // A layer that is already occupied returns null despite the non-nullable return type, so
        // callers must check the result.
        if (layer == Layer.Invalid || layer == Layer.Backpack || layer == Layer.Bank || mobile.Equipment.ContainsKey(layer)) return null!;
        var item = new SimItem(_nextSerial++, graphic, 1) { EquippedOn = mobile.Serial, Layer = layer, Hue = (ushort)hue };
        _items[item.Serial] = item;
        mobile.Equipment[layer] = item.Serial;
        return item;
    }

    public SimItem BackpackOf(SimMobile mobile) => _items[mobile.BackpackSerial];

    public SimMobile? BackpackOwner(uint containerSerial) =>
        _backpackOwners.TryGetValue(containerSerial, out var owner) && _mobiles.TryGetValue(owner, out var m) ? m : null;

    // ---- weight travels with the item -------------------

    /// <summary>A single unit's tiledata weight; a stored 255 reads as zero.</summary>
    public int UnitWeight(ushort graphic)
    {
        var w = WorldMap.TileData.Statics[graphic].Weight;
        return w < 255 ? w : 0;
    }

    public int WeightOf(SimItem item)
    {
        // gold weighs one stone per GoldPerStone coins
        int weight = item.Graphic == GoldGraphic ? item.Amount / GoldPerStone
            : UnitWeight(item.Graphic) * Math.Max(1, (int)item.Amount);
        // Contents are looked up with the indexer, so a content serial missing from the item table
        // throws.
        if (item.IsContainer) foreach (var s in item.Contents) weight += WeightOf(_items[s]);
        return weight;
    }

    /// <summary>Every worn piece and everything those contain — the backpack's own weight doesn't count.</summary>
    public int CarriedWeight(SimMobile mobile)
    {
        int weight = 0;
        foreach (var serial in mobile.Equipment.Values)
            if (_items.TryGetValue(serial, out var item))
            {
                weight += WeightOf(item);
                // The pack's own weight is taken back out, but its contents stay counted.
                if (serial == mobile.BackpackSerial) weight -= UnitWeight(item.Graphic);
            }
        return weight;
    }

    /// <summary>Every blessed item anywhere in the mobile's backpack is moved back to the backpack's top level.</summary>
    private void RescueBlessedItems(SimMobile mobile)
    {
        if (mobile.BackpackSerial == 0 || !_items.TryGetValue(mobile.BackpackSerial, out var backpack)) return;
        var blessed = new List<SimItem>();
        CollectBlessed(backpack, blessed, 0);
        foreach (var item in blessed)
            if (item.ParentSerial != backpack.Serial)
            {
                Detach(item);
                AutoPlace(backpack, item);
                Insert(backpack, item);
            }
    }

    /// <summary>Gathers the blessed items in a container and its sub-containers, down to depth 8.</summary>
    private void CollectBlessed(SimItem container, List<SimItem> into, int depth)
    {
        if (depth > 8 || container.Contents == null) return;
        // The contents are copied before the walk, so the later detach in RescueBlessedItems can't
        // disturb a walk that is still in progress.
        foreach (var serial in new List<uint>(container.Contents))
            if (_items.TryGetValue(serial, out var child))
            {
                if (child.Blessed) into.Add(child);
                if (child.IsContainer) CollectBlessed(child, into, depth + 1);
            }
    }

    /// <summary>Walks the container chain up to whatever's in the world; the depth cap only guards against corrupt state.</summary>
    public SimItem RootContainer(SimItem item)
    {
        int safety = 0;
        while (item.ParentSerial != 0 && safety++ < 32 && _items.TryGetValue(item.ParentSerial, out var parent))
            item = parent;
        return item;
    }

    public bool IsCarriedBy(SimMobile mobile, SimItem item)
    {
        var root = RootContainer(item);
        // The check for a nonzero bank serial guards against a root with serial 0 matching a
        // mobile that has no bank box.
        if (root.Serial == mobile.BankSerial && mobile.BankSerial != 0) return true;   // your own bank-box contents are carried wherever you go
        var owner = BackpackOwner(root.Serial);
        return owner != null && owner.Serial == mobile.Serial;
    }

    /// <summary>Whether the actor can handle an item: its own gear and pack, its bank box near a banker, or ground items in range.</summary>
    public bool CanReach(SimMobile actor, SimItem item)
    {
        if (actor.IsDead) return false;                       // the dead can't handle items

        var root = RootContainer(item);
        // A bank box's own contents are reachable only while a banker is near, even though
        // IsCarriedBy counts them as carried.
        if (root.Layer == Layer.Bank && root.IsEquipped)   // the bank box itself: only while a banker is nearby
            return root.EquippedOn == actor.Serial && BankerNearby(actor);
        if (root.IsEquipped) return root.EquippedOn == actor.Serial;
        var owner = BackpackOwner(root.Serial);
        if (owner != null) return owner.Serial == actor.Serial;
        // Loose ground items are reached by X and Y distance only; an item with no parent that is
        // neither equipped nor on the ground is unreachable.
        return root.OnGround && Distance(actor.Location, root.Location) <= InteractRange;
    }

    public ItemActionResult TryMoveItem(SimMobile actor, uint itemSerial, uint containerSerial, int cx, int cy, int amount = 0)
    {
        if (!_items.TryGetValue(itemSerial, out var item) || !_items.TryGetValue(containerSerial, out var container)) return ItemActionResult.CantMove;
        if (!container.IsContainer || item.Serial == container.Serial) return ItemActionResult.CantWearThat;
        if (item.IsDoor) return ItemActionResult.CantWearThat;   // doors stay where they are
        if (item.IsCorpse) return ItemActionResult.CantWearThat; // a body is a world object you loot, not one you carry about

        if (!item.Movable) return ItemActionResult.CantWearThat;   // decorative world items stay put
        if (!CanReach(actor, item) || !CanReach(actor, container)) return ItemActionResult.OutOfRange;
        if (item.Blessed && !IsCarriedBy(actor, container)) return ItemActionResult.SecureContainer;   // into your own pack only
        if (WouldCycle(item, container)) return ItemActionResult.CantWearThat;

        // Rearranging within the same container skips the count and weight gates. The item already
        // counts toward both, so checking again would reject a move that adds nothing.
        bool samePile = item.ParentSerial == containerSerial;
        if (!samePile) { var block = RoomFor(container, item); if (block != ItemActionResult.Ok) return block; }

        var oldRoot = RootContainer(item);
        // The crime check reads the root before the item is detached, so an item in a bag inside a
        // body still counts as taken from that body. Moving it to another spot inside the same
        // corpse is not a crime.
        if (!samePile && oldRoot.IsCorpse && oldRoot.Serial != container.Serial && !HasLootRights(actor, oldRoot)) MakeCriminal(actor);   // taking off a body isn't free

        // The item must come off the body before any split or detach. Otherwise the equipment map
        // would keep pointing at a serial that has moved.
        UnequipForMove(item);
        var moving = item;
        // A partial amount splits off a new stack and moves that, leaving the rest where it was.
        // An amount of zero or more than the stack moves the whole item.
        if (amount > 0 && amount < item.Amount)
        {
            moving = SplitStack(item, amount);
            if (moving == null) return ItemActionResult.CantWearThat;
        }
        var oldParent = Detach(moving);
        var layout = ContainerLayouts.For(container.Graphic);
        int x = cx, y = cy;
        // The clamp can produce a negative coordinate for small layouts, and casting a negative to
        // ushort would wrap it around. The Math.Max below keeps it at zero.
        ContainerLayouts.Clamp(layout, ref x, ref y);
        moving.ContainerX = (ushort)Math.Max(0, x);
        moving.ContainerY = (ushort)Math.Max(0, y);

        // drop-onto-a-pile: a matching stack at the drop point absorbs the moved one
        var poolWith = StackToMergeWith(container, moving, cx, cy);
        // Position is set before the merge is tried so that, if the merge fails, the item is
        // inserted at the clamped spot.
        if (poolWith != null && TryMergeInto(poolWith, moving))
        {
            // The source container is refreshed only when it differs from the target; a move
            // within one container raises a single event.
            if (oldParent != null && oldParent.Serial != container.Serial) { UpdateCorpseDecay(oldParent); ContainerChanged?.Invoke(oldParent); }
            UpdateCorpseDecay(container); ContainerChanged?.Invoke(container);   // the decay clock starts when the last of it goes
            return ItemActionResult.Ok;
        }

        Insert(container, moving);
        if (oldParent != null && oldParent.Serial != container.Serial) { UpdateCorpseDecay(oldParent); ContainerChanged?.Invoke(oldParent); }
        UpdateCorpseDecay(container); ContainerChanged?.Invoke(container);
        return ItemActionResult.Ok;
    }

    public ItemActionResult TryDropItemAt(SimMobile actor, uint itemSerial, int x, int y, int amount = 0)
    {
        if (!_items.TryGetValue(itemSerial, out var item)) return ItemActionResult.CantMove;
        if (item.IsDoor) return ItemActionResult.CantWearThat;
        if (item.IsCorpse) return ItemActionResult.CantWearThat;   // a body is a world object you loot, not one you carry about

        if (!item.Movable) return ItemActionResult.CantWearThat;
        if (item.Blessed) return ItemActionResult.SecureContainer;   // blessed gear doesn't drop
        if (!CanReach(actor, item)) return ItemActionResult.OutOfRange;
        // Only the X and Y distance is checked against InteractRange; Z plays no part in Distance.
        if (Distance(actor.Location, new Point3D(x, y, 0)) > InteractRange) return ItemActionResult.OutOfRange;

        if ((WorldMap.TileData.Land[WorldMap.Map.GetLandCell(x, y).Id].Flags & TileFlag.Impassable) != 0)
            return ItemActionResult.CantWearThat;

        // DropZ picks the surface height from the actor's own Z, so the same tile can land at
        // different heights depending on who drops the item.
        var baseZ = WorldMap.DropZ(x, y, actor.Location.Z);
        var floor = new Point3D(x, y, baseZ);

        // containers can't pile — three already standing here fill the spot
        if (IsBlockingContainer(item))
        {
            int standing = 0, surfaceZ = baseZ;
            foreach (var serial in SectorList(floor))
                if (_items.TryGetValue(serial, out var other) && other.Serial != item.Serial &&
                    other.Location.X == x && other.Location.Y == y && IsBlockingContainer(other) &&
                    other.Location.Z >= baseZ && other.Location.Z < baseZ + MeleeZReach)
                { standing++; surfaceZ = Math.Max(surfaceZ, other.Location.Z + WorldMap.TileData.Statics[other.Graphic].Height); }
            // Three containers already here is the limit; the fourth is refused before anything is
            // unequipped or detached, so a refusal leaves no state changed.
            if (standing >= 3) return ItemActionResult.TooManyItems;
            // The stacked Z is capped at 127 because it is stored as an sbyte, and anything higher
            // would wrap negative.
            floor = new Point3D(x, y, (sbyte)Math.Min(sbyte.MaxValue, surfaceZ));   // the new one sits on top of the pile
        }

        UnequipForMove(item);
        var dropped = item;
        if (amount > 0 && amount < item.Amount) { dropped = SplitStack(item, amount); if (dropped == null) return ItemActionResult.CantWearThat; }
        // Detach runs before the floor merge, so a merged item has already left both its old
        // container and its sector.
        var oldParent = Detach(dropped);   // may come from a container with a still-open viewer

        // a pile dropped on a matching pile on the floor merges into it — the absorbed serial never comes back
        foreach (var serial in SectorList(floor))
            if (_items.TryGetValue(serial, out var onFloor) && onFloor.Serial != dropped.Serial &&
                onFloor.Location.X == x && onFloor.Location.Y == y &&
                onFloor.Graphic == dropped.Graphic && Math.Abs(onFloor.Location.Z - floor.Z) <= 3 &&
                TryMergeInto(onFloor, dropped))
            {
                if (oldParent != null) { UpdateCorpseDecay(oldParent); ContainerChanged?.Invoke(oldParent); }
                // The surviving pile's amount changed, so it is announced again even though it was
                // already in the world.
                WorldItemAdded?.Invoke(onFloor);
                return ItemActionResult.Ok;
            }

        dropped.Location = floor;
        SectorList(floor).Add(dropped.Serial);
        if (oldParent != null) { UpdateCorpseDecay(oldParent); ContainerChanged?.Invoke(oldParent); }
        WorldItemAdded?.Invoke(dropped);   // the world-visibility hook covers ground items too
        return ItemActionResult.Ok;
    }

    public ItemActionResult TryPickUp(SimMobile actor, uint itemSerial) => TryStow(actor, itemSerial);

    /// <summary>Two piles pool when graphic, hue and taught spell match and neither is poisoned or exceptional.</summary>
    private bool CanPool(SimItem other, SimItem item) =>
        other.Graphic == item.Graphic && other.Hue == item.Hue && other.TeachesSpell == item.TeachesSpell &&
        other.PoisonCharges == 0 && item.PoisonCharges == 0 && !other.Exceptional && !item.Exceptional;

    /// <summary>The first pile `item` can pool into without overflowing, searching unlocked sub-containers down to depth 8.</summary>
    private SimItem? FindPoolMate(SimItem container, SimItem item, int depth = 0)
    {
        if (depth > 8 || container?.Contents == null) return null;
        foreach (var serial in container.Contents)
            if (serial != item.Serial && _items.TryGetValue(serial, out var child))
            {
                // The check against ushort.MaxValue keeps a merge from overflowing the amount. For
                // example, 65000 + 600 is refused, and the next candidate is tried instead.
                if (CanPool(child, item) && child.Amount + item.Amount <= ushort.MaxValue) return child;
                // Locked sub-containers are never searched, so their piles can't be pulled into a
                // merge.
                if (child.IsContainer && !child.Locked)
                {
                    var nested = FindPoolMate(child, item, depth + 1);
                    if (nested != null) return nested;
                }
            }
        return null;
    }

    /// <summary>Moves a carried stack onto another poolable pile among the actor's backpack contents.</summary>
    public ItemActionResult TryAutoStack(SimMobile actor, uint itemSerial)
    {
        if (!_items.TryGetValue(itemSerial, out var item)) return ItemActionResult.CantMove;
        if (!IsStackable(item) || !IsCarriedBy(actor, item))
            return ItemActionResult.CantWearThat;
        var mate = FindPoolMate(BackpackOf(actor), item, 0);
        if (mate == null)
        {
            Notify(actor, "You have no other pile of those.");
            return ItemActionResult.CantWearThat;
        }
        // aim at the pile's own slot so the move merges into it
        return TryMoveItem(actor, itemSerial, mate.ParentSerial, mate.ContainerX, mate.ContainerY);
    }

    /// <summary>Merges every other poolable pile anywhere among the actor's backpack contents into this one,
    /// skipping any pile that would overflow the stack.</summary>
    public ItemActionResult TryPoolStacks(SimMobile actor, uint itemSerial)
    {
        if (!_items.TryGetValue(itemSerial, out var item)) return ItemActionResult.CantMove;
        if (!IsStackable(item) || !IsCarriedBy(actor, item))   // only live stacks, only in your own pack
            return ItemActionResult.CantWearThat;
        var mates = new List<SimItem>();
        CollectPoolMates(BackpackOf(actor), item, mates, 0);
        int merged = 0;
        foreach (var mate in mates)
        {
            // A mate that would overflow is skipped rather than partly merged, so its amount stays
            // whole.
            if (item.Amount + mate.Amount > ushort.MaxValue) continue;   // nothing bigger fits one stack
            var oldContainer = ContainerOf(mate);
            // The mate is detached before the merge. If the merge is refused, it goes back into
            // its old container, though not necessarily at its old slot order.
            Detach(mate);
            if (!TryMergeInto(item, mate))
            {
                if (oldContainer != null) Insert(oldContainer, mate);   // a pile that won't merge stays where it was
                continue;
            }
            merged++;
            if (oldContainer != null) ContainerChanged?.Invoke(oldContainer);
        }
        if (merged == 0)
        {
            Notify(actor, "You have no other pile of those.");
            return ItemActionResult.CantWearThat;
        }
        // If the kept stack isn't in any container, the backpack is refreshed in its place.
        ContainerChanged?.Invoke(ContainerOf(item) ?? BackpackOf(actor));
        Notify(actor, merged == 1 ? "One pile joins this one." : $"{merged} piles join this one.");
        return ItemActionResult.Ok;
    }

    /// <summary>Every pile that can pool with `item` anywhere among `container`'s contents, excluding `item` itself,
    /// not descending into locked containers and capped at depth 8.</summary>
    private void CollectPoolMates(SimItem container, SimItem item, List<SimItem> mates, int depth)
    {
        if (depth > 8 || container?.Contents == null) return;
        foreach (var serial in container.Contents)
            if (serial != item.Serial && _items.TryGetValue(serial, out var child))
            {
                if (CanPool(child, item)) mates.Add(child);
                if (child.IsContainer && !child.Locked) CollectPoolMates(child, item, mates, depth + 1);
            }
    }

    // stow and the backpack-drag drop are the same merge; only the entry gates differ
    public ItemActionResult TryStow(SimMobile actor, uint itemSerial, int amount = 0)
    {
        if (!_items.TryGetValue(itemSerial, out var item)) return ItemActionResult.CantMove;
        if (item.IsCorpse) return ItemActionResult.CantWearThat;   // a body is a world object you loot, not one you carry about

        if (!item.Movable) return ItemActionResult.CantWearThat;
        var backpack = BackpackOf(actor);
        // a stackable item joins a matching pile you already carry before claiming its own slot
        if (IsStackable(item))
            foreach (var carried in backpack.Contents)
                if (_items.TryGetValue(carried, out var existing) && existing.Serial != item.Serial && existing.Graphic == item.Graphic)
                    return TryMoveItem(actor, itemSerial, backpack.Serial, existing.ContainerX, existing.ContainerY, amount);
        // AutoPlace writes the item's container coordinates before the move, and the move then
        // reads them back as the drop point.
        AutoPlace(backpack, item);
        return TryMoveItem(actor, itemSerial, backpack.Serial, item.ContainerX, item.ContainerY, amount);
    }

    /// <summary>A container the mobile can deposit into: an unlocked, non-corpse container within reach
    /// that isn't the mobile's own backpack.</summary>
    public SimItem? DepositTarget(SimMobile m, uint serial)
    {
        if (serial == 0 || m == null) return null;
        if (!_items.TryGetValue(serial, out var item)) return null;
        if (!item.IsContainer || item.IsCorpse || item.Locked) return null;
        if (!CanReach(m, item)) return null;
        if (item.Serial == m.BackpackSerial) return null;                     // your own pack isn't a deposit target
        return item;
    }

    /// <summary>Drops an item into a container, onto a matching pile if one is there, else into the first open slot.</summary>
    public ItemActionResult TryDropInto(SimMobile actor, uint itemSerial, uint containerSerial, int amount = 0)
    {
        if (!_items.TryGetValue(itemSerial, out var item) || !_items.TryGetValue(containerSerial, out var container)) return ItemActionResult.CantMove;
        if (container.IsContainer && IsStackable(item))   // a stackable item prefers the pile it resembles
            foreach (var s in container.Contents)
                if (_items.TryGetValue(s, out var existing) && existing.Serial != item.Serial && existing.Graphic == item.Graphic)
                    return TryMoveItem(actor, itemSerial, containerSerial, existing.ContainerX, existing.ContainerY, amount);
        AutoPlace(container, item);
        return TryMoveItem(actor, itemSerial, containerSerial, item.ContainerX, item.ContainerY, amount);
    }

    /// <summary>Item-count and weight gates for a move into a container.</summary>
    private ItemActionResult RoomFor(SimItem container, SimItem item)
    {
        // The 125-item cap counts only the target's direct contents; items inside nested bags
        // don't count toward it.
        if (container.Contents.Count >= 125) return ItemActionResult.TooManyItems;
        var owner = BackpackOwner(RootContainer(container).Serial);
        // Only containers rooted in a mobile's backpack are weight-limited, so bank boxes and
        // ground containers accept any weight.
        if (owner == null) return ItemActionResult.Ok;   // world piles, other people's stashes: no owner to carry for
        // The whole moving item is counted, including the contents of a container, even when only
        // part of a stack will move after a split.
        // Anything already worn or packed by the owner is in CarriedWeight already and adds nothing;
        // the bank box is not worn, so what comes out of it still counts.
        var itemRoot = RootContainer(item);
        bool alreadyCarried = owner.Equipment.ContainsValue(itemRoot.Serial);
        if (CarriedWeight(owner) + (alreadyCarried ? 0 : WeightOf(item)) > owner.MaxWeight) return ItemActionResult.NotEnoughWeight;
        return ItemActionResult.Ok;
    }

    /// <summary>Dropping a container inside itself or one of its own contents would corrupt the tree.</summary>
    private bool WouldCycle(SimItem item, SimItem container)
    {
        if (!item.IsContainer) return false;
        var cur = container; int safety = 0;
        // The 32-step cap stops the walk on corrupt parent links; reaching the cap counts as no
        // cycle.
        while (cur != null && safety++ < 32)
        {
            if (cur.Serial == item.Serial) return true;
            // The walk climbs from the target toward the root, so dropping a bag into anything it
            // contains is caught.
            cur = cur.ParentSerial != 0 && _items.TryGetValue(cur.ParentSerial, out var p) ? p : null!;
        }
        return false;
    }

    private SimItem? ContainerOf(SimItem item) =>
        item.ParentSerial != 0 && _items.TryGetValue(item.ParentSerial, out var c) ? c : null;

    private void UnequipForMove(SimItem item)
    {
        if (item.EquippedOn == 0 || !_mobiles.TryGetValue(item.EquippedOn, out var mobile)) return;
        var layer = Layer.Invalid;
        foreach (var (l, serial) in mobile.Equipment)
            if (serial == item.Serial) { layer = l; break; }
        if (layer == Layer.Invalid) return;
        mobile.Equipment.Remove(layer);
        item.EquippedOn = 0;
        EquipmentChanged?.Invoke(mobile);   // observers redraw: an unequipped source would otherwise leave an empty hand in everyone's view
        StatsChanged?.Invoke(mobile);
    }

    /// <returns>the container it was inside, for stack-change notification by the caller</returns>
    private SimItem? Detach(SimItem item)
    {
        if (item.OnGround)
        {
            long key = SectorKey(item.Location.X, item.Location.Y);
            SectorList(item.Location).Remove(item.Serial);
            WorldItemRemoved?.Invoke(item, key);
            return null;
        }
        _items.TryGetValue(item.ParentSerial, out var old);
        old?.Contents.Remove(item.Serial);
        item.ParentSerial = 0;
        // The looted flag is set here for every removal from a corpse, including removals by the
        // owner or by someone with loot rights.
        if (old is { IsCorpse: true } body)
        {
            // The first take marks the body looted, and emptying it changes its look again.
            bool flipped = !body.Corpse!.Looted || body.Contents.Count == 0;
            body.Corpse.Looted = true;
            if (flipped) WorldItemChanged?.Invoke(body);   // ground observers need the new look
        }
        return old;
    }

    /// <summary>A ground item changed visible shape without moving — corpse flipped to looted, or emptied.</summary>
    public event Action<SimItem>? WorldItemChanged;

    private void Insert(SimItem container, SimItem item)
    {
        container.Contents.Add(item.Serial);
        item.ParentSerial = container.Serial;
        // Clearing GroundDecayAt stops a ground sweep from removing an item once it has been put
        // away.
        item.GroundDecayAt = 0;   // contained items don't decay on the ground
    }

    /// <summary>An emptied corpse decays within EmptyCorpseDecaySeconds. Called whenever a corpse's contents change;
    /// skipped while a boot-restored DecayAt is still awaiting its RebasePendingTimers fix-up.</summary>
    private void UpdateCorpseDecay(SimItem container)
    {
        // Before the rebase, DecayAt is still relative, so comparing it with Now +
        // EmptyCorpseDecaySeconds would mix an offset with a clock time.
        if (container?.Corpse == null || _pendingRebase.Contains(container.Serial)) return;
        if (container.Contents.Count == 0)
            container.Corpse.DecayAt = Math.Min(container.Corpse.DecayAt, Now + EmptyCorpseDecaySeconds);
    }

    private void AutoPlace(SimItem container, SimItem item)
    {
        // The slot index is the current count, so each placed item goes after the existing ones. A
        // target that isn't a container uses slot zero.
        int slot = container.IsContainer ? container.Contents.Count : 0;
        PlaceAtSlot(container, item, slot);
    }
}

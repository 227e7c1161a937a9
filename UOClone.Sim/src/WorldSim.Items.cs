/*
 * Vendor trade and gold handling. Each vendor kind has a static list of goods, and per-vendor
 * shelves keyed by the vendor's serial track how many of each remain, refilling whenever the
 * restock time passes. Buy checks range, stock, follower slots or pack space and gold, then spends
 * gold through SpendGold and delivers goods through GiveStacked or spawns owned pets. Sell removes
 * an item or part of its stack and pays through GiveGold at the vendor's buyback price. UseScroll
 * writes a scroll's spell into the first book AllSpellbooks returns.
 */
using System;
using System.Collections.Generic;
using UOClone.Shared;

namespace UOClone.Sim;

public sealed partial class WorldSim
{
    public enum VendorKind : byte
    {
        None = 0,
        Alchemist = 1,
        Mage = 2,
        Healer = 3,
        Provisioner = 4,
        Stablemaster = 5,
        Tailor = 6,
        Tavernkeeper = 7,
        Innkeeper = 8,
        Fisherman = 9,
        Armorer = 10,
        Butcher = 11,
        Carpenter = 12,
        Blacksmith = 13,
        Baker = 14,
        Tanner = 15,
        Scribe = 16,
        Jeweler = 17,
        Bowyer = 18,
        Farmer = 19,
        Tinker = 20,
        Cobbler = 21,
    }

    /// <summary>What one vendor has left of each good, and when he restocks.</summary>
    private sealed class VendorShelf
    {
        /// <summary>
        /// Indexed like the StockFor list of the vendor's kind; null until ShelfOf first fills it.
        /// </summary>
        public double RestockAt;
        public int[]? Remaining;
    }

    /// <summary>
    /// Removing the entry means the next ShelfOf for that serial starts a fresh, full shelf.
    /// </summary>
    internal void ForgetVendorShelf(uint serial) => _vendorShelves.Remove(serial);

    private VendorShelf ShelfOf(SimMobile vendor)
    {
        IReadOnlyList<VendorGood> goods = StockFor(vendor.Vendor);
        if (!_vendorShelves.TryGetValue(vendor.Serial, out VendorShelf? shelf))
            _vendorShelves[vendor.Serial] = shelf = new VendorShelf();

        // A restock refills every good to its listed Stock at once, not gradually. A length
        // mismatch with the current goods list also forces a refill so indices stay valid.
        if (shelf.Remaining == null || shelf.Remaining.Length != goods.Count || Now >= shelf.RestockAt)
        {
            shelf.Remaining = new int[goods.Count];
            for (int i = 0; i < goods.Count; i++)
                shelf.Remaining[i] = goods[i].Stock;
            shelf.RestockAt = Now + VendorRestockSeconds;
        }
        return shelf;
    }

    public int RemainingOf(SimMobile vendor, int index)
    {
        int[] remaining = ShelfOf(vendor).Remaining!;
        // Out-of-range indices read as 0 rather than throwing.
        if (index < 0 || index >= remaining.Length) return 0;
        return remaining[index];
    }

    public double RestockCountdown(SimMobile vendor) => Math.Max(0.0, ShelfOf(vendor).RestockAt - Now);

    public static IReadOnlyList<VendorGood> StockFor(VendorKind kind)
    {
        // Kinds without an entry in Stock get an empty list, so callers can bound indices by
        // Count.
        if (!Stock.TryGetValue(kind, out List<VendorGood>? goods))
            return Array.Empty<VendorGood>();
        return goods;
    }

    public int GoldCarried(SimMobile mobile)
    {
        int total = 0;
        if (mobile.BackpackSerial != 0 && _items.TryGetValue(mobile.BackpackSerial, out SimItem? pack))
            CountIn(pack, GoldGraphic, ref total, 0);
        return total;
    }

    public bool SpendGold(SimMobile mobile, int amount)
    {
        // Non-positive amounts succeed without spending; the total is checked before any pile is
        // touched.
        if (amount <= 0) return true;
        if (GoldCarried(mobile) < amount) return false;

        int owed = amount;
        while (owed > 0)
        {
            // Each pass takes the first pile FindByGraphic returns. Owing 150 with piles of 100
            // and 300: the 100 pile is removed, then the 300 pile drops to 250.
            SimItem? pile = FindByGraphic(_items[mobile.BackpackSerial], GoldGraphic, 0);
            if (pile == null) return false;
            // Looked up while the pile is still attached, so the holder can be notified after the
            // pile is removed.
            SimItem? holder = _items.TryGetValue(pile.ParentSerial, out SimItem? parent) ? parent : null;
            if (pile.Amount > owed)
            {
                pile.Amount = (ushort)(pile.Amount - owed);
                owed = 0;
            }
            else
            {
                owed -= pile.Amount;
                Detach(pile);
                _items.Remove(pile.Serial);
            }
            if (holder != null) ContainerChanged?.Invoke(holder);
        }
        return true;
    }

    public SimItem GiveStacked(SimMobile mobile, ushort graphic, ushort amount) =>
        GiveStacked(BackpackOf(mobile), graphic, amount);

    public SimItem GiveStacked(SimItem container, ushort graphic, ushort amount)
    {
        // Merges into the first direct-content pile with the same graphic that is stackable and
        // stays within 65535; a pile of 65500 receiving 50 is skipped and a new item is spawned.
        if (container.Contents != null)
        {
            foreach (uint serial in container.Contents)
            {
                if (_items.TryGetValue(serial, out SimItem? pile) && pile.Graphic == graphic
                    && IsStackable(pile) && pile.Amount + amount <= ushort.MaxValue)
                {
                    pile.Amount = (ushort)(pile.Amount + amount);
                    ContainerChanged?.Invoke(container);
                    return pile;
                }
            }
        }
        return SpawnItemInContainer(container, graphic, amount);
    }

    public void GiveGold(SimMobile mobile, int amount)
    {
        if (amount <= 0) return;
        SimItem pack = BackpackOf(mobile);
        SimItem? pile = FindByGraphic(pack, GoldGraphic, 0);
        // Amounts that would overflow the pile start new piles of at most 65535 each.
        if (pile != null && pile.Amount + amount <= ushort.MaxValue)
        {
            pile.Amount = (ushort)(pile.Amount + amount);
            // Notifies the pile's own holder, falling back to the backpack.
            ContainerChanged?.Invoke(_items.TryGetValue(pile.ParentSerial, out SimItem? holder) ? holder : pack);
            return;
        }
        // Example: 70000 gold spawns piles of 65535 and 4465, and the loop stops once amount goes
        // negative.
        while (amount > 0)
        {
            SpawnItemInContainer(pack, GoldGraphic, (ushort)Math.Min(amount, ushort.MaxValue));
            amount -= ushort.MaxValue;
        }
    }

    public ItemActionResult Buy(SimMobile buyer, SimMobile vendor, int index, int quantity = 1) =>
        Buy(buyer, vendor, index, quantity, out _, out _);

    public ItemActionResult Buy(SimMobile buyer, SimMobile vendor, int index, int quantity, out int bought, out int paid)
    {
        bought = 0;
        paid = 0;
        // Quantity is clamped to 1..100 first and later cut to what remains on the shelf.
        quantity = Math.Clamp(quantity, 1, 100);
        if (buyer.IsDead || vendor == null || vendor.Vendor == VendorKind.None) return ItemActionResult.Invalid;
        if (Distance(buyer.Location, vendor.Location) > VendorRange) return ItemActionResult.OutOfRange;

        IReadOnlyList<VendorGood> goods = StockFor(vendor.Vendor);
        if (index < 0 || index >= goods.Count) return ItemActionResult.NotFound;
        VendorGood good = goods[index];
        VendorShelf shelf = ShelfOf(vendor);
        int[] remaining = shelf.Remaining!;
        // Stays out of stock until Now passes RestockAt, when ShelfOf refills the shelf.
        if (remaining[index] <= 0) return ItemActionResult.OutOfStock;
        quantity = Math.Min(quantity, remaining[index]);

        if (good.Creature != null)
        {
            Action<WorldSim, SimMobile>? build = NpcTemplates.TryByName(good.Creature);
            if (build == null) return ItemActionResult.Invalid;

            // Three follower slots minus one per current follower; asking for 2 pets gets both
            // with one follower, but only one with two followers.
            int slots = 3;
            foreach (SimMobile _ in FollowersOf(buyer)) slots--;
            if (slots <= 0) return ItemActionResult.TooManyFollowers;
            quantity = Math.Min(quantity, slots);

            int cost = good.Price * quantity;
            if (GoldCarried(buyer) < cost) return ItemActionResult.NotEnoughGold;
            // Gold is taken and stock lowered before any pet is spawned.
            SpendGold(buyer, cost);
            remaining[index] -= quantity;
            bought = quantity;
            paid = cost;
            for (int i = 0; i < quantity; i++)
            {
                // Each pet is placed on a free tile near the buyer, built from the named template,
                // then bound to the buyer as owner.
                SimMobile pet = AddMobile(FreeTileNear(buyer.Location));
                build(this, pet);
                pet.OwnerSerial = buyer.Serial;
                MobileSummoned?.Invoke(pet);
            }
            return ItemActionResult.Ok;
        }

        // The 125-item limit is checked once against the pack's direct contents, before any goods
        // are added.
        if (BackpackOf(buyer).Contents.Count >= 125) return ItemActionResult.ContainerFull;
        int price = good.Price * quantity;
        if (GoldCarried(buyer) < price) return ItemActionResult.NotEnoughGold;
        SpendGold(buyer, price);
        remaining[index] -= quantity;
        bought = quantity;
        paid = price;

        if (good.Teaches != SpellId.None)
        {
            for (int i = 0; i < quantity; i++)
            {
                // Each scroll is requested as one unit through GiveStacked, and the returned item
                // is then named and given the spell.
                SimItem scroll = GiveStacked(buyer, good.Graphic, 1);
                scroll.Name = good.Name;
                scroll.TeachesSpell = good.Teaches;
            }
        }
        else if (good.Graphic == SpellTable.SpellbookGraphic)
        {
            for (int i = 0; i < quantity; i++)
            {
                SimItem book = GiveStacked(buyer, good.Graphic, 1);
                book.Name = good.Name;
                // Each bought spellbook starts with an empty spell list.
                book.Spells = new List<SpellId>();
            }
        }
        else if (IsStackable(good.Graphic))
        {
            // Stackable goods arrive in one call carrying the whole quantity; other goods in the
            // else branch arrive one item per call.
            GiveStacked(buyer, good.Graphic, (ushort)quantity);
        }
        else
        {
            for (int i = 0; i < quantity; i++)
                GiveStacked(buyer, good.Graphic, 1);
        }
        return ItemActionResult.Ok;
    }

    public ItemActionResult Sell(SimMobile seller, SimMobile vendor, uint itemSerial, int quantity = 0) =>
        Sell(seller, vendor, itemSerial, quantity, out _, out _);

    public ItemActionResult Sell(SimMobile seller, SimMobile vendor, uint itemSerial, int quantity, out int sold, out int paid)
    {
        sold = 0;
        paid = 0;
        if (seller.IsDead || vendor == null || vendor.Vendor == VendorKind.None) return ItemActionResult.Invalid;
        if (Distance(seller.Location, vendor.Location) > VendorRange) return ItemActionResult.OutOfRange;
        if (!_items.TryGetValue(itemSerial, out SimItem? item)) return ItemActionResult.NotFound;
        // Items the seller does not carry report OutOfRange.
        if (!IsCarriedBy(seller, item)) return ItemActionResult.OutOfRange;
        if (item.Blessed) return ItemActionResult.ItemBlessed;
        if (!item.Movable) return ItemActionResult.Invalid;

        int unitPrice = BuybackOf(vendor.Vendor, item.Graphic);
        if (unitPrice <= 0) return ItemActionResult.NotWanted;

        // A stack amount of 0 counts as one item. A quantity of 0 or less sells the whole stack;
        // selling 5 from 20 leaves 15 and pays five times the unit price.
        int held = Math.Max(1, (int)item.Amount);
        int count = quantity <= 0 ? held : Math.Min(quantity, held);
        SimItem? holder = _items.TryGetValue(item.ParentSerial, out SimItem? parent) ? parent : null;
        if (count >= held)
        {
            Detach(item);
            _items.Remove(item.Serial);
        }
        else
        {
            item.Amount = (ushort)(item.Amount - count);
        }
        if (holder != null) ContainerChanged?.Invoke(holder);

        sold = count;
        paid = unitPrice * count;
        GiveGold(seller, paid);
        return ItemActionResult.Ok;
    }

    public static string? GoodNameOf(VendorKind kind, ushort graphic)
    {
        // The first good with the graphic in the kind's list supplies the name.
        foreach (VendorGood good in StockFor(kind))
            if (good.Graphic == graphic) return good.Name;
        return null;
    }

    public static int BuybackOf(VendorKind kind, ushort graphic)
    {
        foreach (VendorGood good in StockFor(kind))
        {
            // Creatures have no buyback; the first matching item good sets the price, rounded and
            // at least 1.
            if (good.Graphic == graphic && good.Creature == null)
                return Math.Max(1, (int)Math.Round(good.Price * VendorBuyBackRate));
        }
        return 0;
    }

    public static int ListValue(VendorKind kind, ushort graphic, int amount)
    {
        // Unlike BuybackOf, creature goods count here; a listed good is worth at least 1 and an
        // unlisted one 0, which Sells reads as not sold.
        foreach (VendorGood good in StockFor(kind))
            if (good.Graphic == graphic) return Math.Max(1, good.Price * amount);
        return 0;
    }

    public static bool Sells(VendorKind kind, ushort graphic) => ListValue(kind, graphic, 1) > 0;

    /// <summary>The highest price any vendor asks for the graphic; weapons and armour
    /// nobody stocks are valued from their stats.</summary>
    public static int SellValueOf(ushort graphic)
    {
        int value = 0;
        // Scans every vendor kind, ignoring creature goods.
        foreach (KeyValuePair<VendorKind, List<VendorGood>> entry in Stock)
        {
            foreach (VendorGood good in entry.Value)
            {
                if (good.Graphic == graphic && good.Creature == null)
                    value = Math.Max(value, good.Price);
            }
        }
        WeaponStats stats = default;
        // Fallback for unstocked weapons: MaxDamage 20 and StrengthReq 35 give 75. Armour falls
        // back to three times its base value; anything else stays 0.
        if (value == 0 && WeaponTable.TryGet(graphic, out stats))
            value = stats.MaxDamage * 2 + stats.StrengthReq;
        if (value == 0)
        {
            int armor = ArmorTable.BaseOf(graphic);
            if (armor > 0) value = armor * 3;
        }
        return value;
    }

    public ItemActionResult UseScroll(SimMobile reader, SimItem? scroll)
    {
        if (scroll == null || scroll.TeachesSpell == SpellId.None) return ItemActionResult.Invalid;
        if (!IsCarriedBy(reader, scroll)) return ItemActionResult.OutOfRange;

        // Any carried book already holding the spell blocks learning; otherwise the spell goes
        // into the first book returned and the list is re-sorted.
        List<SimItem> books = AllSpellbooks(reader);
        if (books.Count == 0) return ItemActionResult.NoSpellbook;
        foreach (SimItem book in books)
        {
            if (book.Spells != null && book.Spells.Contains(scroll.TeachesSpell))
                return ItemActionResult.AlreadyKnown;
        }

        SimItem target = books[0];
        target.Spells ??= new List<SpellId>();
        target.Spells.Add(scroll.TeachesSpell);
        target.Spells.Sort();

        SimItem? holder = _items.TryGetValue(scroll.ParentSerial, out SimItem? parent) ? parent : null;
        // One scroll is used from a stack; a single scroll is removed from the world.
        if (scroll.Amount > 1)
        {
            scroll.Amount--;
        }
        else
        {
            Detach(scroll);
            _items.Remove(scroll.Serial);
        }
        if (holder != null) ContainerChanged?.Invoke(holder);
        // The book's container is notified as well as the scroll's.
        ContainerChanged?.Invoke(_items[target.ParentSerial]);
        return ItemActionResult.Ok;
    }
}

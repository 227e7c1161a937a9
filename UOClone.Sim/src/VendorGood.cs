using UOClone.Shared;

namespace UOClone.Sim;

/// <summary>
/// One thing a shopkeeper sells: an item graphic, what it reads as in the shop, the price, the most of it on the
/// rack, and optionally the spell it teaches.
/// </summary>
public readonly struct VendorGood(
    ushort graphic, string name, int price, ushort stock = 20, SpellId teaches = 0, string? creature = null)
{
    public readonly ushort Graphic = graphic;
    public readonly string Name = name;
    public readonly int Price = price;
    /// <summary>
    /// The default rack holds 20.
    /// </summary>
    public readonly ushort Stock = stock;
    /// <summary>
    /// 0 means the good teaches no spell.
    /// </summary>
    public readonly SpellId Teaches = teaches;

    /// <summary>The creature this good stands for, if any; null for an ordinary item.</summary>
    public readonly string? Creature = creature;
}

/*
 * Looks up what carving a creature yields by its template name, and tells which item graphics
 * count as blades or as a skinning knife. TryGet returns a CarveYield from a fixed table keyed by
 * template name. The ushort constants name the item graphics for carved goods, and FeluccaBonus is
 * a fixed integer next to them.
 */
using System.Collections.Generic;
namespace UOClone.Shared;
/// <summary>
/// Immutable set of amounts from one carve. Meal only picks which meat item the Meat count is paid
/// in.
/// </summary>
public readonly struct CarveYield {
    public readonly int Hides;
    public readonly int Meat;
    public readonly MeatKind Meal;
    public readonly int Feathers;
    public readonly int Wool;
    /// <summary>
    /// Meal defaults to Ribs, so table entries that pass only hides and meat give ribs.
    /// </summary>
    public CarveYield(int hides = 0, int meat = 0, MeatKind meal = MeatKind.Ribs, int feathers = 0, int wool = 0) {
        Hides = hides; Meat = meat; Meal = meal; Feathers = feathers; Wool = wool;
    }
    /// <summary>
    /// Meal is ignored here, so default(CarveYield) and any entry with all four counts at zero are
    /// empty even though Meal holds a value.
    /// </summary>
    public bool IsEmpty => Hides == 0 && Meat == 0 && Feathers == 0 && Wool == 0;
}
public static class CarveTable {
    public const ushort Hides = 0x1079, CutLeather = 0x1081, RawRibs = 0x09F1, RawBird = 0x09B9, RawLambLeg = 0x1609, Feather = 0x1BD1, Wool = 0x0DF8;
    public const int FeluccaBonus = 2;
    /// <summary>
    /// Matches exact graphic ids, listed in pairs. The skinning knife pair is included, so every
    /// graphic that passes IsSkinningKnife also passes IsBlade.
    /// </summary>
    public static bool IsBlade(int graphic) => graphic switch {
        0x0F51 or 0x0F52 or
        0x13F6 or 0x13F7 or
        0x0EC2 or 0x0EC3 or
        0x0EC4 or 0x0EC5 or // skinning knife
        0x13FE or 0x13FF or
        0x0F5E or 0x0F5F or
        0x0F60 or 0x0F61
            => true, _ => false,
    };
    public static bool IsSkinningKnife(int graphic) => graphic is 0x0EC4 or 0x0EC5;
    /// <summary>
    /// On a miss, yield is left as default, so its IsEmpty is true.
    /// </summary>
    public static bool TryGet(string template, out CarveYield yield) {
        yield = default;
        // Null or empty names return false before the lookup, since a Dictionary throws on a null
        // key. Keys use the default ordinal comparer, so matching is case-sensitive and "Sheep"
        // misses.
        return !string.IsNullOrEmpty(template) && Yields.TryGetValue(template, out yield);
    }
    /// <summary>
    /// Arguments are positional: hides, meat, meat kind, feathers, wool. For example, "sheep" = (0,
    /// 3, LambLeg, 0, 3) gives no hides, three lamb legs, no feathers and three wool. "giant toad"
    /// = (12, 0) gives hides only, with ribs as an unused meat kind.
    /// </summary>
    private static readonly Dictionary<string, CarveYield> Yields = new Dictionary<string, CarveYield>() {
        ["alligator"] = new CarveYield(12, 1),
        ["bird"] = new CarveYield(0, 1, MeatKind.Bird, 25),
        ["black bear"] = new CarveYield(12, 1),
        ["boar"] = new CarveYield(0, 2),
        ["brown bear"] = new CarveYield(12, 1),
        ["bull"] = new CarveYield(15, 10),
        ["bull frog"] = new CarveYield(4, 1),
        ["cat"] = new CarveYield(0, 1),
        ["chicken"] = new CarveYield(0, 1, MeatKind.Bird, 25),
        ["cougar"] = new CarveYield(10, 1),
        ["cow"] = new CarveYield(12, 8),
        ["dire wolf"] = new CarveYield(7, 1),
        ["dog"] = new CarveYield(0, 1),
        ["dolphin"] = new CarveYield(0, 1),
        ["eagle"] = new CarveYield(0, 1, MeatKind.Bird, 36),
        ["giant rat"] = new CarveYield(6, 1),
        ["giant toad"] = new CarveYield(12, 0),
        ["goat"] = new CarveYield(8, 2),
        ["gorilla"] = new CarveYield(6, 1),
        ["great hart"] = new CarveYield(15, 6),
        ["grizzly bear"] = new CarveYield(16, 2),
        ["hind"] = new CarveYield(8, 5),
        ["horse"] = new CarveYield(10, 3),
        ["jack rabbit"] = new CarveYield(1, 1),
        ["llama"] = new CarveYield(12, 1),
        ["mountain goat"] = new CarveYield(12, 2),
        ["panther"] = new CarveYield(10, 1),
        ["pig"] = new CarveYield(0, 1),
        ["polar bear"] = new CarveYield(16, 2),
        ["rabbit"] = new CarveYield(1, 1),
        ["rat"] = new CarveYield(0, 1),
        ["sewer rat"] = new CarveYield(0, 1),
        ["sheep"] = new CarveYield(0, 3, MeatKind.LambLeg, 0, 3),
        ["snow leopard"] = new CarveYield(8, 1),
        ["timber wolf"] = new CarveYield(5, 1),
        ["walrus"] = new CarveYield(12, 1),
        ["white wolf"] = new CarveYield(6, 1),
        ["wolf"] = new CarveYield(6, 1),
        ["balron"] = new CarveYield(0, 1),
        ["bogling"] = new CarveYield(6, 1),
        ["cyclops"] = new CarveYield(0, 4),
        ["daemon"] = new CarveYield(0, 1),
        ["doppleganger"] = new CarveYield(6, 1),
        ["drake"] = new CarveYield(20, 10),
        ["ettin"] = new CarveYield(0, 4),
        ["frost troll"] = new CarveYield(0, 2),
        ["gargoyle"] = new CarveYield(0, 1),
        ["gazer"] = new CarveYield(0, 1),
        ["giant ice serpent"] = new CarveYield(15, 4),
        ["giant serpent"] = new CarveYield(15, 4),
        ["harpy"] = new CarveYield(0, 4, MeatKind.Bird, 50),
        ["headless"] = new CarveYield(0, 1),
        ["hell hound"] = new CarveYield(0, 1),
        ["imp"] = new CarveYield(6, 1),
        ["lava snake"] = new CarveYield(0, 1),
        ["lizardman"] = new CarveYield(12, 1),
        ["mongbat"] = new CarveYield(0, 1),
        ["ogre"] = new CarveYield(0, 2),
        ["ogre lord"] = new CarveYield(0, 2),
        ["ophidian warrior"] = new CarveYield(0, 1),
        ["orc"] = new CarveYield(0, 1),
        ["orcish lord"] = new CarveYield(0, 1),
        ["orcish mage"] = new CarveYield(0, 1),
        ["ratman"] = new CarveYield(8, 0),
        ["ratman archer"] = new CarveYield(8, 0),
        ["ratman mage"] = new CarveYield(8, 1),
        ["scorpion"] = new CarveYield(0, 1),
        ["sea serpent"] = new CarveYield(10, 0),
        ["silver serpent"] = new CarveYield(0, 1),
        ["snake"] = new CarveYield(0, 1),
        ["succubus"] = new CarveYield(0, 1),
        ["titan"] = new CarveYield(0, 4),
        ["troll"] = new CarveYield(0, 2),
        ["wyvern"] = new CarveYield(20, 10),
    };
}

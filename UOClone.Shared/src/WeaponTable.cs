/*
 * Builds a lookup from item graphic to weapon stats, plus a set of graphics held in both hands,
 * once, in the static constructor; callers then read both through TryGet, For and ForcesTwoHands.
 * Add registers each weapon under its base graphic and the next one up, so either facing resolves
 * to the same stats. A few rows also set the optional axe flag, ammunition and range.
 */
using System.Collections.Generic;

namespace UOClone.Shared;

/// <summary>
/// Every weapon by item graphic. Each weapon has two graphics (its two facings), and both are
/// listed.
/// </summary>
public static class WeaponTable
{
    /// <summary>
    /// Ammunition graphics named as Ammo by the bow and the two crossbows; IsRanged on their stats
    /// is true because Ammo is nonzero.
    /// </summary>
    public const ushort Arrows = 0x0F3F;
    public const ushort Bolts = 0x1BFB;

    /// <summary>Bare hands: Wrestling at wrestling speed.</summary>
    public static readonly WeaponStats Fists =
        new(SkillName.Wrestling, CombatMath.WrestlingSpeed, 1, 4, "fists", 0, 0x13D, 0x238, WeaponAnim.Wrestle);

    /// <summary>
    /// Filled by indexer assignment, so a graphic added twice keeps the later row's stats instead
    /// of throwing.
    /// </summary>
    private static readonly Dictionary<ushort, WeaponStats> ByGraphic = new();
    /// <summary>
    /// Both facings of every weapon whose row passes twoHanded as true.
    /// </summary>
    private static readonly HashSet<ushort> TwoHanded = new();

    /// <summary>
    /// Each row reads: graphic, name, skill, speed, minimum and maximum damage, strength needed,
    /// two-handed, swing, then the optional axe flag, ammunition and range. For example, the bow
    /// row gives Archery, speed 20, damage 9 to 41, strength 20, both hands, ammunition Arrows and
    /// a reach of 10 tiles.
    /// </summary>
    static WeaponTable()
    {
        Add(0x0F51, "dagger", SkillName.Fencing, 55, 3, 15, 10, false, WeaponAnim.Pierce1H);
        Add(0x1440, "cutlass", SkillName.Swords, 45, 6, 28, 10, false, WeaponAnim.Slash1H);
        Add(0x13B9, "viking sword", SkillName.Swords, 30, 6, 34, 40, false, WeaponAnim.Slash1H);
        Add(0x0F60, "longsword", SkillName.Swords, 30, 5, 33, 35, false, WeaponAnim.Slash1H);
        Add(0x13B7, "thin longsword", SkillName.Swords, 30, 5, 33, 35, false, WeaponAnim.Slash1H);
        Add(0x13B5, "scimitar", SkillName.Swords, 37, 4, 30, 10, false, WeaponAnim.Slash1H);
        Add(0x0F5E, "broadsword", SkillName.Swords, 35, 5, 29, 25, false, WeaponAnim.Slash1H);
        Add(0x13FE, "katana", SkillName.Swords, 46, 5, 26, 10, false, WeaponAnim.Slash1H);
        Add(0x1400, "kryss", SkillName.Fencing, 53, 3, 28, 10, false, WeaponAnim.Pierce1H);
        Add(0x13F6, "butcher knife", SkillName.Swords, 40, 2, 14, 5, false, WeaponAnim.Slash1H);
        Add(0x0EC2, "cleaver", SkillName.Swords, 40, 2, 13, 10, false, WeaponAnim.Slash1H);
        Add(0x0EC4, "skinning knife", SkillName.Swords, 40, 1, 10, 5, false, WeaponAnim.Slash1H);
        Add(0x0E85, "pickaxe", SkillName.Swords, 35, 1, 15, 25, false, WeaponAnim.Slash1H);
        Add(0x13FA, "large battle axe", SkillName.Swords, 31, 6, 38, 40, true, WeaponAnim.Slash2H, true);
        Add(0x0F4B, "double axe", SkillName.Swords, 37, 5, 35, 45, true, WeaponAnim.Slash2H, true);
        Add(0x0F47, "battle axe", SkillName.Swords, 31, 6, 38, 40, true, WeaponAnim.Slash2H, true);
        Add(0x1442, "two handed axe", SkillName.Swords, 31, 5, 39, 35, true, WeaponAnim.Slash2H, true);
        Add(0x0F49, "axe", SkillName.Swords, 37, 6, 33, 35, true, WeaponAnim.Slash2H, true);
        Add(0x0F45, "executioner's axe", SkillName.Swords, 37, 6, 33, 35, true, WeaponAnim.Slash2H, true);
        Add(0x0F43, "hatchet", SkillName.Swords, 41, 2, 17, 15, true, WeaponAnim.Slash2H, true);
        Add(0x13AF, "war axe", SkillName.Macing, 33, 9, 27, 35, false, WeaponAnim.Bash1H, true);
        Add(0x0F5C, "mace", SkillName.Macing, 30, 8, 32, 20, false, WeaponAnim.Bash1H);
        Add(0x143A, "maul", SkillName.Macing, 32, 10, 30, 20, false, WeaponAnim.Bash1H);
        Add(0x1406, "war mace", SkillName.Macing, 26, 10, 30, 30, false, WeaponAnim.Bash1H);
        Add(0x143C, "hammer pick", SkillName.Macing, 28, 15, 35, 35, false, WeaponAnim.Bash1H);
        Add(0x13B3, "club", SkillName.Macing, 40, 8, 24, 10, false, WeaponAnim.Bash1H);
        Add(0x1438, "war hammer", SkillName.Macing, 31, 8, 36, 40, true, WeaponAnim.Bash2H);
        Add(0x0DF0, "black staff", SkillName.Macing, 35, 8, 33, 35, true, WeaponAnim.Bash2H);
        Add(0x13F8, "gnarled staff", SkillName.Macing, 33, 10, 30, 20, true, WeaponAnim.Bash2H);
        Add(0x0E89, "quarter staff", SkillName.Macing, 48, 8, 28, 30, true, WeaponAnim.Bash2H);
        Add(0x0E81, "shepherd's crook", SkillName.Macing, 30, 3, 12, 10, true, WeaponAnim.Bash2H);
        Add(0x0F4D, "bardiche", SkillName.Swords, 26, 5, 43, 40, true, WeaponAnim.Slash2H);
        Add(0x143E, "halberd", SkillName.Swords, 25, 5, 49, 45, true, WeaponAnim.Slash2H);
        Add(0x1404, "war fork", SkillName.Fencing, 43, 4, 32, 35, true, WeaponAnim.Pierce2H);
        Add(0x1402, "short spear", SkillName.Fencing, 50, 4, 32, 40, true, WeaponAnim.Pierce2H);
        Add(0x0F62, "spear", SkillName.Fencing, 46, 2, 36, 50, true, WeaponAnim.Pierce2H);
        Add(0x0E87, "pitchfork", SkillName.Fencing, 45, 4, 16, 15, true, WeaponAnim.Pierce2H);
        Add(0x13B1, "bow", SkillName.Archery, 20, 9, 41, 20, true, WeaponAnim.Shoot, false, Arrows, 10);
        Add(0x0F4F, "crossbow", SkillName.Archery, 18, 8, 43, 35, true, WeaponAnim.Shoot, false, Bolts, 8);
        Add(0x13FC, "heavy crossbow", SkillName.Archery, 10, 11, 56, 40, true, WeaponAnim.Shoot, false, Bolts, 8);
    }

    private static void Add(ushort graphic, string name, SkillName skill, int speed, int min, int max, int str,
        bool twoHanded, WeaponAnim anim, bool axe = false, ushort ammo = 0, int range = 1)
    {
        // Every weapon from the table gets hit sound 0x23B and miss sound 0x238. The constructor
        // takes the axe flag last, after ammunition and range, unlike Add's own order.
        var stats = new WeaponStats(skill, speed, min, max, name, str, 0x23B, 0x238, anim, ammo, range, axe);
        // graphic + 1 is an int, so the loop runs exactly twice: a base of 0x0F51 covers 0x0F51
        // and 0x0F52.
        for (ushort g = graphic; g <= graphic + 1; g++)
        {
            ByGraphic[g] = stats;
            if (twoHanded) TwoHanded.Add(g);
        }
    }

    /// <summary>
    /// Unlike For, this reports a miss, so a caller can tell an unlisted graphic from a listed
    /// weapon; on a miss stats is left at its default.
    /// </summary>
    public static bool TryGet(ushort graphic, out WeaponStats stats) => ByGraphic.TryGetValue(graphic, out stats);

    /// <summary>The weapon's stats, or Fists for a graphic that is no weapon.</summary>
    public static WeaponStats For(ushort graphic) => ByGraphic.TryGetValue(graphic, out var s) ? s : Fists;

    /// <summary>Weapons held in both hands whatever the tile data says.</summary>
    public static bool ForcesTwoHands(ushort graphic) => TwoHanded.Contains(graphic);
}

using System.Collections.Generic;

namespace UOClone.Shared;

/// <summary>One potion: what it does, its name, and what alchemy takes to brew it.</summary>
public readonly struct PotionInfo
{
    public readonly PotionKind Kind;
    public readonly string Name;
    public readonly double MinSkill;
    public readonly Reagent Reagent;
    public readonly int ReagentCount;

    public PotionInfo(PotionKind kind, string name, double minSkill, Reagent reagent, int reagentCount)
    {
        Kind = kind; Name = name; MinSkill = minSkill; Reagent = reagent; ReagentCount = reagentCount;
    }
}

/// <summary>
/// Every potion by bottle graphic.
/// </summary>
public static class PotionTable
{
    public static readonly IReadOnlyDictionary<ushort, PotionInfo> All = new Dictionary<ushort, PotionInfo>
    {
        [0x0F0C] = new(PotionKind.Heal, "a heal potion", 0, Reagent.Ginseng, 1),
        [0x0F07] = new(PotionKind.Cure, "a cure potion", 25, Reagent.Garlic, 3),
        [0x0F0B] = new(PotionKind.Refresh, "a refresh potion", 0, Reagent.BlackPearl, 1),
        [0x0F09] = new(PotionKind.Strength, "a strength potion", 25, Reagent.MandrakeRoot, 2),
        [0x0F08] = new(PotionKind.Agility, "an agility potion", 15, Reagent.BloodMoss, 1),
        [0x0F0A] = new(PotionKind.Poison, "a poison potion", 20, Reagent.NightShade, 2),
        [0x0F0D] = new(PotionKind.Explosion, "an explosion potion", 35, Reagent.SulfurousAsh, 3),
    };

    public static bool IsPotion(ushort graphic) => All.ContainsKey(graphic);

    /// <summary>Only meaningful for a graphic IsPotion accepts; any other graphic reads as Heal.</summary>
    public static PotionKind KindOf(ushort graphic) => All.TryGetValue(graphic, out var p) ? p.Kind : default;

    public static string NameOf(ushort graphic) => All.TryGetValue(graphic, out var p) ? p.Name : "";
}

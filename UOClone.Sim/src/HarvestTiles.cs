using UOClone.Shared;

namespace UOClone.Sim;

/// <summary>
/// Which tools harvest what, and which land and static tiles yield ore, wood or fish.
/// </summary>
public static class HarvestTiles
{
    /// <summary>Strokes a new harvest tool lasts.</summary>
    public const int ToolLife = 50;

    /// <summary>Pickaxes and shovels mine, axes chop, fishing poles fish; both facings of each.</summary>
    public static HarvestKind ToolKind(ushort graphic) => graphic switch
    {
        0x0E85 or 0x0E86 or 0x0F39 or 0x0F3A => HarvestKind.Mine,
        0x0DBF or 0x0DC0 => HarvestKind.Fish,
        _ => WeaponTable.TryGet(graphic, out var w) && w.IsAxe ? HarvestKind.Chop : HarvestKind.None,
    };

    /// <summary>How many strokes a tool of this graphic has when new; 0 for anything that never wears out.</summary>
    public static int ToolUses(ushort graphic) => ToolKind(graphic) == HarvestKind.None ? 0 : ToolLife;

    /// <summary>What the target cursor asks for.</summary>
    public static string ToolPrompt(HarvestKind kind) => kind switch
    {
        HarvestKind.Mine => "Where do you wish to dig?",
        HarvestKind.Chop => "Which tree do you wish to chop?",
        HarvestKind.Fish => "Where do you wish to fish?",
        _ => "",
    };

    // Tile ids of the client's art: mountainside land, open water (land and static), tree trunks.
    public static bool IsMiningLand(int id) => id is >= 0x0DC and <= 0x0E7 or >= 0x0EC and <= 0x0F7 or >= 0x0FC and <= 0x107 or >= 0x10C and <= 0x117;
    /// <summary>No static counts as ore-bearing rock: mining is done on mountainside land.</summary>
    public static bool IsMiningStatic(int id) => false;
    public static bool IsWaterLand(int id) => id is >= 0x0A8 and <= 0x0AB or 0x136 or 0x137;
    public static bool IsWaterStatic(int id) => id is >= 0x1796 and <= 0x17B2;
    public static bool IsTreeStatic(int id) => id is >= 0x0CCA and <= 0x0CE3 and not 0x0CCF and not 0x0CD9;
}

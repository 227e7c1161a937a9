using System;

namespace UOClone.Shared;

/// <summary>
/// The character rules that the server applies and the client explains: vitals and carrying
/// from the stats, how fast they come back, and bandaging.
/// </summary>
public static class GameRules
{
    /// <summary>Hit points = 50 + Strength / 2.</summary>
    public static int HitsMax(int str) => 50 + str / 2;

    /// <summary>Carry limit in stones = 40 + 3.5 × Strength.</summary>
    public static int MaxWeight(int str) => (int)(40 + 3.5 * str);

    /// <summary>Seconds a bandage takes; quicker hands finish sooner, never under 3.</summary>
    public static double BandageSeconds(int dex) => Math.Max(3.0, 11.0 - dex / 20.0);

    /// <summary>Healing decides whether a bandage takes at all.</summary>
    public static double BandageSuccessChance(double healing) => Math.Clamp((healing + 20) / 120.0, 0.2, 0.95);

    /// <summary>Anatomy, more than Healing, decides how much a bandage mends.</summary>
    public static int BandageHeal(double healing, double anatomy) => 3 + (int)(healing / 10 + anatomy / 5);

    /// <summary>Seconds per hit point regained at rest.</summary>
    public static double HitsRegenSeconds(int str) => Math.Max(1.0, 10.0 - str / 25.0);

    /// <summary>Seconds per stamina point regained.</summary>
    public static double StamRegenSeconds(int dex) => Math.Max(0.5, 4.0 - dex / 40.0);

    /// <summary>Seconds per mana point regained; Meditation skill shortens it and meditating halves it.</summary>
    public static double ManaRegenSeconds(int intel, double meditation, bool meditating) =>
        Math.Max(0.5, (8.0 - intel / 25.0) * (1 - meditation / 200.0) * (meditating ? 0.5 : 1));

    /// <summary>
    /// Items that a double-click uses where they lie rather than picks up: ore (smelted at a
    /// forge) and a bank check (cashed in the bank box).
    /// </summary>
    public static bool UseBeatsPickup(ushort graphic) => graphic is 6585 or 5360;
}

namespace UOClone.Sim;

/// <summary>
/// Where guards answer: the town areas that door generation walks (the dungeon area aside).
/// </summary>
public static class GuardZones
{
    private static readonly (int X1, int Y1, int X2, int Y2)[] Towns =
    {
        (250, 750, 775, 1330), (525, 2095, 925, 2430), (1025, 2155, 1265, 2310), (1635, 2430, 1705, 2508),
        (1775, 2605, 2165, 2975), (1055, 3520, 1570, 4075), (2860, 3310, 3120, 3630), (2470, 1855, 3950, 3045),
        (3425, 990, 3900, 1455), (4175, 735, 4840, 1600), (2375, 330, 3100, 1045), (2100, 1090, 2310, 1450),
        (1495, 1400, 1550, 1475), (1085, 1520, 1415, 1910), (1410, 1500, 1745, 1795),
    };

    public static bool IsGuardedAt(int x, int y)
    {
        foreach (var t in Towns)
            if (x >= t.X1 && x <= t.X2 && y >= t.Y1 && y <= t.Y2) return true;
        return false;
    }
}

/*
 * Fills the static vendor stock once, before WorldSim is first used, and tests graphics against
 * fixed smith's-work ranges.
 */
namespace UOClone.Sim;

public sealed partial class WorldSim
{
    static WorldSim()
    {
        BuildStock();
    }

    private static bool IsSmithsWork(ushort graphic) =>
        graphic is >= 0x1B72 and <= 0x1B7B
                or >= 0x1408 and <= 0x1419
                or >= 0x1410 and <= 0x1415
                or >= 0x13BB and <= 0x13BF
                or >= 0x13EB and <= 0x13F0;
}

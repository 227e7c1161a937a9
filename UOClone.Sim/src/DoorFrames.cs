using System.Collections.Generic;

namespace UOClone.Sim;

/// <summary>
/// The static ids of the four doorway frame pieces that door generation pairs across a gap. The
/// ids belong to the game's art, which can't be had here, so no id is listed yet and no doorway
/// is found until they are.
/// </summary>
public static class DoorFrames
{
    private static readonly HashSet<ushort> West = new(), East = new(), North = new(), South = new();

    public static bool IsWest(ushort id) => West.Contains(id);
    public static bool IsEast(ushort id) => East.Contains(id);
    public static bool IsNorth(ushort id) => North.Contains(id);
    public static bool IsSouth(ushort id) => South.Contains(id);
}

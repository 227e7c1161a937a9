/*
 * Turns a Direction's low three bits into one-tile X and Y offsets from two eight-entry tables,
 * and counts it diagonal when all NorthEast bits are set.
 */
namespace UOClone.Shared;

public static class DirectionExtensions
{
    private static readonly sbyte[] DX = [0, 1, 1, 1, 0, -1, -1, -1];

    private static readonly sbyte[] DY = [-1, -1, 0, 1, 1, 1, 0, -1];

    public static int DeltaX(this Direction d) => DX[(byte)d & 7];
    public static int DeltaY(this Direction d) => DY[(byte)d & 7];
    public static bool IsDiagonal(this Direction d) => (d & Direction.NorthEast) == Direction.NorthEast;
}

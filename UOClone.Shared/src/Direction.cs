namespace UOClone.Shared;

/// <summary>
/// The eight facings, clockwise from north; diagonals are the odd values.
/// </summary>
public enum Direction : byte
{
    North = 0,
    NorthEast = 1,
    East = 2,
    SouthEast = 3,
    South = 4,
    SouthWest = 5,
    West = 6,
    NorthWest = 7,
}

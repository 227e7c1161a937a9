namespace UOClone.Shared;

/// <summary>
/// A world tile position: X and Y on the map, Z the signed height.
/// </summary>
public readonly record struct Point3D(int X, int Y, sbyte Z);

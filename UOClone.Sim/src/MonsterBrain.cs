using System;
using UOClone.Shared;

namespace UOClone.Sim;

/// <summary>
/// How a mobile turns toward what it deals with.
/// </summary>
public static class MonsterBrain
{
    /// <summary>
    /// The facing from one tile toward another: the eight directions split the circle into
    /// 45-degree slices. The same tile faces north.
    /// </summary>
    public static Direction DirectionTo(Point3D from, Point3D to)
    {
        int dx = to.X - from.X, dy = to.Y - from.Y;
        if (dx == 0 && dy == 0) return Direction.North;
        // Angle clockwise from north (y grows southward), rounded to the nearest eighth.
        double angle = Math.Atan2(dx, -dy);
        return (Direction)(((int)Math.Round(angle / (Math.PI / 4)) + 8) & 7);
    }
}

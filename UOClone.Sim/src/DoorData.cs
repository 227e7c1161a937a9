using UOClone.Shared;

namespace UOClone.Sim;

/// <summary>
/// A door's state: where and how it stands shut, whether it is open and when it swings back,
/// and the other half of a double door.
/// </summary>
public sealed class DoorData
{
    /// <summary>0..7; picks the graphic pair and the swing offset.</summary>
    public byte Facing;
    public Point3D ClosedLocation;
    public ushort ClosedGraphic;
    public bool Open;
    public double CloseAt;
    /// <summary>The linked door of a pair; 0 for a single door.</summary>
    public uint Link;
}

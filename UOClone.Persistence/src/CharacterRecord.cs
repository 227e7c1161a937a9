using UOClone.Shared;

namespace UOClone.Persistence;

/// <summary>One account's character as the characters table keeps it: who, where, and the
/// serials of the pack and bank box its items hang from.</summary>
public sealed class CharacterRecord
{
    public uint Serial;
    public long AccountId;
    public string Name;
    public Point3D Location;
    public Direction Facing;
    public uint BackpackSerial;
    public uint BankSerial;
    public int Hue;
    public bool Female;
}

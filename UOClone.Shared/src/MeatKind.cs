namespace UOClone.Shared;

/// <summary>The kind of raw meat a carve leaves.</summary>
public enum MeatKind : byte
{
    Ribs,
    Bird,
    LambLeg,
}

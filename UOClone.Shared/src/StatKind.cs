namespace UOClone.Shared;

/// <summary>Stat a spell applies to.</summary>
public enum StatKind : byte
{
    /// <summary>
    /// Explicit values pin each stat's byte, so these stay stable if members are reordered.
    /// </summary>
    Str = 0,
    Dex = 1,
    Int = 2,
}

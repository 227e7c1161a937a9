namespace UOClone.Shared;

/// <summary>
/// How a mobile (or a corpse) reads to others; 0 means none, as for an item that is no corpse.
/// </summary>
public enum Notoriety : byte
{
    Innocent = 1,
    Ally = 2,
    Gray = 3,
    Criminal = 4,
    Enemy = 5,
    Murderer = 6,
    Invulnerable = 7,
}

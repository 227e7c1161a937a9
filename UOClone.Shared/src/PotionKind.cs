namespace UOClone.Shared;

/// <summary>What drinking a potion does.</summary>
public enum PotionKind : byte
{
    Heal,
    Cure,
    Refresh,
    Strength,
    Agility,
    Poison,
    Explosion,
}

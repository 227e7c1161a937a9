namespace UOClone.Shared;

/// <summary>The swing a weapon is drawn with.</summary>
public enum WeaponAnim : byte
{
    Wrestle,
    Slash1H,
    Pierce1H,
    Bash1H,
    Slash2H,
    Pierce2H,
    Bash2H,
    Shoot,
}

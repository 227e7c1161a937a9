namespace UOClone.Shared;

/// <summary>
/// What a weapon swings with: its skill, speed, damage range, strength need, sounds and swing,
/// and for a bow the ammunition it uses and how far it shoots.
/// </summary>
public readonly struct WeaponStats
{
    public readonly SkillName Skill;
    public readonly int Speed;
    public readonly int MinDamage, MaxDamage;
    public readonly string Name;
    public readonly int StrengthReq;
    public readonly ushort HitSound, MissSound;
    public readonly WeaponAnim Anim;
    /// <summary>Ammunition graphic a ranged weapon uses up; 0 for melee.</summary>
    public readonly ushort Ammo;
    /// <summary>Reach in tiles; 1 for melee.</summary>
    public readonly int MaxRange;
    /// <summary>Axes add Lumberjacking to their damage.</summary>
    public readonly bool IsAxe;

    public WeaponStats(SkillName skill, int speed, int minDamage, int maxDamage, string name, int strengthReq,
        ushort hitSound, ushort missSound, WeaponAnim anim, ushort ammo = 0, int maxRange = 1, bool isAxe = false)
    {
        Skill = skill; Speed = speed; MinDamage = minDamage; MaxDamage = maxDamage; Name = name;
        StrengthReq = strengthReq; HitSound = hitSound; MissSound = missSound; Anim = anim;
        Ammo = ammo; MaxRange = maxRange; IsAxe = isAxe;
    }

    public bool IsRanged => Ammo != 0;

    /// <summary>The same weapon with another damage range.</summary>
    public WeaponStats WithDamage(int min, int max) =>
        new(Skill, Speed, min, max, Name, StrengthReq, HitSound, MissSound, Anim, Ammo, MaxRange, IsAxe);

    /// <summary>The damage range multiplied by a factor, rounded down.</summary>
    public WeaponStats Scaled(double factor) => WithDamage((int)(MinDamage * factor), (int)(MaxDamage * factor));
}

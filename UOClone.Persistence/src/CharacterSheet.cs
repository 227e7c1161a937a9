using System.Collections.Generic;
using UOClone.Shared;

namespace UOClone.Persistence;

/// <summary>A saved character's stats and skills, read by name for the admin panel whether the
/// character is online or not.</summary>
public sealed class CharacterSheet
{
    public uint Serial;
    public string Name;
    public int Str, Dex, Int, Hits, Stam, Mana;
    public bool IsDead;
    public int MurderCounts;

    /// <summary>Each saved skill's value and lock; a skill without a row is 0 and Up.</summary>
    public readonly Dictionary<SkillName, (double Value, SkillLock Lock)> Skills = new();
}

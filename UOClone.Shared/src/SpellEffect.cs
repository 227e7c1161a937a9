namespace UOClone.Shared;

/// <summary>
/// What a spell actually DOES once it resolves.
///
/// Kept as an enum so every spell can be described declaratively —
/// "this icon casts a fire field" instead of a hand-rolled switch
/// per spell.
/// </summary>
public enum SpellEffect : byte
{
    /// <summary>
    /// Zero is the default for an unset byte, so an effect nobody filled in reads as NotImplemented
    /// rather than as a real effect.
    /// </summary>
    NotImplemented = 0,

    // Damage / healing.
    Damage,       // flat damage to the locked target
    /// <summary>
    /// Members after this one take implicit values in declaration order, so inserting or reordering
    /// shifts every later byte and breaks client and server that exchange or store them.
    /// </summary>
    AreaDamage,   // splash to a radius (Earthquake)
    Heal,         // heal target (Greater Heal family)
    Cure,         // remove poison
    ArchCure,     // remove poison from the target and those nearby

    // Buffs / debuffs.
    Poison,       // apply the Poison bar
    BuffStr,      // target raises Strength for the duration
    BuffDex,      // Dexterity (Agility)
    BuffInt,      // Intelligence (Cunning)
    DebuffStr,    // target loses Strength
    DebuffDex,    // Dexterity (Clumsy)
    DebuffInt,    // Intelligence (Feeblemind)
    BlessAll,     // target gets Str + Dex + Int at once (Bless)
    CurseAll,     // target loses Str + Dex + Int at once (Curse)
    MassCurse,    // curse on the target and those nearby (Mass Curse)
    Protection,   // caster's armor raised for the duration
    ArchProtection,
    ReactiveArmor,
    MagicReflect,
    ManaDrain,    // drain mana from the target
    ManaVampire,  // steal mana from the locked target
    Paralyze,     // freeze target for the duration
    Teleport,     // move the caster to another tile
    Invisibility, // make the target invisible
    Reveal,       // break invisibility on target + nearby
    NightSight,   // lift the darkness around the target

    // Misc.
    Resurrect,    // revive a dead player
    CreateFood,   // conjure food for the caster

    // Field spells (ground-target; Fire/Poison/Paralyze/Energy/Wall).
    FireField,
    PoisonField,
    ParalyzeField,
    EnergyField,
    WallOfStone,
    DispelField,  // walls break instantly

    // Summoning.
    Summon,       // conjure a creature near the caster
    Gate,         // open a gate to a standable spot
}

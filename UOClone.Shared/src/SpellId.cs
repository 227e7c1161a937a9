namespace UOClone.Shared;

/// <summary>
/// Every spell, in SpellTable's order (by circle, alphabetical within a circle); the byte is what
/// is stored and sent, and 0 is no spell.
/// </summary>
public enum SpellId : byte
{
    None = 0,
    Clumsy, CreateFood, Feeblemind, Heal, MagicArrow, NightSight, ReactiveArmor, Weaken,
    Agility, Cunning, Cure, Harm, MagicTrap, MagicUntrap, Protection, Strength,
    Bless, Fireball, MagicLock, Poison, Telekinesis, Teleport, Unlock, WallOfStone,
    ArchCure, ArchProtection, Curse, FireField, GreaterHeal, Lightning, ManaDrain, Recall,
    BladeSpirits, DispelField, Incognito, MagicReflection, MindBlast, Paralyze, PoisonField, SummonCreature,
    Dispel, EnergyBolt, Explosion, Invisibility, Mark, MassCurse, ParalyzeField, Reveal,
    ChainLightning, EnergyField, Flamestrike, GateTravel, ManaVampire, MassDispel, MeteorSwarm, Polymorph,
    Earthquake, EnergyVortex, Resurrection, SummonAirElemental, SummonDaemon, SummonEarthElemental,
    SummonFireElemental, SummonWaterElemental,
}

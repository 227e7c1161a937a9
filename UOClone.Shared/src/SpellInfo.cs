/*
 * Holds one spell's fixed data as an immutable struct whose constructor sets every field from its
 * arguments. The three derived properties read only Effect, and IsBeneficial hands that effect to
 * SpellTable to classify.
 */
namespace UOClone.Shared;

/// <summary>
/// One spell's entry in SpellTable.
/// </summary>
public readonly struct SpellInfo
{
    public readonly SpellId Id;
    public readonly string Name;
    public readonly int Circle;
    public readonly int Mana;
    public readonly double MinSkill;
    public readonly double CastSeconds;
    public readonly SpellEffect Effect;
    public readonly SpellTarget Target;
    /// <summary>Low and high ends of the amount; only Heal, Damage and AreaDamage set them.</summary>
    public readonly int MinEffect, MaxEffect;
    public readonly string Words;
    public readonly Reagent[] Reagents;

    /// <summary>
    /// Arguments map one to one onto the fields in declaration order, so a table row reads like the
    /// field list from Id through Reagents.
    /// </summary>
    public SpellInfo(SpellId id, string name, int circle, int mana, double minSkill, double castSeconds,
        SpellEffect effect, SpellTarget target, int minEffect, int maxEffect, string words, Reagent[] reagents)
    {
        Id = id; Name = name; Circle = circle; Mana = mana; MinSkill = minSkill; CastSeconds = castSeconds;
        Effect = effect; Target = target; MinEffect = minEffect; MaxEffect = maxEffect; Words = words;
        Reagents = reagents;
    }

    public bool Heals => Effect == SpellEffect.Heal;
    public bool Implemented => Effect != SpellEffect.NotImplemented;
    public bool IsBeneficial => SpellTable.IsBeneficialEffect(Effect);
}

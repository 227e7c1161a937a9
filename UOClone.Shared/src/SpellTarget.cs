namespace UOClone.Shared;

/// <summary>
/// What kind of thing a spell needs picked once it's chosen.
/// </summary>
public enum SpellTarget : byte
{
    /// <summary>Doesn't need a target at all — strike-and-go.</summary>
    None = 0,
    /// <summary>Needs a specific mobile.</summary>
    Mobile = 1,
    /// <summary>Needs a ground tile — magic fields, Earthquake, Wall of
    /// Stone — to land the effect somewhere other than at the caster.</summary>
    Ground = 2,
}

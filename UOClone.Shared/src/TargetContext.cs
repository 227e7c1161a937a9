namespace UOClone.Shared;

/// <summary>
/// What kind of thing the targeting cursor is asking the player to
/// pick: a hostile to hit, an ally to cast a support spell on
/// (Bless, Cure), a ground tile for a location-cast (Earthquake,
/// field spells), or an item.
/// </summary>
public enum TargetContext : byte
{
    /// <summary>
    /// Zero is the default, so an unset context reads as None rather than as Combat.
    /// </summary>
    None = 0,
    Combat,
    Support,
    Location,
    Item,
}

namespace UOClone.Shared;

/// <summary>
/// How the client shows a spell's graphic; the byte goes out in SpellEffectMsg.kind.
/// </summary>
public enum EffectKind : byte
{
    /// <summary>Flies from the source location to the target location.</summary>
    LocationToLocation = 1,
}

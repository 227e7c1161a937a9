using UOClone.Shared;

namespace UOClone.Sim;

/// <summary>
/// What a corpse remembers of the one who died: who it was, who may loot it first and until
/// when, when it rots, and whether it has been looted or carved.
/// </summary>
public sealed class CorpseData
{
    public uint OwnerSerial;
    public string OwnerName;
    public Notoriety OwnerNotoriety;
    public bool OwnerWasPlayer;
    /// <summary>The NPC template of the dead creature; empty for a player.</summary>
    public string OwnerTemplate;
    /// <summary>The killer (or the killer's owner) who may loot first; 0 for none.</summary>
    public uint ClaimSerial;
    public double ClaimExpires;
    public double DecayAt;
    public bool Looted, Carved;

    /// <summary>Once the claim has run out anyone may loot.</summary>
    public bool IsFreeToLoot(double now) => now >= ClaimExpires;
}

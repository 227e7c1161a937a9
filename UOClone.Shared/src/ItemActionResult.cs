namespace UOClone.Shared;

/// <summary>
/// Outcome of an item action (move, equip, use, buy, sell...); Ok is the only success. The
/// server sends a refusal to the client as a byte, and the client words it. A second name for
/// the same refusal shares its value, so both sides read it alike.
/// </summary>
public enum ItemActionResult : byte
{
    Ok,
    OK = Ok,
    Done,
    Invalid,
    NotFound,
    OutOfRange,
    TooFar = OutOfRange,
    CannotReach = OutOfRange,
    ContainerFull,
    TooManyItems = ContainerFull,
    SlotOccupied,
    LayerOccupied = SlotOccupied,
    TooHeavyToCarry,
    NotEnoughWeight = TooHeavyToCarry,
    CantAfford,
    NotEnoughGold = CantAfford,
    NoInterest,
    NotWanted = NoInterest,
    AlreadyHaveSpell,
    AlreadyKnown = AlreadyHaveSpell,
    NoSpellbook,
    CursedRefused,
    ItemBlessed = CursedRefused,
    SecureContainer = CursedRefused,
    OutOfStock,
    FollowerLimit,
    TooManyFollowers = FollowerLimit,
    CantMove,
    CantWearThat,
    WrongLayer,
    CannotUse,
    NotAContainer,
    NoEffect,
    Occupied,
}

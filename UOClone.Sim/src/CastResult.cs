/*
 * Lists the outcomes a spell-cast attempt can report; Ok is zero, so a default-initialised value
 * reads as Ok.
 */
namespace UOClone.Sim;

public enum CastResult
{
    Ok,
    NotTargeting,
    NoSpellbook,
    NotInBook,
    NotEnoughMana,
    TooUnskilled,
    NoTarget,
    OutOfRange,
    AlreadyCasting,
    NoReagents,
    NotImplemented,
    CannotSee,
    Blocked,
    NotInTown,
    Invalid,
}

/*
 * Lists the outcomes an attack request can report; Ok is zero, so it is the default.
 */
namespace UOClone.Sim;

public enum AttackResult
{
    Ok,
    NotFound,
    Invalid,
    NotInWarMode,
}

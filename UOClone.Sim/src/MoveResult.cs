/*
 * Lists the outcomes of a move request; Moved is zero and the default value.
 */
namespace UOClone.Sim;

public enum MoveResult
{
    Moved,
    Turned,
    TooSoon,
    Blocked,
}

/*
 * Commands a pet can be given, stored in one byte; None is zero and the default.
 */
namespace UOClone.Sim;

public enum PetCommand : byte
{
    None,
    Follow,
    Stay,
    Guard,
    Patrol,
    Kill,
    Release,
}

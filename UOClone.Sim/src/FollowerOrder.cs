/*
 * Orders a follower can hold, stored in one byte; Follow is zero and the default.
 */
namespace UOClone.Sim;

public enum FollowerOrder : byte
{
    Follow,
    Stay,
    Guard,
    Patrol,
}

namespace UOClone.Shared;

/// <summary>
/// An account's staff rank, stored as a byte in the save and sent as one to the client; each
/// rank includes the ones below it.
/// </summary>
public enum AccessLevel : byte
{
    Player = 0,
    Counselor = 1,
    GameMaster = 2,
    Administrator = 3,
}

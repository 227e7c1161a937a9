namespace UOClone.Shared;

/// <summary>
/// A skill's arrow: Up rises with use (the default), Down gives way to others at the cap,
/// Locked never moves. The skills window cycles through them in this order.
/// </summary>
public enum SkillLock : byte
{
    Up = 0,
    Down = 1,
    Locked = 2,
}

using UOClone.Shared;

namespace UOClone.Sim;

/// <summary>
/// A step a client sent ahead: its direction, gait, the tag its answer carries, and when it was queued.
/// </summary>
public readonly record struct QueuedStep(Direction Dir, bool Run, int Tag, double QueuedAt);

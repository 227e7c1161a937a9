namespace UOClone.Shared;

/// <summary>
/// Step pacing shared by the server's movement and the client's prediction.
/// </summary>
public static class MoveConstants
{
    public const double WalkSeconds = 0.4, RunSeconds = 0.2;

    /// <summary>Seconds one step takes; a mount halves it.</summary>
    public static double StepSecondsFor(bool running, bool mounted) => (running ? RunSeconds : WalkSeconds) * (mounted ? 0.5 : 1);
}

/*
 * Holds a victim serial, strike and despawn times, and whether striking happened.
 */
namespace UOClone.Sim;

public sealed partial class WorldSim
{
    private struct GuardDuty
    {
        public uint Victim;
        public double StrikeAt;
        public double DespawnAt;
        public bool Struck;
    }
}

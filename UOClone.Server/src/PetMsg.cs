using Mirror;

namespace UOClone.Server
{
    /// <summary>One tamed creature's standing order.</summary>
    public enum PetOrder : byte
    {
        /// <summary>
        /// These values travel as the byte PetOrderMsg.order, so existing numbers must stay stable.
        /// </summary>
        Attack = 0,
        Guard = 1,
        Follow = 2,
        Stay = 3,
        Patrol = 4,
        Release = 5,
    }

    /// <summary>Client to server: give a tamed creature an order.</summary>
    public struct PetOrderMsg : NetworkMessage
    {
        public uint followerNetId;
        /// <summary>
        /// This is a PetOrder value sent as a byte.
        /// </summary>
        public byte order;
    }
}

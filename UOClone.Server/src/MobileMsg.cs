using Mirror;

namespace UOClone.Server
{
    /// <summary>Client to server: mount a tamed creature the player is allowed to ride.</summary>
    public struct MountMsg : NetworkMessage
    {
        /// <summary>
        /// This is the Mirror netId of the creature, not an item serial.
        /// </summary>
        public uint targetNetId;
    }

    /// <summary>Client to server: get off the creature being ridden.</summary>
    public struct DismountMsg : NetworkMessage { }

    /// <summary>Client to server: snoop into another mobile's pack.</summary>
    public struct SnoopMsg : NetworkMessage
    {
        /// <summary>
        /// This is the Mirror netId of the mobile whose pack is opened.
        /// </summary>
        public uint targetNetId;
    }
}

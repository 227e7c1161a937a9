using Mirror;

namespace UOClone.Server
{
    /// <summary>One item lying in the world, as a client draws it.</summary>
    public struct WorldItemData
    {
        public uint serial;
        public ushort graphic;
        public ushort amount;
        public ushort hue;
        public int x;
        public int y;
        /// <summary>
        /// z is an sbyte, so heights range from -128 to 127.
        /// </summary>
        public sbyte z;
        public string name;
        public byte notoriety;
        public bool isContainer;
        public bool isCorpse;
        public bool looted;
        public bool empty;
        public bool movable;
        public bool exceptional;
        public bool blessed;
        public string crafter;
    }

    /// <summary>Server to client: every world item in one sector.</summary>
    public struct SectorItemsMsg : NetworkMessage
    {
        /// <summary>
        /// The message carries every item in the sector, so the client can replace its whole set
        /// for this key.
        /// </summary>
        public long sectorKey;
        public WorldItemData[] items;
    }

    /// <summary>Server to client: an item appeared in the world.</summary>
    public struct WorldItemAddMsg : NetworkMessage
    {
        public WorldItemData item;
    }

    /// <summary>Server to client: an item left the world.</summary>
    public struct WorldItemRemoveMsg : NetworkMessage
    {
        public uint serial;
    }

    /// <summary>Server to client: several items left the world.</summary>
    public struct WorldItemsRemoveMsg : NetworkMessage
    {
        /// <summary>
        /// This is the batch form of WorldItemRemoveMsg.
        /// </summary>
        public uint[] serials;
    }

    /// <summary>Server to client: a sound played at a world position.</summary>
    public struct WorldSoundMsg : NetworkMessage
    {
        public ushort sound;
        public int x;
        public int y;
    }

    /// <summary>Client to server: the player's view is up; send the items around it.</summary>
    public struct ItemsReadyMsg : NetworkMessage { }
}

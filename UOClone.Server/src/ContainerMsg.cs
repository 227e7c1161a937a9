using Mirror;

namespace UOClone.Server
{
    /// <summary>A container's contents, sent when it is opened or refreshed.</summary>
    public struct ContainerContentsMsg : NetworkMessage
    {
        public uint parentSerial; // 0 for a container opened as its own gump
        public uint serial;       // the opened container
        public ushort graphic;    // the container's own appearance
        public string name;       // title-bar text (a corpse's carrier, or the container's own name)
        public bool isCorpse;     // owner may grab these filtered
        public bool hasLootRights; // a taken corpse: anyone may take, but not put things in
        public bool isOwn;         // the requester's own body: stows are permitted
        public ContainerItemData[] items;
    }

    /// <summary>One item inside an opened container, at its gump position.</summary>
    public struct ContainerItemData
    {
        public uint serial;
        public ushort graphic;
        /// <summary>
        /// This is a ushort, so one stack holds at most 65535.
        /// </summary>
        public ushort amount;
        public ushort hue;
        public ushort cx, cy; // position within the container gump
        public bool isContainer; // opens a nested gump on double-click
        public string name;
        public bool exceptional, blessed;
        public string crafter;
    }

    /// <summary>Client to server: close an open container gump.</summary>
    public struct CloseContainerMsg : NetworkMessage
    {
        /// <summary>
        /// This matches the ContainerContentsMsg.serial of the gump being closed.
        /// </summary>
        public uint serial;
    }

    /// <summary>Client to server: open a container gump bar (own pack, or a corpse this player owns).</summary>
    public struct OpenContainerMsg : NetworkMessage
    {
        public uint serial;
    }

    /// <summary>
    /// A genuine item-to-container move (the server re-validates; clients never authoritatively move).
    /// </summary>
    public struct MoveItemMsg : NetworkMessage
    {
        public uint serial;     // item being moved
        public uint containerSerial; // destination container
        public ushort cx, cy;   // gump slot within the destination
        public ushort amount;   // portion of a stack (0 or ≥ amount = whole stack)
        public bool intoContainer; // client indication; the server decides ownership itself
    }

    /// <summary>Client to server: put an item (or part of a stack) into the player's pack.</summary>
    public struct StowItemMsg : NetworkMessage
    {
        public uint serial;
        /// <summary>
        /// This gives the portion of the stack to stow.
        /// </summary>
        public ushort amount;
    }

    /// <summary>Client to server: stack an item onto matching stacks.</summary>
    public struct AutoStackMsg : NetworkMessage
    {
        public uint serial;
    }

    /// <summary>Client to server: pool matching stacks in a container together.</summary>
    public struct PoolStacksMsg : NetworkMessage
    {
        public uint serial;
    }
}

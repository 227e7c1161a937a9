using Mirror;

namespace UOClone.Server
{
    /// <summary>Client to server: take a visible world item to stack in hand.</summary>
    public struct PickUpRequestMsg : NetworkMessage
    {
        public uint serial;
    }

    /// <summary>Client to server: put the held item down at a world position.</summary>
    public struct DropItemAtMsg : NetworkMessage
    {
        public uint serial;
        /// <summary>
        /// These are tile coordinates; no z is sent.
        /// </summary>
        public int x, y;
        public ushort amount; // how much of a held stack was set down (≥ its amount = all of it)
        public bool destroyBlessed; // confirmed: they really mean to destroy a Blessed item
    }

    /// <summary>Client to server: wear a held item, dropping it at the paperdoll point.</summary>
    public struct EquipItemMsg : NetworkMessage
    {
        public uint serial;
    }

    /// <summary>Client to server: take off what occupies an equipment layer, returning it to the pack.</summary>
    public struct UnequipItemMsg : NetworkMessage
    {
        /// <summary>
        /// This is the layer number, as in EquippedItemData.layer.
        /// </summary>
        public byte layer;
    }

    /// <summary>Client to server: use (double-click) an item.</summary>
    public struct UseItemMsg : NetworkMessage
    {
        public uint serial;
    }

    /// <summary>Client to server: use again the item used last.</summary>
    public struct UseLastMsg : NetworkMessage { }

    /// <summary>Server to client: an item action was refused, spoken as a quiet system line.</summary>
    public struct ItemActionFailedMsg : NetworkMessage
    {
        public uint serial; // 0 when the action targeted a position rather than one item
        public byte reason; // ItemActionResult
    }
}

using Mirror;

namespace UOClone.Server
{
    /// <summary>Client to server: ask another player to trade.</summary>
    public struct TradeRequestMsg : NetworkMessage
    {
        public uint targetNetId;
    }

    /// <summary>Client to server: put an item on the trade window.</summary>
    public struct TradeOfferMsg : NetworkMessage
    {
        public uint serial;
    }

    /// <summary>Client to server: take an offered item back off the trade window.</summary>
    public struct TradeRetractMsg : NetworkMessage
    {
        public uint serial;
    }

    /// <summary>Client to server: accept or withdraw acceptance of the current trade.</summary>
    public struct TradeAcceptMsg : NetworkMessage
    {
        /// <summary>
        /// A false value withdraws an acceptance given earlier.
        /// </summary>
        public bool accepted;
    }

    /// <summary>Client to server: close the trade window, returning every offer.</summary>
    public struct TradeCancelMsg : NetworkMessage { }

    /// <summary>Server to client: the trade window's full state.</summary>
    public struct TradeStateMsg : NetworkMessage
    {
        public bool active;
        public string partnerName;
        /// <summary>
        /// When both flags are true, both sides have accepted the current offers.
        /// </summary>
        public bool myAccept;
        public bool theirAccept;
        /// <summary>
        /// These reuse container item rows. mine lists the receiving client's own offers.
        /// </summary>
        public ContainerItemData[] mine;
        public ContainerItemData[] theirs;
    }
}

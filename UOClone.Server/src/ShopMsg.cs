using Mirror;

namespace UOClone.Server
{
    /// <summary>Client to server: please open this vendor's buy window. The server answers with ShopContentsMsg.</summary>
    public struct OpenShopMsg : NetworkMessage
    {
        public uint vendorNetId;
    }

    /// <summary>Server to client: one vendor's stock, the window's full contents.</summary>
    public struct ShopContentsMsg : NetworkMessage
    {
        public uint vendorNetId;
        public string vendorName;
        public int gold; // coins in hand, for the buys and the we-do-not-have
        public int restockSeconds; // seconds until next restock
        public VendorGoodData[] goods;
    }

    /// <summary>One line of a vendor's buy window: what it shows and, so the price is never a surprise, what it asks.</summary>
    public struct VendorGoodData
    {
        public ushort graphic;
        public string name;
        /// <summary>
        /// This is the price for one unit.
        /// </summary>
        public int price;
        public int available; // how many are left in stock
        public int buyback; // what a sell of one is quoted at the same visit (0 if it will not buy one)
    }

    /// <summary>Client to server: buy this many of that line. The server recomputes everything and is the one that decides.</summary>
    public struct BuyItemMsg : NetworkMessage
    {
        public uint vendorNetId;
        /// <summary>
        /// This indexes ShopContentsMsg.goods as last sent. If the stock list has changed since, it
        /// may point elsewhere.
        /// </summary>
        public int index;
        /// <summary>
        /// This is an int, so zero or negative values can arrive from a client.
        /// </summary>
        public int quantity;
    }

    /// <summary>Client to server: sell these lines back. Each is taken at the quoted amount, so nothing sells that left the hand between the gesture and the server.</summary>
    public struct SellItemsMsg : NetworkMessage
    {
        public uint vendorNetId;
        public SellLineData[] lines;
    }

    /// <summary>One stack the buyer offered, named by serial and by how many of it.</summary>
    public struct SellLineData
    {
        public uint serial;
        /// <summary>
        /// This is a ushort, capped at 65535 like item amounts.
        /// </summary>
        public ushort quantity;
    }

    /// <summary>Client to server: cash this check.</summary>
    public struct CashCheckMsg : NetworkMessage
    {
        public uint serial;
    }

    /// <summary>Server to client: confirm cashing a check, with the text to show.</summary>
    public struct CashCheckConfirmMsg : NetworkMessage
    {
        public uint serial;
        public string text;
    }
}

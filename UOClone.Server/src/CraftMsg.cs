using Mirror;

namespace UOClone.Server
{
    /// <summary>One craftable entry in a server-sent gump menu.</summary>
    public struct CraftEntryData
    {
        public string name;
        public float minSkill;
        public bool canMake; // the player's tool and materials check out right now
        public string category; // gump category; "" falls into Miscellaneous
        public ushort output; // result sprite for the gump
        public string materials; // "50 iron ingots" etc., drawn under the name
        public float success; // chance bounds at the player's current skill
        /// <summary>
        /// This is the exceptional chance at the current skill, on the same scale as success.
        /// </summary>
        public float exceptional;
        public string secondSkill; // optional secondary skill, e.g. Tinkering for a deed
        public float secondMin;
        public bool secondOk; // the player reaches secondMin right now
        public int held; // the consumable the player already has on them (0 = n/a)
        public bool recycle; // this row is a broken-down resource return, not a craftable
    }

    /// <summary>Which resource a craft-container slot takes or shows.</summary>
    public enum CraftSlot : byte { Resource, Deposit }

    /// <summary>The crafting gump: one category or the whole menu.</summary>
    public struct CraftMenuMsg : NetworkMessage
    {
        /// <summary>
        /// This is shown against each entry's minSkill.
        /// </summary>
        public float playerSkill;
        public bool refresh; // the gump is already open: refresh it instead of layering another
        public uint toolSerial; // the worked tool in use; the gump's container slots key off it
        public string title;
        public CraftEntryData[] entries;
    }

    /// <summary>One line of a crafting result note.</summary>
    public struct CraftResultMsg : NetworkMessage
    {
        public bool ok;
        public bool exceptional;
        public int spent;
        public int returned;
    }

    /// <summary>User picked an entry from the open crafting menu.</summary>
    public struct CraftRequestMsg : NetworkMessage
    {
        public uint toolSerial; // the SmithHammer used: its container slots feed this craft
        /// <summary>
        /// This is a position in the entries array last sent. Being a byte, it caps a menu at 256
        /// entries. It points at the wrong row if the menu changed before the request arrived.
        /// </summary>
        public byte index;
    }

    /// <summary>Set or clear a craft container's resource or deposit slot.</summary>
    public struct CraftContainerPickMsg : NetworkMessage
    {
        public uint toolSerial;
        public byte slot; // CraftSlot: 0 resource, 1 deposit
        public bool clear;
    }

    /// <summary>A tool was clicked with a container's target cursor: the server will ask further targets.</summary>
    public struct CraftContainerMsg : NetworkMessage
    {
        public uint toolSerial;
        /// <summary>
        /// This is a CraftSlot value, as in CraftContainerPickMsg.slot.
        /// </summary>
        public byte slot;
        public uint serial;
        public ushort graphic;
        public string name;
    }
}

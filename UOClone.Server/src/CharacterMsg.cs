using Mirror;

namespace UOClone.Server
{
    /// <summary>Character-sheet stats the way the classic "show stats" gump gives them.</summary>
    public struct CharacterSheetMsg : NetworkMessage
    {
        public string name;
        /// <summary>
        /// The field is called intel because int is a C# keyword.
        /// </summary>
        public int str, dex, intel;
        public int hits, hitsMax;
        public int stam, stamMax;
        public int mana, manaMax;
        public int weight, weightMax;
        public EquippedItemData[] equipment;
        public SkillData[] skills; // non-zero skills only
        public byte accessLevel;
    }

    /// <summary>One equipped item shown on the paperdoll.</summary>
    public struct EquippedItemData
    {
        public uint serial;
        public ushort graphic;
        public ushort hue;
        /// <summary>
        /// This is the same layer number that UnequipItemMsg.layer refers to.
        /// </summary>
        public byte layer;
        public string name;
        public bool exceptional;
        public bool blessed;
        public string crafter;
    }

    /// <summary>One skill on the skill list, with its Lock state.</summary>
    public struct SkillData
    {
        public byte skill;
        public float value;
        /// <summary>
        /// This is a SkillLock value, as in SetSkillLockMsg.state.
        /// </summary>
        public byte skillLock;
    }

    /// <summary>Client to server: set one skill's Up/Down/Locked state.</summary>
    public struct SetSkillLockMsg : NetworkMessage
    {
        public byte skill;
        public byte state; // SkillLock
    }

    /// <summary>Client to server: the player is stuck; move them to walkable ground nearby.</summary>
    public struct StuckRequestMsg : NetworkMessage { }

    /// <summary>Client to server: take the player back to the spawn point.</summary>
    public struct WarpToSpawnMsg : NetworkMessage { }

    /// <summary>Client to server: lay a DEv-authored definition down somewhere.</summary>
    public struct DevCommandMsg : NetworkMessage
    {
        public string text;
    }

    /// <summary>Server to client: the outcome report of a DevCommandMsg, one line per try.</summary>
    public struct DevReplyMsg : NetworkMessage
    {
        public string text;
    }

    /// <summary>Client to server: a new character from the creation screen.</summary>
    public struct CreateCharacterMsg : NetworkMessage
    {
        public string name;
        public bool female;
        public int str, dex, intel;
        /// <summary>
        /// The three chosen skills pair with value1, value2 and value3 by position.
        /// </summary>
        public byte skill1, skill2, skill3;
        public int value1, value2, value3;
        /// <summary>
        /// This is an int, unlike the ushort hue used on items.
        /// </summary>
        public int hue;
    }

    /// <summary>Server to client: the character could not be created, and why.</summary>
    public struct CharacterRejectedMsg : NetworkMessage
    {
        public string reason;
    }

    /// <summary>Server to client: the account has no character yet; show the creation screen.</summary>
    public struct NeedCharacterMsg : NetworkMessage { }
}

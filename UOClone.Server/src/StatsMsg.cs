using Mirror;

namespace UOClone.Server
{
    /// <summary>Client to server: cast a spell by id (the server re-resolves mana, cooldown, LOS).</summary>
    public struct CastSpellMsg : NetworkMessage
    {
        /// <summary>
        /// The spell id is a byte.
        /// </summary>
        public byte spell;
    }

    /// <summary>Client to server: the world target the string cursor selected.</summary>
    public struct SpellTargetMsg : NetworkMessage
    {
        public uint targetNetId;
        public uint itemSerial;
        /// <summary>
        /// This flag says whether tileX/tileY hold a chosen tile, since 0,0 is itself a valid tile.
        /// </summary>
        public bool hasTile;
        public int tileX;
        public int tileY;
    }

    /// <summary>Client to server: use a skill (taming, hiding, peacemaking, tracking…).</summary>
    public struct UseSkillMsg : NetworkMessage
    {
        public byte skill;
    }

    /// <summary>Client to server: the client's cast options (move-cancels-cast), restated whenever they change.</summary>
    public struct SetCastOptionsMsg : NetworkMessage
    {
        public bool moveCancelsCast;
    }

    /// <summary>
    /// Server to client: the local player's full spellbook in one message —
    /// hasBook false means no magery skill at all.
    /// </summary>
    public struct SpellbookMsg : NetworkMessage
    {
        public bool hasBook;
        /// <summary>
        /// These are the spell ids the player knows.
        /// </summary>
        public byte[] spells;
    }

    /// <summary>Server to client: the cast-speed window / screen flash for the local player.</summary>
    public struct CastBarMsg : NetworkMessage
    {
        public bool active;
        /// <summary>
        /// This is the cast duration in seconds.
        /// </summary>
        public float seconds;
        public string spellName;
    }

    /// <summary>Server to client: a spell pose / beam / equip flash for any cast.</summary>
    public struct SpellEffectMsg : NetworkMessage
    {
        public ushort graphic;
        public byte kind; // 0 target bolt, 1 at-caster flash, 2 none yet
        public ushort sound;
        public int fromX, fromY, fromZ;
        public int toX, toY, toZ;
    }

    /// <summary>Server to client: the local player's buff bar contents.</summary>
    public struct BuffBarMsg : NetworkMessage
    {
        public BuffData[] buffs;
    }

    /// <summary>One status icon: which do-it effect and the seconds left on it.</summary>
    public struct BuffData
    {
        public byte effect;
        /// <summary>
        /// These are the seconds remaining at the time of sending.
        /// </summary>
        public float seconds;
        public string name;
    }

    /// <summary>Server to client: open the crosshair targeting cursor (harmful/helpful highlight).</summary>
    public struct TargetCursorMsg : NetworkMessage
    {
        public bool active;
        public string spellName; // cancel tooltip when active
        public bool harmful;
        public byte context; // TargetContext: 0 None, 1 Combat, 2 Support, 3 Location, 4 Item
    }

    /// <summary>Client to server: the open target cursor was dismissed without a pick.</summary>
    public struct CancelTargetMsg : NetworkMessage { }
}

using Mirror;

namespace UOClone.Server
{
    /// <summary>Admin operations, accepted only when the session is at GM+ level.</summary>
    public enum AdminOp : byte
    {
        /// <summary>
        /// These numbers travel as the byte in AdminRequestMsg.op and AdminSheetMsg.op. Renumbering
        /// an existing value changes what old clients ask for, so add new operations only at the
        /// end.
        /// </summary>
        Panel = 0,     // request the live game-stat snapshot
        SaveWorld = 1, // Text = snapshot path ("" = default)
        Shutdown = 2,  // flush + exit
        CharList = 3,  // Text = filter; lists accounts' saved character names
        CharLoad = 4,  // Text = exact character name
        TemplateList = 5, // Text = filter; lists saved NPC templates
        TemplateLoad = 6, // Text = exact template name: seeds the form with it
        AreaList = 7,     // Text = filter; lists saved areas
        AreaSave = 8,     // Text = name; X/Y/Z the centre point
        AreaDelete = 9,   // Text = name
        TeleportTo = 10,  // X/Y/Z the centre point
        TeleportArea = 11, // Text = area name
        TeleportPlayer = 12, // X/Y/Z the destination, Text = target name
        CharSave = 13,    // Text = target name ("" = self)
        TemplateSave = 14, // Text = template name from the creation form
        TemplateDelete = 15, // Text = template name
        SummonPlayer = 16, // Text = target name; pulls them to the GM
        SummonAll = 17,    // pulls every other player to the GM
        ItemSpawn = 18,    // X/Y/Z the centre; flag = movable; text = "graphic|name"
        Dupe = 19,
        Lockdown = 20,
        Resupply = 21,
    }

    /// <summary>Client to server: a privileged operation.</summary>
    public struct AdminRequestMsg : NetworkMessage
    {
        /// <summary>
        /// This is a plain byte, not AdminOp. Any client can send a value outside the enum, and the
        /// handler has to cope with it.
        /// </summary>
        public byte op;     // AdminOp
        /// <summary>
        /// This field carries more than the SaveWorld path. Depending on op it is a filter, an
        /// exact name, or "graphic|name" for ItemSpawn.
        /// </summary>
        public string text; // SaveWorld path
        public bool flag;
        public int x, y, z;
    }

    /// <summary>One row of the player list in the stats panel.</summary>
    public struct AdminPlayerRow
    {
        public string name;
        public string account;
        public byte access;
        public int x;
        public int y;
        public int hits;
        public int hitsMax;
        public bool dead;
        public int pingMs; // round trip in ms; -1 when not measured (NetworkTime inactive)
    }

    /// <summary>Server to client: the live stats snapshot backing the panel.</summary>
    public struct AdminStatsMsg : NetworkMessage
    {
        /// <summary>
        /// Mirror writes message fields in declaration order. Reordering or inserting fields
        /// changes the wire layout, so client and server must build from the same definition.
        /// </summary>
        public int connections;
        public int playersInWorld;
        public int mobiles;
        public int items;
        public int spawners;
        public int aiAwake; // creatures in the AI active radius
        public int followerBrains; // tamed creatures driving autonomous AI

        public float serverFps;
        public int targetFps;
        public float tickMs;     // last sim tick duration
        public float tickPeakMs; // worst tick since the last snapshot

        public float uptimeSeconds;
        public float sinceLastSaveSeconds;
        /// <summary>
        /// This is in seconds, the same unit as sinceLastSaveSeconds, so the two can be compared
        /// directly.
        /// </summary>
        public float autosaveInterval;
        public float lastSaveMs;
        public int lastSaveItems;
        public int saveFailures; // cumulative failed autosaves

        /// <summary>
        /// This is a long because a managed heap above 2 GiB would overflow an int.
        /// </summary>
        public long managedMemoryBytes;
        /// <summary>
        /// There is one row per player in the world. The array may be empty.
        /// </summary>
        public AdminPlayerRow[] players;
    }

    /// <summary>Server to client: the result of an admin operation.</summary>
    public struct AdminResultMsg : NetworkMessage
    {
        /// <summary>
        /// This echoes the op of the request it answers, so the client can tell replies apart.
        /// </summary>
        public byte op;
        public bool ok;
        public string text;
    }

    /// <summary>Server to client: saved character names (filtered) for the admin staff list.</summary>
    public struct AdminCharListMsg : NetworkMessage
    {
        public AdminCharRow[] rows;
    }

    /// <summary>One row of the admin staff list: a saved character and whether they are online.</summary>
    public struct AdminCharRow
    {
        public string name;
        public bool online;
    }

    /// <summary>Server to client: saved NPC template names (filtered) for the creation list.</summary>
    public struct AdminTemplateListMsg : NetworkMessage
    {
        public string[] names;
    }

    /// <summary>Server to client: the saved teleport areas (filtered).</summary>
    public struct AdminAreaListMsg : NetworkMessage
    {
        public AdminAreaRow[] rows;
    }

    /// <summary>One saved area: its name and centre point.</summary>
    public struct AdminAreaRow
    {
        public string name;
        public int x;
        public int y;
        public int z;
    }

    /// <summary>Which stat an admin edit touches.</summary>
    public enum AdminStatField : byte
    {
        Str = 0,
        Dex = 1,
        Int = 2,
        Hits = 3,
        Stam = 4,
        Mana = 5,
    }

    /// <summary>One stat value in an admin edit.</summary>
    public struct AdminStatEdit
    {
        public byte field; // AdminStatField
        public int value;
    }

    /// <summary>One skill value in an admin edit.</summary>
    public struct AdminSkillEdit
    {
        /// <summary>
        /// The skill id is a byte, so at most 256 skills can be addressed.
        /// </summary>
        public byte skill;
        /// <summary>
        /// This is a float so fractional skill values survive the edit.
        /// </summary>
        public float value;
    }

    /// <summary>Server to client: a loaded character or template for the admin editor.</summary>
    public struct AdminCharDataMsg : NetworkMessage
    {
        public bool found;
        /// <summary>
        /// This holds the explanation shown when found is false.
        /// </summary>
        public string reason;
        public string name;
        public bool online;
        public bool isTemplate;
        public AdminStatEdit[] stats;
        public AdminSkillEdit[] skills;
        public int hitsMax;
        public int stamMax;
        public int manaMax;
        /// <summary>
        /// These are the live in-world values, shown next to the edited base stats.
        /// </summary>
        public int liveStr;
        public int liveDex;
        public int liveInt;
    }

    /// <summary>Client to server: an edited character sheet or template to store.</summary>
    public struct AdminSheetMsg : NetworkMessage
    {
        /// <summary>
        /// This is CharSave or TemplateSave. For CharSave an empty text means the GM's own
        /// character.
        /// </summary>
        public byte op; // AdminOp
        public string text;
        public AdminStatEdit[] stats;
        public AdminSkillEdit[] skills;
    }

    /// <summary>One line of a resupply list: what graphic and how many.</summary>
    public struct AdminResupplyRow
    {
        public ushort graphic;
        /// <summary>
        /// This is a ushort, so one row asks for at most 65535.
        /// </summary>
        public ushort amount;
    }

    /// <summary>Server to client: a container's resupply list for editing.</summary>
    public struct AdminResupplyMsg : NetworkMessage
    {
        public uint containerSerial;
        public string containerName;
        public AdminResupplyRow[] rows;
    }

    /// <summary>Client to server: the edited resupply list for a container.</summary>
    public struct AdminResupplySaveMsg : NetworkMessage
    {
        public uint containerSerial;
        public AdminResupplyRow[] rows;
    }

    /// <summary>One spawner as shown to staff.</summary>
    public struct AdminSpawnerData
    {
        /// <summary>
        /// The spawner id is a long. It is separate from the uint serials used for items.
        /// </summary>
        public long id;
        public int x;
        public int y;
        public int z;
        public string template;
        public float respawnSeconds;
        public bool alive;
        public float respawnIn;
    }

    /// <summary>Server to client: the spawner list and the outcome of the last spawner operation.</summary>
    public struct AdminSpawnerListMsg : NetworkMessage
    {
        public bool viewOn;
        public string result;
        public AdminSpawnerData[] spawners;
    }

    /// <summary>Client to server: an operation on one spawner.</summary>
    public struct AdminSpawnerOpMsg : NetworkMessage
    {
        public byte op;
        /// <summary>
        /// This names the spawner by AdminSpawnerData.id.
        /// </summary>
        public long id;
        public int x;
        public int y;
        public int z;
        public string template;
        public float respawnSeconds;
    }

    /// <summary>Client to server: turn the spawner view on or off.</summary>
    public struct AdminSpawnerViewMsg : NetworkMessage
    {
        public bool on;
    }
}

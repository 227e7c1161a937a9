namespace UOClone.Server
{
    /// <summary>Which journal tab a line belongs to; sent as a byte in ChatLineMsg.channel and
    /// GameMessageMsg.channel. A plain broadcast arrives as All (0).</summary>
    public enum ChatChannel : byte
    {
        All = 0,
        /// <summary>Speech heard nearby.</summary>
        Local = 1,
        Party = 2,
        Guild = 3,
        Combat = 4,
        System = 5,
        /// <summary>Words of power and actions shown over the one who does them.</summary>
        Emote = 6,
    }
}

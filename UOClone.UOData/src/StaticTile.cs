namespace UOClone.UOData
{
    /// <summary>
    /// One static: graphic, x and y within its block, z and hue.
    /// </summary>
    public readonly struct StaticTile
    {
        public readonly ushort Id;
        /// <summary>
        /// X and Y are offsets within the block, not world coordinates.
        /// </summary>
        public readonly byte X, Y;
        /// <summary>
        /// Z is a signed height, in the same range as land.
        /// </summary>
        public readonly sbyte Z;
        public readonly ushort Hue;
        public StaticTile(ushort id, byte x, byte y, sbyte z, ushort hue)
        {
            Id = id;
            X = x;
            Y = y;
            Z = z;
            Hue = hue;
        }
    }
}

namespace UOClone.UOData
{
    /// <summary>
    /// One land cell: its tile id and height.
    /// </summary>
    public readonly struct LandCell
    {
        /// <summary>
        /// Z is signed, so heights range from -128 to 127.
        /// </summary>
        public readonly ushort Id;
        public readonly sbyte Z;
        public LandCell(ushort id, sbyte z)
        {
            Id = id;
            Z = z;
        }
    }
}

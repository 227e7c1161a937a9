namespace UOClone.UOData
{
    /// <summary>
    /// One static tile's entry in tiledata: flags, weight, worn layer, height, name and the
    /// animation id that a wearable is drawn with.
    /// </summary>
    public readonly struct StaticTileData
    {
        public readonly TileFlag Flags;
        public readonly byte Weight;
        /// <summary>
        /// The record's quality byte, which for a wearable is the layer it is worn on.
        /// </summary>
        public readonly byte Layer;
        public readonly byte Height;
        public readonly string Name;
        public readonly ushort AnimId;
        public StaticTileData(TileFlag flags, byte weight, byte quality, byte height, string name, ushort animId)
        {
            Flags = flags;
            Weight = weight;
            Layer = quality;
            Height = height;
            Name = name;
            AnimId = animId;
        }
    }
}

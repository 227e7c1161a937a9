/*
 * Parses the tile property file into fixed arrays of 16384 land records and 65536 static records.
 * Any file whose size differs from the one layout it reads is rejected before parsing starts.
 * Records come in groups of 32, and each group is preceded by a 4-byte header that is read and
 * discarded. Fixed 20-byte names are trimmed at their first zero byte.
 */
using System;
using System.IO;
using System.Text;

namespace UOClone.UOData
{
    [Flags]
    public enum TileFlag : ulong
    {
        None = 0,
        Background = 0x1,
        Weapon = 0x2,
        Transparent = 0x4,
        Translucent = 0x8,
        Wall = 0x10,
        Damaging = 0x20,
        Impassable = 0x40,
        Wet = 0x80,
        Surface = 0x200,
        Bridge = 0x400,
        Generic = 0x800,
        Window = 0x1000,
        NoShoot = 0x2000,
        ArticleA = 0x4000,
        ArticleAn = 0x8000,
        Internal = 0x10000,
        Foliage = 0x20000,
        PartialHue = 0x40000,
        NoHouse = 0x80000,
        Map = 0x100000,
        Container = 0x200000,
        Wearable = 0x400000,
        LightSource = 0x800000,
        Animation = 0x1000000,
        HoverOver = 0x2000000,
        NoDiagonal = 0x4000000,
        Armor = 0x8000000,
        Roof = 0x10000000,
        Door = 0x20000000,
        StairBack = 0x40000000,
        StairRight = 0x80000000,
    }

    public readonly struct LandTileData
    {
        public readonly TileFlag Flags;
        public readonly ushort TextureId;
        public readonly string Name;
        public LandTileData(TileFlag flags, ushort textureId, string name)
        { Flags = flags; TextureId = textureId; Name = name; }
    }

    public sealed class TileData
    {
        /// <summary>
        /// Land records are 30 bytes (8 flags, 2 texture, 20 name) and static records are 41 bytes
        /// (8 flags, 13 bytes of fields, 20 name). They come in 512 land groups and 2048 static
        /// groups, each group with a 4-byte header, so 512*964 + 2048*1316 = 3,188,736.
        /// </summary>
        private const long ExpectedSize = 512 * (4 + 32 * 30) + 2048 * (4 + 32 * 41); // 3188736

        public const int LandCount = 0x4000;
        public const int StaticCount = 0x10000;

        // Land tile ids that are not drawn: 2, 475 and 430..437.
        public static bool IsIgnoredLand(int id) =>
            id == 2 || id == 475 || (id >= 430 && id <= 437);

        /// <summary>
        /// Indexed directly by tile id and filled completely by the constructor.
        /// </summary>
        public readonly LandTileData[] Land = new LandTileData[LandCount];
        public readonly StaticTileData[] Statics = new StaticTileData[StaticCount];

        public TileData(string path)
        {
            var fi = new FileInfo(path);
            if (fi.Length != ExpectedSize)
                throw new NotSupportedException($"{path}: size {fi.Length} != {ExpectedSize}; only the post-High-Seas tiledata format is supported");

            using var r = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            for (int i = 0; i < LandCount; i++)
            {
                // The group header comes before records 0, 32, 64 and so on. Reading it at any
                // other index would shift every later field.
                if (i % 32 == 0) r.ReadInt32();
                // All 64 flag bits are kept, including bits TileFlag does not name.
                var flags = (TileFlag)r.ReadUInt64();
                ushort texId = r.ReadUInt16();
                string name = ReadName(r);
                Land[i] = new LandTileData(flags, texId, name);
            }
            for (int i = 0; i < StaticCount; i++)
            {
                if (i % 32 == 0) r.ReadInt32();
                var flags = (TileFlag)r.ReadUInt64();
                // weight (1) quality (1) unk (4) animID (2) unk (2) unk (2) height (1)
                byte weight = r.ReadByte();
                byte quality = r.ReadByte();
                // These fields are read only to keep the reader aligned with the 41-byte record.
                r.ReadInt32();
                ushort animId = r.ReadUInt16();
                _ = r.ReadUInt16();
                _ = r.ReadUInt16();
                byte height = r.ReadByte();
                string name = ReadName(r);
                Statics[i] = new StaticTileData(flags, weight, quality, height, name, animId);
            }
        }

        /// <summary>
        /// Takes the text up to the first zero byte, or all 20 bytes when there is no zero byte.
        /// </summary>
        private static string ReadName(BinaryReader r)
        {
            byte[] raw = r.ReadBytes(20);
            int z = Array.IndexOf(raw, (byte)0);
            if (z < 0) z = raw.Length;
            return Encoding.ASCII.GetString(raw, 0, z);
        }
    }
}

/*
 * Loads a 16-bit colour table once, expanding each RGB555 entry to 8-bit channels, and answers
 * land and static lookups from the two halves of that table.
 */
using System.IO;

namespace UOClone.UOData
{
    /// <summary>RadarCol.mul: 32768x16-bit RGB555 palette. [0]=land tiles, [16384]=statics.</summary>
    public sealed class RadarColFile
    {
        private readonly byte[] _rgba = new byte[32768 * 4];

        public RadarColFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            // A short file leaves the remaining entries all zero, and bytes past 32768 entries are
            // ignored.
            int n = System.Math.Min(data.Length / 2, 32768);
            for (int i = 0; i < n; i++)
            {
                ushort c = (ushort)(data[i * 2] | (data[i * 2 + 1] << 8));
                int r = c >> 10 & 31, g = c >> 5 & 31, b = c & 31;
                // Five bits are widened to eight by repeating the top bits in the low ones, so 31
                // becomes 255 (248|7) and 16 becomes 132 (128|4).
                _rgba[i * 4] = (byte)(r << 3 | r >> 2);
                _rgba[i * 4 + 1] = (byte)(g << 3 | g >> 2);
                _rgba[i * 4 + 2] = (byte)(b << 3 | b >> 2);
                _rgba[i * 4 + 3] = 255;
            }
        }

        /// <summary>
        /// Masking with 0x3FFF keeps ids in 0..16383, so an id of 0x4005 reads entry 5. Static ids
        /// are shifted into the second half.
        /// </summary>
        public (byte r, byte g, byte b) Land(int id) => At(id & 0x3FFF);
        public (byte r, byte g, byte b) Static(int id) => At(0x4000 + (id & 0x3FFF));
        private (byte, byte, byte) At(int index) =>
            (_rgba[index * 4], _rgba[index * 4 + 1], _rgba[index * 4 + 2]);
    }
}

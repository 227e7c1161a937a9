using System;
using System.IO;

namespace UOClone.UOData
{
    /// <summary>
    /// hues.mul: groups of a 4-byte header and 8 hues of 88 bytes each; every hue starts
    /// with its 32-colour ramp.
    /// </summary>
    public sealed class HueFile
    {
        private const int GroupHeader   = 4;
        private const int HueEntrySize  = 88;
        private const int HuesPerGroup  = 8;

        /// <summary>
        /// A 32-colour ramp per hue.
        /// </summary>
        private readonly ushort[][] _hues;

        public int Count => _hues.Length;

        public HueFile(string path)
        {
            byte[] buf = File.ReadAllBytes(path);

            // A group is 4 + 8 * 88 = 708 bytes; a trailing partial group is dropped.
            int groupSize = GroupHeader + HuesPerGroup * HueEntrySize;
            int groups    = buf.Length / groupSize;
            _hues         = new ushort[groups * HuesPerGroup][];

            for (int g = 0; g < groups; g++)
            {
                int group = g * groupSize + GroupHeader;
                for (int i = 0; i < HuesPerGroup; i++)
                {
                    var hue    = new ushort[32];
                    int offset = group + i * HueEntrySize;
                    // Only the first 64 bytes (32 colours) of each 88-byte hue are read.
                    for (int j = 0; j < 32; j++)
                        hue[j] = BitConverter.ToUInt16(buf, offset + j * 2);

                    _hues[g * HuesPerGroup + i] = hue;
                }
            }
        }

        /// <remarks>A ramp (32 colours) for <paramref name="index"/>, or null out of range.</remarks>
        public ushort[] Ramp(int index) => index < 0 || index >= _hues.Length ? null : _hues[index];

        public static bool IsGray(ushort colour)
        {
            // Colours are 15-bit 1-5-5-5, so bit 15 is ignored.
            int r = (colour >> 10) & 0x1F;
            int g = (colour >> 5)  & 0x1F;
            int b = colour         & 0x1F;
            return r == g && g == b;
        }

        /// <remarks><paramref name="hue"/> is UO's 1-based index, so 0 disables it.</remarks>
        public ushort Apply(ushort colour, int hue)
        {
            if (hue <= 0 || colour == 0) return colour;
            int index = hue - 1;
            // Only the red channel (0 to 31) picks the ramp slot, so the result relies on grey
            // input.
            return index < 0 || index >= _hues.Length ? colour : _hues[index][(colour >> 10) & 0x1F];
        }
    }
}

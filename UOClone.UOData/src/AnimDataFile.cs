using System;
using System.IO;

namespace UOClone.UOData
{
    /// <summary>
    /// animdata.mul: groups of 8 entries of 68 bytes, each group led by a 4-byte header.
    /// No index — entry g is at g*68 plus 4 bytes for each group up to and including its own.
    /// </summary>
    public sealed class AnimDataFile
    {
        private const int EntrySize = 68;

        private readonly byte[] _data;

        public AnimDataFile(string path) => _data = File.ReadAllBytes(path);

        public bool TryGet(int graphic, out int[] frames, out byte interval)
        {
            frames = Array.Empty<int>();
            interval = 0;
            // Entry 9 is at 9*68 + 4*2 = 620: the 4-byte headers of groups 0 and 1 lie ahead of
            // it.
            long e = (long)graphic * EntrySize + 4 * ((graphic >> 3) + 1);
            if (e < 0 || e + EntrySize > _data.Length) return false;
            // Byte 64 is not read; 65 holds the frame count and 66 the interval.
            int n = _data[e + 65];
            interval = _data[e + 66];
            // An entry has room for only 64 offsets, so a larger count is rejected.
            if (n <= 0 || n > 64) return false;                 // no frames, or more than an entry holds
            frames = new int[n];
            // Frames are absolute graphics: graphic 100 with offset -2 gives 98.
            for (int i = 0; i < n; i++) frames[i] = graphic + (sbyte)_data[e + i];   // sbyte: offsets can be negative
            return true;
        }
    }
}

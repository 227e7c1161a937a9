/*
 * Decodes a buffer in two passes. Decompress skips four leading bytes and undoes move-to-front
 * coding into a new array. InverseBwt then reads 256 byte counts from the front of that array and
 * orders the bytes that occur with FrequencyOrder. It walks the remaining bytes, using ShiftLeft
 * to keep a candidate list with the current output byte at its front. Inputs too short for a
 * header, or whose counts sum out of range, give an empty array.
 */
using System;

namespace UOClone.UOData
{
    /// <summary>
    /// Undoes a move-to-front pass and then a Burrows–Wheeler transform.
    /// </summary>
    public static class BwtDecompress
    {
        /// <summary>
        /// The first four bytes are not used.
        /// </summary>
        public static byte[] Decompress(byte[] buffer)
        {
            // Needs the four unused bytes plus at least one code byte.
            if (buffer == null || buffer.Length < 5) return Array.Empty<byte>();

            // Move-to-front table.
            var mtfTable = new byte[256];
            for (int i = 0; i < 256; i++) mtfTable[i] = (byte)i;

            int    offset   = 4;
            byte   code     = buffer[offset++];
            // Sized to the bytes after the four unused ones.
            var    result   = new byte[buffer.Length - 4];
            int    resultN  = 0;

            while (offset < buffer.Length)
            {
                // The code is a position in the table, and the byte found at that position is the
                // decoded value.
                byte key = mtfTable[code];
                // The chosen byte moves to the front: with code 2, [a,b,c] becomes [c,a,b].
                for (int j = code; j > 0; j--) mtfTable[j] = mtfTable[j - 1];
                mtfTable[0] = key;

                result[resultN++] = key;
                code = buffer[offset++];
            }

            return InverseBwt(result);
        }

        private static byte[] InverseBwt(byte[] input)
        {
            // The first 1024 bytes are 256 little-endian 4-byte counts, one per byte value.
            if (input.Length < 256 * 4) return Array.Empty<byte>();

            var skip = new byte[256];
            for (int i = 0; i < 256; i++) skip[i] = (byte)i;

            // Per byte: its count, then its next position, then the end of its run.
            var table = new int[256 * 3];
            for (int i = 0; i < 256; i++)
                table[i] = input[i * 4]
                         | input[i * 4 + 1] << 8
                         | input[i * 4 + 2] << 16
                         | input[i * 4 + 3] << 24;

            int n = 0;
            for (int i = 0; i < 256; i++) n += table[i];
            // The counts' sum is the output length. A sum that wraps negative, or exceeds
            // 268435456 bytes, is rejected.
            if (n <= 0 || n > 256 * 1024 * 1024) return Array.Empty<byte>();

            int total = 0;
            for (int i = 0; i < 256; i++) if (table[i] != 0) total++;

            var sorted = FrequencyOrder(table);

            // Lay out each byte's run, most frequent first.
            int running = 0;
            int index   = 0;
            // Worked case: counts a=3 and b=1 give the sorted order [a,b]. Then a's next position
            // is 1 and its end is 3, and b's next position is 4 and its end is 4. The data byte at
            // the start of each run selects the skip slot for that symbol.
            for (; index < total; index++)
            {
                byte b = sorted[index];
                skip[input[running + 256 * 4]] = b;
                table[b + 256] = running + 1;
                running       += table[b];
                table[b + 512] = running;
            }

            var result = new byte[n];
            byte symbol = skip[0];
            int  resultOff = 0;
            int  sortedOff = total;

            while (resultOff < n)
            {
                result[resultOff++] = symbol;

                // This symbol's run is used up. It leaves the front, and the list shrinks by one
                // slot.
                if (table[symbol + 256] >= table[symbol + 512])
                {
                    if (--sortedOff >= 0)
                    {
                        ShiftLeft(skip, sortedOff);
                        symbol = skip[0];
                    }
                }
                else
                {
                    // The rank comes from the data area at the symbol's next position, after the
                    // 1024-byte header.
                    int rank = input[table[symbol + 256] + 256 * 4];
                    ++table[symbol + 256];
                    if (rank != 0)
                    {
                        // With skip [x,y,z], symbol x and rank 2, the shift gives [y,z,z], the
                        // store gives [y,z,x], and y becomes the next symbol.
                        ShiftLeft(skip, rank);
                        skip[(byte)rank] = symbol;
                        symbol           = skip[0];
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The bytes that occur, most frequent first; on a tie the lower byte comes first.
        /// </summary>
        private static byte[] FrequencyOrder(int[] counts)
        {
            var c = new int[256];
            Array.Copy(counts, c, 256);

            var order = new byte[256];
            int produced = 0;

            for (int placed = 0; placed < 256; placed++)
            {
                // Strict greater-than keeps the lowest byte on ties. A zero maximum means no
                // remaining byte occurs, so the returned order holds only the bytes that occur.
                int largest = 0, position = 0;
                for (int i = 0; i < 256; i++)
                    if (c[i] > largest) { position = i; largest = c[i]; }

                if (largest == 0) break;

                order[produced++] = (byte)position;
                c[position]       = 0;
            }

            return order;
        }

        private static void ShiftLeft(byte[] list, int max)
        {
            // Copies slots 1 to max into 0 to max-1, leaving slot max duplicated: [a,b,c] with max
            // 2 becomes [b,c,c].
            for (int i = 0; i < max; i++) list[i] = list[i + 1];
        }
    }
}

/*
 * Indexes a UOP archive by name hash and returns entry payloads. The constructor reads the header,
 * then follows the chain of table blocks, storing each used entry under its 64-bit hash. Callers
 * find an entry by hashing a path with HashFileName, so the name must match the hashed form
 * exactly. Extract seeks the shared stream to the payload and returns it either as stored or
 * inflated. The stream stays open until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UOClone.UOData
{
    /// <summary>
    /// Reader for MYP/UOP archives (artLegacyMUL.uop, map0LegacyMUL.uop, ...).
    /// Container: 0x50594D ("MYP\0"), version(i32), sig(i32), next-table offset(i64),
    /// blockSize(i32), total(i32). File table is a linked list of blocks at the
    /// next-table offset: count(i32), next(i64), then entries; each entry: dataOffset(i64),
    /// headerLen,compLen,decompLen(i32x3), hash(u64),Adler32,flag(i16). Offset 0 = unused slot.
    /// Payload at offset+headerLen. Names are hashed with the lookup3 variant below.
    /// </summary>
    public sealed class UopArchive : IDisposable
    {
        /// <summary>
        /// Where one payload lies and how large it is, as read from the file table.
        /// </summary>
        public readonly struct Entry
        {
            public readonly long Offset;
            public readonly int HeaderLength;
            public readonly int CompressedLength;
            public readonly int DecompressedLength;
            public readonly short Flag; // 0 = raw, otherwise zlib
            public Entry(long offset, int headerLength, int compressedLength, int decompressedLength, short flag)
            {
                Offset = offset; HeaderLength = headerLength;
                CompressedLength = compressedLength; DecompressedLength = decompressedLength; Flag = flag;
            }
        }

        private readonly FileStream _stream;
        /// <summary>
        /// Keyed by name hash. A later table entry with the same hash replaces an earlier one.
        /// </summary>
        private readonly Dictionary<ulong, Entry> _entries = new Dictionary<ulong, Entry>();

        public int EntryCount => _entries.Count;
        public string Path { get; }

        public UopArchive(string path)
        {
            Path = path;
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var br = new BinaryReader(_stream);
            uint magic = br.ReadUInt32();
            if (magic != 0x50594D)
                throw new InvalidDataException($"{path}: not a MYP/UOP file (magic {magic:x8})");
            br.ReadInt32();                // format version
            br.ReadInt32();                // signature
            // Offset of the first table block. A zero offset ends the chain at once.
            long next = br.ReadInt64();
            br.ReadInt32();                // block size
            br.ReadInt32();                // total files

            while (next != 0)
            {
                // Each block is a 12-byte head (count, next) followed by count entries of 34
                // bytes.
                _stream.Seek(next, SeekOrigin.Begin);
                int count = br.ReadInt32();
                next = br.ReadInt64();
                for (int i = 0; i < count; i++)
                {
                    long offset = br.ReadInt64();
                    int headerLen = br.ReadInt32();
                    int compLen = br.ReadInt32();
                    int decompLen = br.ReadInt32();
                    ulong hash = br.ReadUInt64();
                    br.ReadUInt32();       // adler32
                    short flag = br.ReadInt16();
                    // Unused slots are still read in full, so the reader stays at the start of the
                    // next entry.
                    if (offset == 0) continue;
                    _entries[hash] = new Entry(offset, headerLen, compLen, decompLen, flag);
                }
            }
        }

        public bool Contains(string name) => _entries.ContainsKey(HashFileName(name));

        public bool TryGetEntry(string name, out Entry entry) => _entries.TryGetValue(HashFileName(name), out entry);

        /// <summary>Returns the entry payload, inflated when flag != 0. Null if missing.</summary>
        public byte[] Extract(string name)
        {
            if (!TryGetEntry(name, out var e)) return null;
            return Extract(e);
        }

        public byte[] Extract(Entry e)
        {
            // CompressedLength bytes are read from Offset + HeaderLength, which is the same region
            // MapFile maps for raw chunks.
            var raw = new byte[e.CompressedLength];
            _stream.Seek(e.Offset + e.HeaderLength, SeekOrigin.Begin);
            int read = 0;
            while (read < raw.Length)
            {
                int n = _stream.Read(raw, read, raw.Length - read);
                if (n <= 0) throw new EndOfStreamException($"{Path}: truncated entry at {e.Offset}");
                read += n;
            }
            if (e.Flag == 0) return raw;

            // zlib: skip the 2-byte header, inflate the rest with DeflateStream.
            var output = new byte[e.DecompressedLength];
            using var ms = new MemoryStream(raw, 2, raw.Length - 2);
            using var ds = new DeflateStream(ms, CompressionMode.Decompress);
            int got = 0;
            while (got < output.Length)
            {
                int n = ds.Read(output, got, output.Length - got);
                // If the stream ends early, the loop stops and the size check below throws.
                if (n <= 0) break;
                got += n;
            }
            if (got != output.Length)
                throw new InvalidDataException($"{Path}: inflate produced {got} of {e.DecompressedLength} bytes");
            return output;
        }

        // ---- UOP lookup3: hashlittle2 with initval = 0xDEADBEEF + len, low 64 bits ----
        public static ulong HashFileName(string name)
        {
            uint a, b, c;
            int len = name.Length;
            int i;
            // a, b and c all start from the same seed, plus the name length.
            c = b = a = (uint)(0xDEADBEEF + len);
            // Runs only while more than 12 chars remain, so the tail always gets 1 to 12. A
            // 25-char name mixes blocks at 0 and 12 and leaves 1 char; a 24-char name mixes only
            // the block at 0 and leaves 12.
            for (i = 0; len - i > 12; i += 12)
            {
                // Four consecutive chars are packed little-endian into each word.
                a += name[i] | (uint)name[i + 1] << 8 | (uint)name[i + 2] << 16 | (uint)name[i + 3] << 24;
                b += name[i + 4] | (uint)name[i + 5] << 8 | (uint)name[i + 6] << 16 | (uint)name[i + 7] << 24;
                c += name[i + 8] | (uint)name[i + 9] << 8 | (uint)name[i + 10] << 16 | (uint)name[i + 11] << 24;
                // mix(a,b,c)
                a -= c; a ^= Rol(c, 4); c += b;
                b -= a; b ^= Rol(a, 6); a += c;
                c -= b; c ^= Rol(b, 8); b += a;
                a -= c; a ^= Rol(c, 16); c += b;
                b -= a; b ^= Rol(a, 19); a += c;
                c -= b; c ^= Rol(b, 4); b += a;
            }
            int rem = len - i;
            if (rem > 0)
            {
                // The tail adds only the chars that exist, from the highest position down, into
                // the same word slots the loop uses.
                if (rem >= 12) c += (uint)name[i + 11] << 24;
                if (rem >= 11) c += (uint)name[i + 10] << 16;
                if (rem >= 10) c += (uint)name[i + 9] << 8;
                if (rem >= 9) c += name[i + 8];
                if (rem >= 8) b += (uint)name[i + 7] << 24;
                if (rem >= 7) b += (uint)name[i + 6] << 16;
                if (rem >= 6) b += (uint)name[i + 5] << 8;
                if (rem >= 5) b += name[i + 4];
                if (rem >= 4) a += (uint)name[i + 3] << 24;
                if (rem >= 3) a += (uint)name[i + 2] << 16;
                if (rem >= 2) a += (uint)name[i + 1] << 8;
                // This add is unconditional because rem is at least 1 inside this branch.
                a += name[i];
                // final(a,b,c)
                c ^= b; c -= Rol(b, 14);
                a ^= c; a -= Rol(c, 11);
                b ^= a; b -= Rol(a, 25);
                c ^= b; c -= Rol(b, 16);
                a ^= c; a -= Rol(c, 4);
                b ^= a; b -= Rol(a, 14);
                c ^= b; c -= Rol(b, 24);
            }
            // b fills the high 32 bits of the result and c the low 32.
            return (ulong)b << 32 | c;
        }

        /// <summary>
        /// Every shift used here is between 4 and 25, so neither shift reaches 32.
        /// </summary>
        private static uint Rol(uint x, int k) => (x << k) | (x >> (32 - k));

        /// <summary>
        /// Disposing closes the stream shared by all Extract calls.
        /// </summary>
        public void Dispose() => _stream.Dispose();
    }
}

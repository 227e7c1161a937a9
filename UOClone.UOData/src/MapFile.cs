/*
 * Serves land and static tile data for one map. The constructor walks the archive's numbered map
 * entries in order and records where each lies in one logical byte stream, then checks that the
 * stream covers the whole block grid. ReadLogical stitches reads across entry boundaries.
 * GetLandCell clamps coordinates and caches whole blocks, while ReadStatics reads a separate index
 * and data file on every call. Each read seeks one of three FileStreams, which stay open until
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UOClone.UOData
{
    /// <summary>
    /// map0LegacyMUL.uop: the map0.mul stream (896x512 blocks of 8x8 land cells) split across
    /// uncompressed build/{name}/{k:D8}.dat entries, read here as one logical stream.
    /// Statics come from staidx0.mul + statics0.mul.
    /// </summary>
    public sealed class MapFile : IDisposable
    {
        /// <summary>
        /// Each block is a 4-byte header followed by 64 three-byte cells: 64*3+4 = 196.
        /// </summary>
        public const int BlockSize = 8 * 8 * 3 + 4;     // 196
        public const int BlockTiles = 8;

        private readonly UopArchive _uop;
        /// <summary>
        /// This is a separate stream from the archive's own, and ReadLogical seeks it directly to
        /// payload positions.
        /// </summary>
        private readonly FileStream _mapStream;         // the .uop file, read at chunk payload offsets
        /// <summary>
        /// Each tuple holds a chunk's logical start offset, its length, and the file position of
        /// its payload. Chunks are kept in entry order, so the logical ranges follow one another
        /// without gaps.
        /// </summary>
        private readonly List<(long offset, int clen, long dataStart)> _chunks
            = new List<(long, int, long)>();

        /// <summary>Land blocks already read, keyed by block index.</summary>
        private readonly Dictionary<long, LandCell[]> _blockCache = new Dictionary<long, LandCell[]>();

        /// <summary>
        /// These are seeked before every ReadStatics call, so their positions carry over from one
        /// call to the next.
        /// </summary>
        private readonly FileStream _staidx, _statics;

        public int BlocksWidth { get; }
        public int BlocksHeight { get; }
        /// <summary>
        /// With 896x512 blocks this gives 7168x4096 tiles.
        /// </summary>
        public int TilesWidth => BlocksWidth * BlockTiles;
        public int TilesHeight => BlocksHeight * BlockTiles;

        public MapFile(string uopPath, string uopName, string staidxPath, string staticsPath,
            int blocksWidth, int blocksHeight)
        {
            BlocksWidth = blocksWidth;
            BlocksHeight = blocksHeight;
            _uop = new UopArchive(uopPath);
            _mapStream = new FileStream(uopPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            long acc = 0;
            for (int k = 0; ; k++)
            {
                // Entry names are numbered from 00000000 upward. The first number with no entry
                // ends the scan, so no entry after a gap is used.
                string name = $"build/{uopName}/{k:D8}.dat";
                if (!_uop.TryGetEntry(name, out var e)) break;
                // Payload bytes are read straight from the file, so only uncompressed entries can
                // be placed in the logical stream.
                if (e.Flag != 0)
                    throw new NotSupportedException(uopPath + ": compressed map chunks are not supported");
                // dataStart skips the entry header, so logical offset acc lands on the first
                // payload byte.
                _chunks.Add((acc, e.CompressedLength, e.Offset + e.HeaderLength));
                acc += e.CompressedLength;
            }

            // For 896x512 blocks this is 458752*196 = 89,915,392 bytes. A longer stream is
            // accepted.
            long needed = (long)BlocksWidth * BlocksHeight * BlockSize;
            if (acc < needed)
                throw new InvalidDataException($"{uopPath}: map stream is {acc} bytes, expected at least {needed}");

            _staidx = new FileStream(staidxPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            _statics = new FileStream(staticsPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// 896x512 blocks gives a map of 7168x4096 tiles.
        /// </summary>
        public static MapFile OpenFelucca(string clientDir)
            => new MapFile(
                Path.Combine(clientDir, "map0LegacyMUL.uop"), "map0legacymul",
                Path.Combine(clientDir, "staidx0.mul"), Path.Combine(clientDir, "statics0.mul"),
                896, 512);

        /// <summary>Land block = 64 cells in row-major order (x&amp;7, y&amp;7).</summary>
        public void ReadBlock(int bx, int by, LandCell[] cells64)
        {
            if (cells64 == null || cells64.Length < 64) throw new ArgumentException("need a 64-cell buffer", nameof(cells64));
            // Blocks are stored column by column: index = bx*BlocksHeight + by. With 512 rows,
            // block (2,3) has index 1027 and starts at byte 1027*196 = 201,292.
            long blockIdx = (long)bx * BlocksHeight + by;
            Span<byte> data = stackalloc byte[BlockSize];
            // A block may straddle two entries; ReadLogical joins the pieces.
            ReadLogical(blockIdx * BlockSize, data);
            // The first 4 bytes are the block header; skip them.
            for (int i = 0; i < 64; i++)
            {
                int off = 4 + i * 3;
                // Each cell is a little-endian 16-bit id followed by one signed byte.
                cells64[i] = new LandCell((ushort)(data[off] | (data[off + 1] << 8)), (sbyte)data[off + 2]);
            }
        }

        /// <summary>Raw cell at tile coords, clamped to map bounds. Block is cached.</summary>
        public LandCell GetLandCell(int x, int y)
        {
            // Out-of-range coordinates read the nearest edge cell instead of throwing.
            x = Math.Clamp(x, 0, TilesWidth - 1);
            y = Math.Clamp(y, 0, TilesHeight - 1);
            int bx = x / BlockTiles, by = y / BlockTiles;
            // This is the same index ReadBlock computes, used as the cache key. Cached blocks are
            // kept for the object's lifetime.
            long key = (long)bx * BlocksHeight + by;
            if (!_blockCache.TryGetValue(key, out var block))
            {
                block = new LandCell[64];
                ReadBlock(bx, by, block);
                _blockCache[key] = block;
            }
            // Cells are row-major within a block. For (17, 42) the block is (2, 5) and the cell is
            // (42&7)*8 + (17&7) = 17.
            return block[(y & 7) * 8 + (x & 7)];
        }

        /// <summary>Static tiles of one 8x8 block (7-byte records: id, x, y, z, hue).</summary>
        public StaticTile[] ReadStatics(int bx, int by)
        {
            long key = (long)bx * BlocksHeight + by;
            Span<byte> idx = stackalloc byte[12];
            // Index records are 12 bytes: a 32-bit statics offset, a 32-bit byte length, then 4
            // unused bytes. There is one record per block, in the same column order as the land
            // data.
            _staidx.Seek(key * 12, SeekOrigin.Begin);
            ReadExactly(_staidx, idx);
            uint lookup = (uint)(idx[0] | idx[1] << 8 | idx[2] << 16 | idx[3] << 24);
            int len = idx[4] | idx[5] << 8 | idx[6] << 16 | idx[7] << 24;
            // An offset with all bits set, or a non-positive length, marks a block with no
            // statics.
            if (lookup == 0xFFFFFFFF || len <= 0) return Array.Empty<StaticTile>();
            // Trailing bytes that do not fill a whole 7-byte record are read but dropped, so 23
            // bytes give 3 tiles.
            int count = len / 7;
            byte[] buf = new byte[len];
            _statics.Seek(lookup, SeekOrigin.Begin);
            ReadExactly(_statics, buf);
            var tiles = new StaticTile[count];
            for (int i = 0; i < count; i++)
            {
                int o = i * 7;
                tiles[i] = new StaticTile(
                    (ushort)(buf[o] | buf[o + 1] << 8), buf[o + 2], buf[o + 3],
                    (sbyte)buf[o + 4], (ushort)(buf[o + 5] | buf[o + 6] << 8));
            }
            return tiles;
        }

        /// <summary>
        /// Copies a logical byte range by reading each overlapping chunk's slice at that chunk's
        /// file position. For example, if chunk 0 covers [0,100) and chunk 1 covers [100,400), a
        /// 196-byte read at 90 takes 10 bytes into dest[0..10] and 186 into dest[10..196].
        /// </summary>
        private void ReadLogical(long offset, Span<byte> dest)
        {
            int filled = 0;
            foreach (var (cStart, clen, dataStart) in _chunks)
            {
                long cEnd = cStart + clen;
                // Skips chunks that end at or before the range, or start at or after its end.
                if (offset >= cEnd || offset + dest.Length <= cStart) continue;
                long from = Math.Max(offset, cStart), to = Math.Min(offset + dest.Length, cEnd);
                _mapStream.Seek(dataStart + (from - cStart), SeekOrigin.Begin);
                ReadExactly(_mapStream, dest.Slice((int)(from - offset), (int)(to - from)));
                filled += (int)(to - from);
                if (filled == dest.Length) return;
            }
            // This is reached only when the chunks run out before the range is filled.
            if (filled != dest.Length) throw new EndOfStreamException($"map read past end (offset {offset})");
        }

        /// <summary>
        /// A single Read may return fewer bytes than asked, so this loops until the span is full. A
        /// zero-byte read counts as a truncated file.
        /// </summary>
        private static void ReadExactly(FileStream f, Span<byte> dest)
        {
            int read = 0;
            while (read < dest.Length)
            {
                int n = f.Read(dest.Slice(read));
                if (n <= 0) throw new EndOfStreamException(f.Name);
                read += n;
            }
        }

        public void Dispose()
        {
            _uop.Dispose();
            _mapStream.Dispose();
            _staidx.Dispose();
            _statics.Dispose();
        }
    }
}

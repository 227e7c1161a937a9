// Stand-in: the game's client data files (its art and maps) can't be had, so this writes a blank
// placeholder set in their formats for the files the code opens: flat walkable land at height 0
// (land tile 0 everywhere), no statics, blank tile data but for the starting kit's containers,
// no art, gumps, animations, hues or sounds. `dotnet run --project stubs/ClientData -- DIR`
// writes the set into DIR.
using System;
using System.IO;
using UOClone.UOData;

namespace UOClone.ClientData;

/// <summary>
/// Writes the placeholder client data files into a folder, one method per file. The map has the
/// size MapFile.OpenFelucca reads (896 x 512 blocks); its cells are zero bytes, which read as land
/// tile 0 at height 0, so the files are made at their full length without writing the zeros.
/// </summary>
public static class ClientDataWriter
{
    public const int BlocksWidth = 896, BlocksHeight = 512;

    /// <summary>The bags the server's starting kit puts things in (a backpack, a bag, a pouch):
    /// the game's tile data flags them as containers.</summary>
    public static readonly int[] Containers = { 3701, 3702, 3705 };

    /// <summary>Writes the set into the folder named by the first argument.</summary>
    public static void Main(string[] args) => WriteAll(args[0]);

    /// <summary>Writes every file into <paramref name="dir"/>, creating it if needed.</summary>
    public static void WriteAll(string dir)
    {
        Directory.CreateDirectory(dir);
        WriteMap(Path.Combine(dir, "map0LegacyMUL.uop"));
        WriteStaticIndex(Path.Combine(dir, "staidx0.mul"));
        WriteStatics(Path.Combine(dir, "statics0.mul"));
        WriteTileData(Path.Combine(dir, "tiledata.mul"));
        // The minimap's palette, 32768 colours of 2 bytes, all black.
        using (var f = File.Create(Path.Combine(dir, "radarcol.mul"))) f.SetLength(32768 * 2);
        foreach (string name in new[] { "artLegacyMUL.uop", "gumpartLegacyMUL.uop", "soundLegacyMUL.uop" })
            WriteEmptyArchive(Path.Combine(dir, name));
        // Hues, animations and body tables with no entries.
        foreach (string name in new[] { "hues.mul", "anim.idx", "anim.mul", "animdata.mul", "body.def", "mobtypes.txt" })
            File.Create(Path.Combine(dir, name)).Dispose();
    }

    /// <summary>A MYP archive with no entries: the header alone, with no file table.</summary>
    public static void WriteEmptyArchive(string path)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write(0x50594D); w.Write(5); w.Write(unchecked((int)0xFD23EC43)); w.Write(0L); w.Write(1); w.Write(0);
    }

    /// <summary>
    /// map0LegacyMUL.uop: a MYP archive holding the whole land stream (a 4-byte header and 64
    /// cells of tile id and z per block) as one raw entry, build/map0legacymul/00000000.dat.
    /// </summary>
    public static void WriteMap(string path)
    {
        const long headerSize = 28, tableSize = 4 + 8 + 34;
        int length = BlocksWidth * BlocksHeight * MapFile.BlockSize;
        using var w = new BinaryWriter(File.Create(path));
        w.Write(0x50594D); w.Write(5); w.Write(unchecked((int)0xFD23EC43)); w.Write(headerSize);
        w.Write(1); w.Write(1);                      // entries per table, files in all
        w.Write(1); w.Write(0L);                     // this table: one entry, no next table
        w.Write(headerSize + tableSize); w.Write(0); w.Write(length); w.Write(length);
        w.Write(UopArchive.HashFileName("build/map0legacymul/00000000.dat")); w.Write(0); w.Write((short)0);
        w.BaseStream.SetLength(headerSize + tableSize + length);
    }

    /// <summary>staidx0.mul: a 12-byte record per block; a zero length marks a block without statics.</summary>
    public static void WriteStaticIndex(string path)
    {
        using var f = File.Create(path);
        f.SetLength((long)BlocksWidth * BlocksHeight * 12);
    }

    /// <summary>statics0.mul: no static tiles at all.</summary>
    public static void WriteStatics(string path) => File.Create(path).Dispose();

    /// <summary>
    /// tiledata.mul: land records (8 flags, 2 texture, 20 name) and static records (8 flags,
    /// weight, quality, 4, anim 2, 2, 2, height, 20 name), 32 to a group behind a 4-byte header;
    /// every flag, weight, height and name blank but the <see cref="Containers"/>' container flag.
    /// </summary>
    public static void WriteTileData(string path)
    {
        using var f = File.Create(path);
        long statics = TileData.LandCount / 32 * (4 + 32 * 30);
        f.SetLength(statics + TileData.StaticCount / 32 * (4 + 32 * 41));
        foreach (int g in Containers)
        {
            f.Position = statics + (g / 32 + 1) * 4 + g * 41L;
            f.Write(BitConverter.GetBytes((ulong)TileFlag.Container));
        }
    }
}

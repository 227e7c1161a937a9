using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UOClone.UOData;

namespace UOClone.Tests.UOData;

/// <summary>A scratch folder under the system temp folder, deleted on dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("uoclone-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public string Write(string name, byte[] data)
    {
        System.IO.File.WriteAllBytes(File(name), data);
        return File(name);
    }

    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>Writes MYP/UOP archives in the layout UopArchive reads.</summary>
internal static class Uop
{
    /// <summary>
    /// A 28-byte header, each payload behind a 2-byte entry header, then the file tables, two
    /// entries to a table and linked by their next offsets; the first table opens with an empty slot.
    /// </summary>
    public static void Write(string path, params (string name, byte[] data, bool zlib)[] entries)
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0x50594D); w.Write(5); w.Write(0); w.Write(0L); w.Write(0x10000); w.Write(entries.Length);

        var rows = new List<(long offset, int comp, int decomp, ulong hash, short flag)> { (0, 0, 0, 0, 0) };
        foreach (var (name, data, zlib) in entries)
        {
            byte[] stored = data;
            if (zlib)
            {
                using var packed = new MemoryStream();
                using (var z = new ZLibStream(packed, CompressionLevel.Optimal)) z.Write(data);
                stored = packed.ToArray();
            }
            long at = ms.Position;
            w.Write((short)-1);
            w.Write(stored);
            rows.Add((at, stored.Length, data.Length, UopArchive.HashFileName(name), (short)(zlib ? 1 : 0)));
        }

        long table = ms.Position;
        ms.Position = 12;
        w.Write(table);
        ms.Position = table;
        for (int i = 0; i < rows.Count; i += 2)
        {
            int count = Math.Min(2, rows.Count - i);
            long next = i + 2 < rows.Count ? table + 12 + count * 34 : 0;
            w.Write(count); w.Write(next);
            for (int j = i; j < i + count; j++)
            {
                var r = rows[j];
                w.Write(r.offset); w.Write(2); w.Write(r.comp); w.Write(r.decomp);
                w.Write(r.hash); w.Write(0u); w.Write(r.flag);
            }
            table = next;
        }
        System.IO.File.WriteAllBytes(path, ms.ToArray());
    }
}

/*
 * Writes the placeholder client files into a folder, patches the chosen static tiles' records into
 * tiledata.mul, and points UO_CLIENT_PATH at that folder.
 */
using System;
using System.IO;
using System.Text;
using UOClone.ClientData;
using UOClone.UOData;

namespace UOClone.Tests.Client;

/// <summary>The placeholder client data in a folder (UO_CLIENT_PATH), some static tiles'
/// flags, animation and name filled in.</summary>
internal static class ClientFiles
{
    public static string Write(string dir, params (int graphic, TileFlag flags, ushort anim, string name)[] statics)
    {
        ClientDataWriter.WriteAll(dir);
        using (var f = File.OpenWrite(Path.Combine(dir, "tiledata.mul")))
            foreach (var (graphic, flags, anim, name) in statics)
            {
                var record = new byte[41];
                BitConverter.TryWriteBytes(record, (ulong)flags);
                BitConverter.TryWriteBytes(record.AsSpan(14), anim);
                // The name fills bytes 21 to 40; a name longer than 20 characters makes CopyTo
                // throw.
                Encoding.ASCII.GetBytes(name).CopyTo(record, 21);
                // Skips the land section (a 4-byte header per 32 land records of 30 bytes), then
                // the 4-byte headers of the static groups up to and including this one's. For
                // example, graphic 32 adds (1 + 1) * 4 = 8 header bytes plus 32 * 41 record bytes.
                f.Position = TileData.LandCount / 32 * (4 + 32 * 30) + (graphic / 32 + 1) * 4 + graphic * 41L;
                f.Write(record);
            }
        Environment.SetEnvironmentVariable("UO_CLIENT_PATH", dir);
        return dir;
    }
}

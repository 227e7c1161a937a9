// Stand-in for the game engine (not the engine): the application, the screen, settings and
// assets, written from the game's calls.
using System;
using System.IO;
using System.IO.Compression;
using static System.Buffers.Binary.BinaryPrimitives;

namespace UnityEngine
{
    public static class Application
    {
        internal static bool quitRequested;

        /// <summary>Asks the frame loop to stop; see EngineLoop.QuitRequested.</summary>
        public static void Quit() => quitRequested = true;

        /// <summary>The stand-in is always a built player, never the editor.</summary>
        public static bool isEditor => false;

        /// <summary>The folder beside the program.</summary>
        public static string dataPath => AppContext.BaseDirectory;

        /// <summary>UO_PERSISTENT_DATA_PATH if set, else UOClone in the user's local data folder;
        /// created when first asked for.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UO_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "UOClone");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Frames per second the player program aims for; -1 for as fast as it can.</summary>
        public static int targetFrameRate { get; set; } = -1;
    }

    /// <summary>A fixed 1280 x 720 screen.</summary>
    public static class Screen
    {
        public static int width => 1280;
        public static int height => 720;
    }

    public enum ColorSpace { Gamma, Linear }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static ColorSpace activeColorSpace => ColorSpace.Gamma;
    }

    /// <summary>No assets ship with the stand-in: every load finds nothing.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing is drawn, so the capture is a black PNG of the screen's size.</summary>
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                z.Write(new byte[(w * 3 + 1) * h]);   // each row: filter 0, then RGB zeros
            var ihdr = new byte[13];
            WriteInt32BigEndian(ihdr, w);
            WriteInt32BigEndian(ihdr.AsSpan(4), h);
            ihdr[8] = 8;   // bit depth
            ihdr[9] = 2;   // truecolour
            using var f = File.Create(filename);
            f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(f, "IHDR", ihdr);
            Chunk(f, "IDAT", raw.ToArray());
            Chunk(f, "IEND", Array.Empty<byte>());
        }

        /// <summary>A PNG chunk: length, type, data, and the CRC-32 of type and data.</summary>
        static void Chunk(Stream s, string type, byte[] data)
        {
            var body = new byte[4 + data.Length + 4];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            data.CopyTo(body, 4);
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < 4 + data.Length; i++)
            {
                crc ^= body[i];
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            WriteUInt32BigEndian(body.AsSpan(4 + data.Length), ~crc);
            var length = new byte[4];
            WriteInt32BigEndian(length, data.Length);
            s.Write(length);
            s.Write(body);
        }
    }
}

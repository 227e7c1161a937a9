/*
 * Pulls one sound entry out of a UOP archive by id and splits it into a label and the raw sample
 * bytes.
 */
using System;
using System.Text;

namespace UOClone.UOData
{
    /// <summary>
    /// soundLegacyMUL.uop: build/soundlegacymul/{id:D8}.dat holds a 40-byte name
    /// followed by the sample data.
    /// </summary>
    public sealed class SoundFile
    {
        public const int SampleRate = 22050;
        private readonly UopArchive _archive;

        public SoundFile(string path) => _archive = new UopArchive(path);

        public bool TryGet(int id, out byte[] pcm, out string name)
        {
            pcm = null; name = null;
            byte[] dat = _archive.Extract($"build/soundlegacymul/{id:D8}.dat");
            // A missing entry, or one of 40 bytes or less, returns false with both outputs null,
            // so a sound needs at least one byte after the name.
            if (dat == null || dat.Length <= 40) return false;
            // The name is cut at the first NUL and trimmed. Every byte after the 40-byte name goes
            // into pcm unchanged.
            name = Encoding.UTF8.GetString(dat, 0, 40);
            int z = name.IndexOf('\0');
            if (z >= 0) name = name.Substring(0, z);
            name = name.Trim();
            pcm = new byte[dat.Length - 40];
            Array.Copy(dat, 40, pcm, 0, pcm.Length);
            return true;
        }
    }
}

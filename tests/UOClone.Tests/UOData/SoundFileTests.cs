/*
 * Writes a two-entry UOP sound archive and checks how TryGet splits an entry into a name and
 * samples, and when it fails.
 */
using System.Linq;
using System.Text;
using UOClone.UOData;
using Xunit;

namespace UOClone.Tests.UOData;

public class SoundFileTests
{
    [Fact]
    public void TryGet_SplitsTheNameFromTheSamples()
    {
        byte[] name = new byte[40];
        // A 40-byte name field: the leading space and everything from the NUL on are dropped,
        // leaving hit.wav. The bytes after the field are the samples.
        Encoding.UTF8.GetBytes(" hit.wav\0junk").CopyTo(name, 0);
        using var dir = new TempDir();
        Uop.Write(dir.File("sound.uop"), ("build/soundlegacymul/00000005.dat", name.Concat(new byte[] { 1, 2, 3 }).ToArray(), false),
            ("build/soundlegacymul/00000006.dat", name, false));
        var sounds = new SoundFile(dir.File("sound.uop"));

        // Id 5 finds the entry named 00000005.
        Assert.True(sounds.TryGet(5, out var pcm, out var text));
        Assert.Equal("hit.wav", text);
        Assert.Equal(new byte[] { 1, 2, 3 }, pcm);
        Assert.False(sounds.TryGet(6, out _, out _));   // a name and no samples
        Assert.False(sounds.TryGet(7, out pcm, out _)); // no entry
        Assert.Null(pcm);
    }
}

using System.IO;
using System.Linq;
using UOClone.UOData;
using Xunit;

namespace UOClone.Tests.UOData;

public class UopArchiveTests
{
    // lookup3 hashlittle2 (c low, b high): the empty name skips final, 12 chars go all to the tail,
    // 30 chars run the mix loop twice. The 30-char value is lookup3's own self-test vector.
    [Theory]
    [InlineData("", 0xDEADBEEFDEADBEEFUL)]
    [InlineData("abcdefghijkl", 0x75B50EC04012F87BUL)]
    [InlineData("Four score and seven years ago", 0xCE7226E617770551UL)]
    public void HashFileName_IsLookup3(string name, ulong hash) => Assert.Equal(hash, UopArchive.HashFileName(name));

    [Fact]
    public void Extract_FindsRawAndZlibEntriesAcrossLinkedTables()
    {
        using var dir = new TempDir();
        byte[] raw = { 1, 2, 3, 4, 5 };
        byte[] text = Enumerable.Range(0, 300).Select(i => (byte)(i % 7)).ToArray();
        Uop.Write(dir.File("a.uop"), ("build/a/raw.bin", raw, false), ("build/a/zip.bin", text, true),
            ("build/a/last.bin", new byte[] { 9 }, false));

        using var uop = new UopArchive(dir.File("a.uop"));
        Assert.Equal(3, uop.EntryCount);
        Assert.Equal(raw, uop.Extract("build/a/raw.bin"));
        Assert.Equal(text, uop.Extract("build/a/zip.bin"));
        Assert.Equal(new byte[] { 9 }, uop.Extract("build/a/last.bin"));
        Assert.False(uop.Contains("build/a/none.bin"));
        Assert.Null(uop.Extract("build/a/none.bin"));
    }

    [Fact]
    public void Open_RejectsAFileWithoutTheMagic()
    {
        using var dir = new TempDir();
        Assert.Throws<InvalidDataException>(() => new UopArchive(dir.Write("bad.uop", new byte[28])));
    }
}

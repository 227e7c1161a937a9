using System;
using System.Linq;
using System.Text;
using UOClone.UOData;
using Xunit;

namespace UOClone.Tests.UOData;

public class BwtDecompressTests
{
    /// <summary>
    /// The forward scheme the decoder undoes: 256 byte counts, then per byte (most frequent first)
    /// its first rank among the bytes by first appearance and, between each two of its
    /// appearances, how many distinct bytes come in between; the whole then move-to-front coded
    /// behind 4 unused bytes, with one trailing byte the decoder reads but does not decode.
    /// </summary>
    private static byte[] Encode(byte[] text)
    {
        var counts = new int[256];
        foreach (byte b in text) counts[b]++;
        var data = new byte[1024 + text.Length];
        for (int b = 0; b < 256; b++) BitConverter.TryWriteBytes(data.AsSpan(b * 4), counts[b]);
        int run = 1024;
        foreach (int s in Enumerable.Range(0, 256).Where(b => counts[b] > 0).OrderByDescending(b => counts[b]))
        {
            int[] at = Enumerable.Range(0, text.Length).Where(i => text[i] == s).ToArray();
            data[run++] = (byte)text[..at[0]].Distinct().Count();
            for (int k = 0; k + 1 < at.Length; k++) data[run++] = (byte)text[(at[k] + 1)..at[k + 1]].Distinct().Count();
        }
        var mtf = Enumerable.Range(0, 256).Select(i => (byte)i).ToList();
        var coded = new byte[4 + data.Length + 1];
        for (int i = 0; i < data.Length; i++)
        {
            int code = mtf.IndexOf(data[i]);
            coded[4 + i] = (byte)code;
            mtf.RemoveAt(code);
            mtf.Insert(0, data[i]);
        }
        return coded;
    }

    [Fact]
    public void Decompress_UndoesMoveToFrontAndTheTransform()
    {
        byte[] text = Encoding.ASCII.GetBytes("abracadabra, banana bandana! zz");
        Assert.Equal(text, BwtDecompress.Decompress(Encode(text)));
    }

    [Theory]
    [InlineData(4)]      // no code byte
    [InlineData(1000)]   // shorter than the count table
    public void Decompress_GivesNothingForATruncatedBuffer(int length) =>
        Assert.Empty(BwtDecompress.Decompress(new byte[length]));
}

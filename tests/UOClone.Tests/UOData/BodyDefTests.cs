using System.IO;
using UOClone.UOData;
using Xunit;

namespace UOClone.Tests.UOData;

public class BodyDefTests
{
    [Theory]
    [InlineData(102, 200, 232)]  // 102 -> 101 -> 100 -> 200; the nearest hue, flag bits dropped
    [InlineData(104, 107, 0)]    // a longer chain stops after 3 hops
    [InlineData(103, 103, 0)]    // self-alias
    [InlineData(5, 5, 0)]        // the line without a source body is skipped
    public void Resolve_FollowsAliases(int body, int resolved, int hue)
    {
        using var dir = new TempDir();
        File.WriteAllLines(dir.File("body.def"), new[]
        {
            "# aliases", "100 {200} 0", "{5} 1", "101 {100, 300} 0x10", "102 {101} 33000",
            "103 {103} 5", "104 {105} 0", "105 {106} 0", "106 {107} 0", "107 {108} 0", "100 {999} 7",
        });
        var def = BodyDef.Load(dir.File("body.def"));
        Assert.Equal((resolved, hue), (def.Resolve(body, out int h), h));
        Assert.Null(BodyDef.Load(dir.File("none.def")));
    }
}

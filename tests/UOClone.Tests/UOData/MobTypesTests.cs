/*
 * Loads mobtypes text and checks which lines become body-to-type entries, and when loading returns
 * null.
 */
using System.IO;
using UOClone.UOData;
using Xunit;

namespace UOClone.Tests.UOData;

public class MobTypesTests
{
    [Fact]
    public void Load_MapsBodiesAndSkipsHeadersAndUnknownTypes()
    {
        using var dir = new TempDir();
        // Kept: 1, 2, 3 and 5, in any letter case and with tab or space separators, with #
        // comments dropped. Skipped: the header lines, DRAGON, and the bare 7.
        File.WriteAllText(dir.File("mobtypes.txt"),
            "# mobtypes\nMONSTERS section\n1 monster # ogre\n2\tANIMAL\n3 sea_monster\n5 EQUIPMENT\n6 DRAGON\n2 HUMAN\n7\n");
        var types = MobTypes.Load(dir.File("mobtypes.txt"));

        Assert.Equal(4, types.Count);
        Assert.True(types.TryGet(1, out var t1) && t1 == AnimBodyType.Monster);
        Assert.True(types.TryGet(2, out var t2) && t2 == AnimBodyType.Human);   // the later line wins
        Assert.True(types.TryGet(3, out var t3) && t3 == AnimBodyType.SeaMonster);
        Assert.False(types.TryGet(6, out _));
    }

    /// <summary>
    /// Both a missing file and a file with no known type load as null, not as an empty table.
    /// </summary>
    [Theory]
    [InlineData("none.txt", null)]
    [InlineData("empty.txt", "# nothing\n6 DRAGON\n")]
    public void Load_GivesNullWithoutEntries(string name, string text)
    {
        using var dir = new TempDir();
        if (text != null) File.WriteAllText(dir.File(name), text);
        Assert.Null(MobTypes.Load(dir.File(name)));
    }
}

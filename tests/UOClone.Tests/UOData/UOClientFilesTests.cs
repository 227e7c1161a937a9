using System;
using System.IO;
using UOClone.UOData;
using Xunit;

namespace UOClone.Tests.UOData;

/// <summary>The only tests that set UO_CLIENT_PATH or call Resolve, whose first success is cached.</summary>
public class UOClientFilesTests
{
    [Fact]
    public void Resolve_TakesTheEnvironmentVariableOnceItNamesAClientDir()
    {
        string saved = Environment.GetEnvironmentVariable(UOClientFiles.EnvVar);
        using var dir = new TempDir();
        try
        {
            // Without tiledata.mul the folder is no client dir, and nothing else here is one.
            Environment.SetEnvironmentVariable(UOClientFiles.EnvVar, dir.Path);
            var e = Assert.Throws<InvalidOperationException>(UOClientFiles.Resolve);
            Assert.Contains(Path.Combine(Environment.CurrentDirectory, "UOFiles"), e.Message);

            File.WriteAllBytes(dir.File("tiledata.mul"), Array.Empty<byte>());
            Assert.Equal(dir.File("map0LegacyMUL.uop"), UOClientFiles.GetPath("map0LegacyMUL.uop"));
        }
        finally { Environment.SetEnvironmentVariable(UOClientFiles.EnvVar, saved); }
    }
}

using System;
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace UOClone.Tests.Client;

/// <summary>
/// Runs a test's body as a fresh start of the game: in a new process (this project's entry
/// point), so every setting is read from its file again and no static state carries over. The
/// scratch folder given is its working folder and its settings folder (UO_PERSISTENT_DATA_PATH).
/// </summary>
public static class FreshStart
{
    /// <summary>The phase this process runs; null in the test runner itself.</summary>
    public static string Phase { get; private set; }

    /// <summary>The fresh process: runs the test method named by args[0] at phase args[1].</summary>
    public static int Main(string[] args)
    {
        Phase = args[1];
        int dot = args[0].LastIndexOf('.');
        Type type = typeof(FreshStart).Assembly.GetType(args[0][..dot]);
        try
        {
            type.GetMethod(args[0][(dot + 1)..]).Invoke(Activator.CreateInstance(type), null);
            return 0;
        }
        catch (TargetInvocationException e)
        {
            Console.Error.WriteLine(e.InnerException);
            return 1;
        }
    }

    /// <summary>Runs the test's method at the phase in a fresh process, with these command-line
    /// arguments after its own, and fails the test when that process fails.</summary>
    public static void Run(object test, string method, string phase, string dir, params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (string a in new[] { "exec", typeof(FreshStart).Assembly.Location, $"{test.GetType().FullName}.{method}", phase })
            start.ArgumentList.Add(a);
        foreach (string a in args) start.ArgumentList.Add(a);
        start.Environment["UO_PERSISTENT_DATA_PATH"] = dir;
        foreach (string name in new[] { "UO_SHARD", "UO_HOST", "UO_CLIENT_PATH", "UO_SAVE_PATH" }) start.Environment.Remove(name);
        using var p = Process.Start(start);
        var output = p.StandardOutput.ReadToEndAsync();
        string error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{method} ({phase}) failed:\n{error}\n{output.Result}");
    }
}

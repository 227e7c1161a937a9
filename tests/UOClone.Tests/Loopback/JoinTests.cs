using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;
using UOClone.Client;
using UOClone.ClientData;
using UOClone.Server;
using UOClone.Shared;
using UOClone.Tests.Client;
using UOClone.Tests.UOData;
using UOClone.UnityPlayer;
using Xunit;

namespace UOClone.Tests.Loopback;

/// <summary>The game as the player starts it (stubs/UnityPlayer's scene), twice: a host, and a
/// second process that joins it over a loopback socket; each a fresh start in a folder of its own.</summary>
public class JoinTests
{
    [Fact]
    public void ASecondProcessJoinsWalksGoesToWarSeesTheHostsPlayerTurnAndTheyChat()
    {
        if (FreshStart.Phase == null)
        {
            HostAndJoin(this, nameof(ASecondProcessJoinsWalksGoesToWarSeesTheHostsPlayerTurnAndTheyChat));
            return;
        }
        Enter();
        if (FreshStart.Phase == "host")
        {
            // When Bob hails Alice, she sees him at war, turns and answers, then waits for him to
            // leave.
            Until(() => Heard("Bob: hail"), "Bob's hail");
            Assert.True(NetworkServer.spawned.Values.Select(i => i.GetComponent<NetworkMobile>()).Single(m => m.mobileName == "Bob").warMode);
            EngineLoop.TypeText("d\nwell met\n");   // turns north-east, then says it
            Until(() => NetworkServer.connections.Count == 1, "Bob to leave");
            return;
        }
        // Bob sees Alice, walks (the server moves him and acknowledges the step), goes to war
        // (Tab), hails her, sees her turn and hears her answer.
        NetworkMobile alice = null, bob = NetworkClient.localPlayer.GetComponent<NetworkMobile>();
        Until(() => (alice = NetworkClient.spawned.Values.Select(i => i.GetComponent<NetworkMobile>()).FirstOrDefault(m => m.mobileName == "Alice")) != null, "Alice");
        bool acked = false;
        bob.MoveAcked += (_, _, _, _) => acked = true;
        Vector3Int start = bob.tile;
        Until(() => { EngineLoop.TypeText("d"); return acked && bob.tile != start; }, "Bob's step");
        EngineLoop.TypeText("\t");
        Until(() => bob.warMode, "Bob's war mode");
        EngineLoop.TypeText("\nhail\n");
        Until(() => Heard("Alice: well met") && alice.facing == (byte)Direction.NorthEast, "Alice's turn and answer");
    }

    /// <summary>In the test runner: the host's fresh start, then, once it listens, the joiner's.</summary>
    internal static void HostAndJoin(object test, string method)
    {
        using var dir = new TempDir();
        ClientDataWriter.WriteAll(dir.File("data"));
        string port = dir.File("host/port");
        var host = Task.Run(() => FreshStart.Run(test, method, "host", Directory.CreateDirectory(dir.File("host")).FullName, "-uohost"));
        Assert.True(SpinWait.SpinUntil(() => File.Exists(port) || host.IsCompleted, 30000) && !host.IsCompleted, "the host did not start");
        FreshStart.Run(test, method, "join", Directory.CreateDirectory(dir.File("join")).FullName, "-uoconnect", File.ReadAllText(port));
        host.GetAwaiter().GetResult();
    }

    /// <summary>Loads the scene. Alice hosts on a free port and tells it; Bob joins with
    /// -uoconnect on that port, with an account and a character of his own.</summary>
    internal static void Enter()
    {
        Environment.SetEnvironmentVariable("UO_CLIENT_PATH", Path.GetFullPath("../data"));
        Environment.SetEnvironmentVariable("UO_SAVE_PATH", Path.GetFullPath("save.db"));
        UONetworkManager manager = Scene.Load();
        if (FreshStart.Phase == "join")
        {
            manager.port = int.Parse(Environment.GetCommandLineArgs()[^1]);
            Create("Bob");
            return;
        }
        manager.port = 0;
        EngineLoop.Click(new Vector2(640f, 660f));   // the backdrop: the account field lets the keys go
        EngineLoop.TypeText("h");
        Create("Alice");
        File.WriteAllText("port.new", manager.port.ToString());
        File.Move("port.new", "port");
    }

    /// <summary>Makes the character on the create panel, once asked.</summary>
    internal static void Create(string name)
    {
        Until(() => CharacterCreationUI.Capturing, "the create panel");
        EngineLoop.TypeText(name);
        EngineLoop.Click(new Vector2(640f, Screen.height - 603f));   // CREATE
        Until(() => NetworkClient.localPlayer != null, name);
    }

    internal static bool Heard(string line) => ChatWindow.Instance.DebugLast(ChatChannel.Local).Contains(line);

    /// <summary>Runs frames, in step with the clock, until <paramref name="done"/> holds.</summary>
    internal static void Until(Func<bool> done, string what)
    {
        for (var clock = Stopwatch.StartNew(); !done();)
        {
            Assert.True(clock.Elapsed.TotalSeconds < 30, "timed out waiting for " + what);
            Thread.Sleep(20);
            EngineLoop.Frame(0.02f);
        }
    }
}

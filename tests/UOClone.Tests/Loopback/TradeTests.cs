using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;
using UOClone.Client;
using UOClone.ClientData;
using UOClone.Server;
using UOClone.Tests.Client;
using UOClone.Tests.UOData;
using UOClone.UnityPlayer;
using Xunit;
using static UOClone.Tests.Loopback.JoinTests;
using static UOClone.Tests.Start.StartTests;

namespace UOClone.Tests.Loopback;

/// <summary>A host and a second process, as in <see cref="JoinTests"/>: one player starts a trade
/// with the other from the click menu.</summary>
public class TradeTests
{
    [Fact]
    public void TheClickMenusTradeRowOpensTheTradeWindowOnBothSides()
    {
        const string test = nameof(TheClickMenusTradeRowOpensTheTradeWindowOnBothSides);
        if (FreshStart.Phase == null)
        {
            using var dir = new TempDir();
            ClientDataWriter.WriteAll(dir.File("data"));
            string port = dir.File("host/port");
            var host = Task.Run(() => FreshStart.Run(this, test, "host", Directory.CreateDirectory(dir.File("host")).FullName, "-uohost"));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(port) || host.IsCompleted, 30000) && !host.IsCompleted, "the host did not start");
            FreshStart.Run(this, test, "join", Directory.CreateDirectory(dir.File("join")).FullName, "-uoconnect", File.ReadAllText(port));
            host.GetAwaiter().GetResult();
            return;
        }
        Environment.SetEnvironmentVariable("UO_CLIENT_PATH", Path.GetFullPath("../data"));
        Environment.SetEnvironmentVariable("UO_SAVE_PATH", Path.GetFullPath("save.db"));
        UONetworkManager manager = Scene.Load();
        if (FreshStart.Phase == "join")
        {
            // Bob joins and waits for the trade Alice offers.
            manager.port = int.Parse(Environment.GetCommandLineArgs()[^1]);
            Create("Bob");
            Until(() => TradeWindow.Active, "the trade window");
            return;
        }
        // Alice hosts, clicks Bob's name plate, then the menu's Trade row.
        manager.port = 0;
        EngineLoop.Click(new Vector2(640f, 660f));   // the backdrop: the account field lets the keys go
        EngineLoop.TypeText("h");
        Create("Alice");
        File.WriteAllText("port.new", manager.port.ToString());
        File.Move("port.new", "port");
        Rect plate = default;
        Until(() => (plate = PlateOf("Bob")).width > 0, "Bob's plate");
        ClickGui(plate.center);
        // The menu opens right of and above the click; Trade is its second row.
        ClickGui(plate.center + new Vector2(4f + 64f, -6f + 2f + 20f + 10f));
        Until(() => TradeWindow.Active, "the trade window");
        Until(() => NetworkServer.connections.Count == 1, "Bob to leave");
    }
}

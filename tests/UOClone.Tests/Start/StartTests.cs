using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using UOClone.Client;
using UOClone.ClientData;
using UOClone.Server;
using UOClone.Tests.Client;
using UOClone.Tests.UOData;
using UOClone.UnityPlayer;
using Xunit;

namespace UOClone.Tests.Start;

/// <summary>The game as the player starts it (stubs/UnityPlayer's scene) with -uohost, on the
/// placeholder client data; each start a fresh process.</summary>
public class StartTests
{
    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineLoop.Frame(0.05f);
    }

    [Fact]
    public void HHostsTheCharacterIsMadeWalksChatsAndIsRestoredWhereItStood()
    {
        if (FreshStart.Phase == null)
        {
            using var dir = new TempDir();
            ClientDataWriter.WriteAll(dir.File("data"));
            FreshStart.Run(this, nameof(HHostsTheCharacterIsMadeWalksChatsAndIsRestoredWhereItStood), "first", dir.Path, "-uohost");
            FreshStart.Run(this, nameof(HHostsTheCharacterIsMadeWalksChatsAndIsRestoredWhereItStood), "again", dir.Path, "-uohost");
            return;
        }
        Host();
        if (FreshStart.Phase == "again")
        {
            Assert.False(CharacterCreationUI.Capturing);
            Assert.Equal(File.ReadAllText("stood"), NetworkClient.localPlayer.GetComponent<NetworkMobile>().tile.ToString());
            return;
        }
        Assert.True(CharacterCreationUI.Capturing);
        EngineLoop.TypeText("Alice");
        EngineLoop.Click(new Vector2(640f, Screen.height - 603f));   // CREATE
        Frames(20);
        var net = NetworkClient.localPlayer.GetComponent<NetworkMobile>();
        var start = net.tile;
        Assert.Equal(-400f, Camera.main.transform.position.z);   // the map viewer placed it
        Assert.True(PlateOf("Alice").width > 0 && PlateOf("a banker").width > 0);

        EngineLoop.TypeText("\nhello\n");
        Frames(20);
        Assert.Contains("Alice: hello", ChatWindow.Instance.DebugLast(ChatChannel.Local));

        EngineLoop.TypeText("d");   // turns north-east, then steps
        Frames(10);
        EngineLoop.TypeText("d");
        Frames(20);
        Assert.Equal(new Vector3Int(start.x + 1, start.y - 1, start.z), net.tile);
        Assert.Equal(net.Location, UONetworkManager.World.Mobiles[net.serial].Location);
        File.WriteAllText("stood", net.tile.ToString());
        EngineLoop.Shutdown();
    }

    /// <summary>Runs the body as a fresh start, in a folder with the placeholder data.</summary>
    void Fresh(string test)
    {
        using var dir = new TempDir();
        ClientDataWriter.WriteAll(dir.File("data"));
        FreshStart.Run(this, test, "host", dir.Path, "-uohost");
    }

    /// <summary>Loads the scene and hosts with H.</summary>
    static void Host()
    {
        Environment.SetEnvironmentVariable("UO_CLIENT_PATH", Path.GetFullPath("data"));
        Environment.SetEnvironmentVariable("UO_SAVE_PATH", Path.GetFullPath("save.db"));
        Scene.Load();
        Frames(2);
        EngineLoop.Click(new Vector2(640f, 660f));   // the backdrop: the account field lets the keys go
        EngineLoop.TypeText("h");
        Frames(10);
    }

    /// <summary>Hosts, then creates Alice on the create panel.</summary>
    static void Enter()
    {
        Host();
        EngineLoop.TypeText("Alice");
        EngineLoop.Click(new Vector2(640f, Screen.height - 603f));
        Frames(20);
    }

    /// <summary>Clicks a GUI point (scaled units from the top-left).</summary>
    internal static void ClickGui(Vector2 gui)
    {
        EngineLoop.Click(new Vector2(gui.x * UISettings.Scale, Screen.height - gui.y * UISettings.Scale));
        Frames(4);
    }

    /// <summary>A row of the click menu opened at <paramref name="click"/>: the menu opens right of
    /// and above the click, its rows 20 units apart.</summary>
    internal static Vector2 MenuRow(Vector2 click, int row) => click + new Vector2(4f + 64f, -6f + 2f + row * 20f + 10f);

    /// <summary>The GUI rect of the name plate that picks the mobile of that name; empty if none.</summary>
    internal static Rect PlateOf(string name) => NameLabels.PlacedPlates.FirstOrDefault(r => NameLabels.PlateAt(Camera.main.ScreenToWorldPoint(
        new Vector3(r.center.x * UISettings.Scale, Screen.height - r.center.y * UISettings.Scale, 0f)))?.GetComponent<NetworkMobile>().mobileName == name);

    [Fact]
    public void ThePaperdollsSkillsButtonOpensTheSkillsWindow()
    {
        if (FreshStart.Phase == null) { Fresh(nameof(ThePaperdollsSkillsButtonOpensTheSkillsWindow)); return; }
        Enter();
        // The paperdoll opens with the first sheet in the bottom-right corner; its buttons stand
        // in a column, Skills the fifth.
        Vector2 doll = UISettings.ScaledScreen - new Vector2(262f + 12f, 324f + 12f);
        ClickGui(doll + new Vector2(185f + 12f, 44f + 4 * 27f + 12f));
        Assert.True(SkillsWindow.Instance.Visible);
    }

    [Fact]
    public void AClickOnABankerShowsHisMenuAndItsBalanceRowIsAnswered()
    {
        if (FreshStart.Phase == null) { Fresh(nameof(AClickOnABankerShowsHisMenuAndItsBalanceRowIsAnswered)); return; }
        Enter();
        Rect plate = PlateOf("a banker");
        ClickGui(plate.center);
        ClickGui(MenuRow(plate.center, 1));   // Balance
        Frames(10);
        Assert.Contains("Thy current bank balance is 0 gold.", ChatWindow.Instance.DebugLast(ChatChannel.System));
    }

    [Fact]
    public void UoshotWritesTheFrameAndQuits()
    {
        using var dir = new TempDir();
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = dir.Path, RedirectStandardInput = true,   // kept open: the input never ends
        };
        foreach (string a in new[] { "exec", typeof(Scene).Assembly.Location, "-uoshot", "shot.png", "0.2" }) start.ArgumentList.Add(a);
        start.Environment["UO_PERSISTENT_DATA_PATH"] = dir.Path;
        start.Environment["UO_CLIENT_PATH"] = dir.File("data");
        ClientDataWriter.WriteAll(dir.File("data"));
        using var p = Process.Start(start);
        Assert.True(p.WaitForExit(60000) && p.ExitCode == 0);
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(dir.File("shot.png"))[..4]);
    }
}

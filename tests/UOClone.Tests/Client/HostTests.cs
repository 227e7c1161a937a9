using System;
using System.IO;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Client;
using UOClone.Server;
using UOClone.Shared;
using UOClone.Tests.Start;
using UOClone.Tests.UOData;
using UOClone.UOData;
using UOClone.UOData.Unity;
using Xunit;

namespace UOClone.Tests.Client;

/// <summary>The client against the real server in one process (host mode), on the placeholder
/// client data; each body runs as a fresh start.</summary>
public class HostTests
{
    /// <summary>The scene as the game holds it: the manager with the server's components, the
    /// player prefab, the map and the given client components; then a new account logs in.</summary>
    static void Host(params Type[] client)
    {
        ClientFiles.Write(Path.GetFullPath("data"));
        Environment.SetEnvironmentVariable("UO_SAVE_PATH", Path.GetFullPath("save.db"));
        var code = new[] { typeof(LoginUI).Assembly, typeof(UONetworkManager).Assembly };
        EngineLoop.RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad, code);
        var prefab = EngineLoop.CreatePrefab("Player");
        foreach (var t in new[] { typeof(NetworkIdentity), typeof(NetworkMobile), typeof(MobileView), typeof(PlayerInput) })
            prefab.AddComponent(t);
        var net = new GameObject("Network");
        net.AddComponent<UONetworkManager>().playerPrefab = prefab;
        foreach (var t in new[] { typeof(UOAuthenticator), typeof(ServerCombatTicker), typeof(ItemSyncServer), typeof(DevConsoleServer), typeof(ChatServer) })
            net.AddComponent(t);
        new GameObject("Map").AddComponent<MapRenderer>();
        var ui = new GameObject("UI");
        foreach (var t in client) ui.AddComponent(t);
        EngineLoop.RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad, code);
        UOAuthenticator.ClientAccount = "alice";
        UOAuthenticator.ClientPassword = "secret";
        NetworkManager.singleton.StartHost();
        Frames(10);
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineLoop.Frame(0.05f);
    }

    /// <summary>Clicks a point of the create panel, from its top-left in GUI units.</summary>
    static void ClickPanel(float x, float y)
    {
        float s = UISettings.Scale;
        Vector2 plate = UISettings.ScaledScreen / 2f - new Vector2(210f, 235f);
        EngineLoop.Click(new Vector2((plate.x + x) * s, Screen.height - (plate.y + y) * s));
        Frames(4);
    }

    [Fact]
    public void TheCreatePanelSendsTheChosenCharacterAndRefusesABadName()
    {
        if (FreshStart.Phase == null)
        {
            using var dir = new TempDir();
            FreshStart.Run(this, nameof(TheCreatePanelSendsTheChosenCharacterAndRefusesABadName), "host", dir.Path);
            return;
        }
        Host(typeof(CharacterCreationUI));
        Assert.True(CharacterCreationUI.Capturing);

        EngineLoop.TypeText("Al");
        ClickPanel(200f, 420f);           // Create
        Frames(10);
        Assert.True(CharacterCreationUI.Capturing && NetworkClient.localPlayer == null);

        ClickPanel(200f, 58f);            // back into the name field, which the click left
        EngineLoop.TypeText("ice");
        ClickPanel(150f, 115f);           // the Mage profession
        ClickPanel(230f, 85f);            // female
        ClickPanel(385f, 175f);           // Strength +5, taken from the stat with most to give
        ClickPanel(232f, 347f);           // skin tone >
        ClickPanel(232f, 347f);
        ClickPanel(200f, 420f);
        Frames(10);

        Assert.False(CharacterCreationUI.Capturing);
        var mob = UONetworkManager.World.Mobiles[NetworkClient.localPlayer.GetComponent<NetworkMobile>().serial];
        Assert.Equal(("Alice", true, 25, 10, 45, 1004), (mob.Name, mob.Female, mob.Str, mob.Dex, mob.Int, mob.Hue));
        Assert.Equal((50d, 30d, 20d), (mob.GetSkill(SkillName.Magery), mob.GetSkill(SkillName.EvalInt), mob.GetSkill(SkillName.Wrestling)));
    }

    [Fact]
    public void MovementRunsAheadOfTheServerAndADenialTakesItBack()
    {
        if (FreshStart.Phase == null)
        {
            using var dir = new TempDir();
            FreshStart.Run(this, nameof(MovementRunsAheadOfTheServerAndADenialTakesItBack), "host", dir.Path);
            return;
        }
        Host(typeof(WorldItemsClient));
        NetworkClient.Send(new CreateCharacterMsg
        {
            name = "Walker", str = 50, dex = 20, intel = 10, skill1 = (byte)SkillName.Swords, value1 = 50,
            skill2 = (byte)SkillName.Tactics, value2 = 30, skill3 = (byte)SkillName.Healing, value3 = 20, hue = 1002,
        });
        Frames(10);
        var net = NetworkClient.localPlayer.GetComponent<NetworkMobile>();
        var view = net.GetComponent<MobileView>();
        var start = net.tile;

        // Held, D walks north-east; the acks keep more steps going than may be unanswered.
        EngineLoop.HoldKey(Key.D, true);
        Frames(40);
        EngineLoop.HoldKey(Key.D, false);
        Frames(10);
        Assert.True(net.tile.x - start.x > 5 && net.tile.x - start.x == start.y - net.tile.y);

        // Paralysed on the server: the step the client shows is denied, and the view goes back
        // to the server's tile.
        int denials = 0;
        net.MoveDenied += (_, _, _) => denials++;
        UONetworkManager.World.Mobiles[net.serial].ParalyzedUntil = UONetworkManager.World.Now + 1.5;
        var held = net.tile;
        EngineLoop.HoldKey(Key.D, true);
        Frames(6);
        EngineLoop.HoldKey(Key.D, false);
        Frames(12);
        Assert.True(denials > 0);
        Assert.Equal(held, net.tile);
        Assert.True(Vector2.Distance(view.transform.position, MapRenderer.StandingIso(held.x, held.y, held.z)) < 0.01f);

        // Free again, it walks on from there: the steps after a denial are counted afresh.
        Frames(20);
        EngineLoop.HoldKey(Key.D, true);
        Frames(20);
        EngineLoop.HoldKey(Key.D, false);
        Frames(10);
        Assert.True(net.tile.x > held.x);
    }

    [Fact]
    public void TheOptionsScaleSliderSetsTheInterfaceScale()
    {
        if (FreshStart.Phase == null)
        {
            using var dir = new TempDir();
            FreshStart.Run(this, nameof(TheOptionsScaleSliderSetsTheInterfaceScale), "host", dir.Path);
            return;
        }
        Host(typeof(GameMenuWindow), typeof(GuiLayers));
        GameMenuWindow.Instance.OpenOptions();
        Frames(1);
        // The Game tab's slider, in the middle: the panel sits at the left edge, centred in height,
        // and its scroll view shows the panel's own coordinates 2 units in.
        StartTests.ClickGui(new Vector2(8f + 2f + 14f + (384f - 90f) / 2f, (UISettings.ScaledScreen.y - 386f) / 2f + 24f + 8f + 32f + 20f + 9f));
        Assert.Equal(1.6f, UISettings.Scale, 0.01f);
    }
}

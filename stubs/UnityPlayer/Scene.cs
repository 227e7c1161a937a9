// Stand-in for the game engine's player (not the engine): engine scenes are not written, so the
// scene the player loads is built here in code, with the objects and components the game's scene
// holds.
using System;
using System.Reflection;
using Mirror;
using UnityEngine;
using UOClone.Client;
using UOClone.Server;
using UOClone.UOData.Unity;

namespace UOClone.UnityPlayer;

/// <summary>The game's scene, as the player loads it.</summary>
public static class Scene
{
    /// <summary>The game's assemblies, whose [RuntimeInitializeOnLoadMethod] methods run.</summary>
    static readonly Assembly[] Code = { typeof(LoginUI).Assembly, typeof(UONetworkManager).Assembly };

    /// <summary>
    /// Runs the BeforeSceneLoad methods, makes the scene's objects (the network manager with the
    /// server's components and the player prefab, the main camera, the map, the client's
    /// components), then runs the AfterSceneLoad methods. Returns the network manager.
    /// </summary>
    public static UONetworkManager Load()
    {
        EngineLoop.RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad, Code);
        var prefab = EngineLoop.CreatePrefab("Player");
        Add(prefab, typeof(NetworkIdentity), typeof(NetworkMobile), typeof(MobileView), typeof(PlayerInput));
        var net = new GameObject("NetworkManager");
        var manager = net.AddComponent<UONetworkManager>();
        manager.playerPrefab = prefab;
        Add(net, typeof(UOAuthenticator), typeof(ServerCombatTicker), typeof(ItemSyncServer), typeof(DevConsoleServer), typeof(ChatServer));
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<CameraFollow>();
        Add(new GameObject("Map"), typeof(MapRenderer), typeof(MapViewer));
        Add(new GameObject("UI"), typeof(LoginUI), typeof(CharacterCreationUI), typeof(NetHotkeys), typeof(NameLabels),
            typeof(OverheadChat), typeof(ChatWindow), typeof(ContainerWindows), typeof(CraftWindow), typeof(DevConsole),
            typeof(GameMenuWindow), typeof(HelpWindow), typeof(HoverHighlight), typeof(ItemInteraction),
            typeof(KeyBindingsWindow), typeof(MinimapWindow), typeof(PaperdollWindow), typeof(RoofFade), typeof(ShopWindow),
            typeof(SkillsWindow), typeof(SpellEffects), typeof(SpellTargetCursor), typeof(SpellbookWindow),
            typeof(StatusWindows), typeof(WorldItemsClient), typeof(GuiLayers));
        EngineLoop.RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad, Code);
        return manager;
    }

    static void Add(GameObject go, params Type[] components)
    {
        foreach (var t in components) go.AddComponent(t);
    }
}

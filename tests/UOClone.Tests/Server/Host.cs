using System;
using System.IO;
using System.Reflection;
using Mirror;
using UnityEngine;
using UOClone.ClientData;
using UOClone.Server;
using UOClone.Shared;
using UOClone.Sim;
using UOClone.Tests.UOData;
using UOClone.UOData;
using Xunit;

namespace UOClone.Tests.Server;

/// <summary>Host mode shares the engine's and the network's statics, and the client path: these
/// tests run alone, after the others.</summary>
[CollectionDefinition("Server", DisableParallelization = true)]
public sealed class ServerCollection { }

/// <summary>The server's components on one object with the player prefab, as the start builds
/// them, run in host mode over the placeholder client data and a scratch save.</summary>
sealed class Host : IDisposable
{
    /// <summary>The placeholder client data, once per run: the server resolves its path once.</summary>
    public static readonly Lazy<string> ClientDir = new(() =>
    {
        string dir = Path.Combine(Path.GetTempPath(), "uoclone-server-clientdata-" + Environment.ProcessId);
        ClientDataWriter.WriteAll(dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(dir, true);
        return dir;
    });

    public readonly TempDir Dir = new();
    public readonly UONetworkManager Manager;

    public Host()
    {
        // The client path is resolved once per process; another test may have resolved its own.
        typeof(UOClientFiles).GetField("_resolved", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        Environment.SetEnvironmentVariable("UO_CLIENT_PATH", ClientDir.Value);
        Environment.SetEnvironmentVariable("UO_SAVE_PATH", Dir.File("save/uoclone.db"));
        EngineLoop.Reset();
        GeneratedNetworkCode.InitReadWriters();
        GameObject prefab = EngineLoop.CreatePrefab("Player");
        prefab.AddComponent<NetworkIdentity>();
        prefab.AddComponent<NetworkMobile>();
        var go = new GameObject("NetworkManager");
        Manager = go.AddComponent<UONetworkManager>();
        Manager.playerPrefab = prefab;
        go.AddComponent<UOAuthenticator>();
        go.AddComponent<ServerCombatTicker>();
        go.AddComponent<ItemSyncServer>();
        go.AddComponent<DevConsoleServer>();
        go.AddComponent<ChatServer>();
    }

    public T Get<T>() where T : Component => Manager.GetComponent<T>();

    public void Login(string account, string password)
    {
        UOAuthenticator.ClientAccount = account;
        UOAuthenticator.ClientPassword = password;
        Manager.StartHost();
        Run(0.5f);
    }

    /// <summary>Logs in and creates a warrior named <paramref name="name"/>; its network object.</summary>
    public NetworkMobile Enter(string account, string name)
    {
        Login(account, "pw");
        NetworkClient.Send(Warrior(name));
        Run(0.5f);
        return NetworkClient.localPlayer.GetComponent<NetworkMobile>();
    }

    public static CreateCharacterMsg Warrior(string name) => new()
    {
        name = name, str = 50, dex = 20, intel = 10, hue = CharacterCreation.SkinHueFirst,
        skill1 = (byte)SkillName.Swords, value1 = 50, skill2 = (byte)SkillName.Tactics, value2 = 30,
        skill3 = (byte)SkillName.Healing, value3 = 20,
    };

    public static SimMobile Mobile(NetworkMobile view) => UONetworkManager.World.Mobiles[view.serial];

    public void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += 0.1f) EngineLoop.Frame(0.1f);
    }

    public void Dispose()
    {
        Manager.StopHost();
        EngineLoop.Reset();
        Dir.Dispose();
    }
}

/// <summary>A second client on the host's server. The networking replacement joins only its own
/// client in this process, so the connection pair is made here as StartHost makes the host's, and
/// what the server sends it is handed to the client's handlers when the test pumps it.</summary>
sealed class SecondClient
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    public readonly NetworkConnectionToClient Connection;
    readonly NetworkConnection _toServer;

    public SecondClient(UOAuthenticator.AuthData login)
    {
        Connection = (NetworkConnectionToClient)Activator.CreateInstance(typeof(NetworkConnectionToClient), Any, null, new object[] { 1 }, null);
        _toServer = (NetworkConnection)Activator.CreateInstance(typeof(NetworkConnection).Assembly.GetType("Mirror.NetworkConnectionToServer"), true);
        Set(Connection, "peer", _toServer);
        Set(_toServer, "peer", Connection);
        Set(Connection, "isAuthenticated", true);
        Set(_toServer, "isAuthenticated", true);
        Connection.authenticationData = login;
        NetworkServer.connections[1] = Connection;
    }

    public void Send<T>(T message) where T : struct, NetworkMessage => _toServer.Send(message);

    /// <summary>Hands what has arrived to the client's handlers.</summary>
    public void Receive() => typeof(NetworkConnection).GetMethod("Receive", Any).Invoke(_toServer, new object[] { 100 });

    static void Set(object o, string field, object value) => typeof(NetworkConnection).GetField(field, Any).SetValue(o, value);
}

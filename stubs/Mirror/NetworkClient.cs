// Replacement for the networking library (namespace Mirror), written for this project from its
// callers: the client side. NetworkManager starts and stops it and pumps its connection.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mirror
{
    public static class NetworkClient
    {
        internal static readonly MessageHandlers handlers = new();

        public static bool active { get; private set; }
        public static bool isConnected => connection != null;

        /// <summary>True once the client has asked for its world (after authentication).</summary>
        public static bool ready { get; private set; }

        internal static NetworkConnectionToServer connection { get; private set; }

        /// <summary>This client's own player object, once spawned.</summary>
        public static NetworkIdentity localPlayer { get; private set; }

        /// <summary>The objects spawned on this client, by netId.</summary>
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new();

        /// <summary>The handler runs for each message of that type the server sends; with
        /// <paramref name="requireAuthentication"/>, only once this client is authenticated.</summary>
        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            handlers.Set<T>((_, msg) => handler(msg), requireAuthentication);

        /// <summary>Same as <see cref="RegisterHandler{T}"/>: a type has one handler, the last set.</summary>
        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            RegisterHandler(handler, requireAuthentication);

        /// <summary>Sends to the server; dropped when not connected.</summary>
        public static void Send<T>(T message) where T : struct, NetworkMessage => connection?.Send(message);

        internal static void Start()
        {
            active = true;
            RegisterHandler<SpawnMessage>(OnSpawn);
            RegisterHandler<ObjectDestroyMessage>(msg =>
            {
                if (!spawned.Remove(msg.netId, out NetworkIdentity identity)) return;
                if (identity == localPlayer) localPlayer = null;
                if (!NetworkServer.active) Object.Destroy(identity.gameObject);
            });
            RegisterHandler<EntityStateMessage>(msg =>
            {
                if (spawned.TryGetValue(msg.netId, out NetworkIdentity identity)) identity.SetSyncVars(msg.payload);
            });
            RegisterHandler<RpcMessage>(RemoteCalls.OnRpc);
        }

        internal static void Connected(NetworkConnectionToServer conn) => connection = conn;

        /// <summary>After authentication: ask for the world and for a player.</summary>
        internal static void Authenticated()
        {
            connection.isAuthenticated = true;
            ready = true;
            Send(new ReadyMessage());
            Send(new AddPlayerMessage());
        }

        /// <summary>In host mode the object is the server's own; in another process, a copy of
        /// the player prefab (the server spawns no other) with the server's [SyncVar] values. It
        /// starts on the client side here.</summary>
        private static void OnSpawn(SpawnMessage msg)
        {
            NetworkIdentity identity;
            if (!NetworkServer.active)
            {
                identity = Object.Instantiate(NetworkManager.singleton.playerPrefab, msg.position, msg.rotation).GetComponent<NetworkIdentity>();
                identity.netId = msg.netId;
                identity.SetSyncVars(msg.payload);
            }
            else if (!NetworkServer.spawned.TryGetValue(msg.netId, out identity))
            {
                Debug.LogWarning($"Mirror: no object for spawned netId {msg.netId} in this process.");
                return;
            }
            identity.isLocalPlayer = (msg.spawnFlags & SpawnFlags.isLocalPlayer) != 0;
            spawned[msg.netId] = identity;
            if (identity.isLocalPlayer) localPlayer = identity;
            foreach (NetworkBehaviour b in identity.NetworkBehaviours)
            {
                b.SnapshotSyncVars();
                b.OnStartClient();
            }
            if (!identity.isLocalPlayer) return;
            foreach (NetworkBehaviour b in identity.NetworkBehaviours) b.OnStartLocalPlayer();
        }

        /// <summary>Calls the hooks of the [SyncVar] fields that changed since the last check.</summary>
        internal static void CheckSyncVars()
        {
            foreach (NetworkIdentity identity in new List<NetworkIdentity>(spawned.Values))
            {
                if (identity == null) continue;
                foreach (NetworkBehaviour b in identity.NetworkBehaviours) b.CheckSyncVars();
            }
        }

        /// <summary>Drops the connection: the manager's OnClientDisconnect runs once for it.</summary>
        internal static void Disconnected()
        {
            if (connection == null) return;
            connection.Disconnect();
            connection = null;
            ready = false;
            NetworkManager.singleton?.OnClientDisconnect();
        }

        internal static void Shutdown()
        {
            active = false;
            Disconnected();
            if (localPlayer != null) localPlayer.isLocalPlayer = false;
            localPlayer = null;
            if (!NetworkServer.active) foreach (NetworkIdentity identity in spawned.Values) Object.Destroy(identity.gameObject);
            spawned.Clear();
            handlers.Clear();
        }
    }
}

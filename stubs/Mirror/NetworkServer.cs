// Replacement for the networking library (namespace Mirror), written for this project from its
// callers: the server side. NetworkManager starts and stops it and pumps its connections; it
// listens on a TCP port for clients in other processes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mirror
{
    public static class NetworkServer
    {
        internal static readonly MessageHandlers handlers = new();
        private static uint _lastNetId;
        private static int _lastConnectionId;
        private static TcpListener _listener;

        public static bool active { get; private set; }

        /// <summary>The connections by connectionId; the host's own is 0.</summary>
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new();

        /// <summary>The host's own client, or null.</summary>
        public static NetworkConnectionToClient localConnection { get; internal set; }

        /// <summary>The spawned objects by netId.</summary>
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new();

        /// <summary>How long the server's frames take, in seconds.</summary>
        public static readonly ExponentialMovingAverage fullUpdateDuration = new();

        /// <summary>The handler runs for each message of that type a client sends; with
        /// <paramref name="requireAuthentication"/>, only once its connection is authenticated.</summary>
        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage =>
            handlers.Set<T>((conn, msg) => handler((NetworkConnectionToClient)conn, msg), requireAuthentication);

        /// <summary>Sends to every client that is ready (has its world).</summary>
        public static void SendToReady<T>(T message) where T : struct, NetworkMessage
        {
            foreach (NetworkConnectionToClient conn in connections.Values.ToArray())
            {
                if (conn.isReady) conn.Send(message);
            }
        }

        /// <summary>Spawns the player object as this connection's own: its client sees it as the
        /// local player.</summary>
        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            conn.identity = identity;
            Spawn(player, conn);
            return true;
        }

        /// <summary>Gives the object a netId, starts its behaviours on the server and spawns it
        /// on every ready client.</summary>
        public static void Spawn(GameObject obj, NetworkConnectionToClient owner = null)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity.netId != 0) return;
            identity.netId = ++_lastNetId;
            identity.connectionToClient = owner;
            spawned[identity.netId] = identity;
            foreach (NetworkBehaviour b in identity.NetworkBehaviours) b.OnStartServer();
            foreach (NetworkConnectionToClient conn in connections.Values.ToArray())
            {
                if (conn.isReady) SendSpawn(identity, conn);
            }
        }

        /// <summary>Unspawns the object on the server and every client, then destroys it.</summary>
        public static void Destroy(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null && spawned.Remove(identity.netId))
            {
                foreach (NetworkBehaviour b in identity.NetworkBehaviours) b.OnStopServer();
                if (identity.connectionToClient?.identity == identity) identity.connectionToClient.identity = null;
                SendToReady(new ObjectDestroyMessage { netId = identity.netId });
            }
            Object.Destroy(obj);
        }

        private static void SendSpawn(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            SpawnFlags flags = identity.connectionToClient != conn ? SpawnFlags.None
                : conn.identity == identity ? SpawnFlags.isOwner | SpawnFlags.isLocalPlayer : SpawnFlags.isOwner;
            conn.Send(new SpawnMessage
            {
                netId = identity.netId,
                spawnFlags = flags,
                position = identity.transform.position,
                rotation = identity.transform.rotation,
                scale = identity.transform.localScale,
                payload = identity.SyncVarState(),
            });
        }

        /// <summary>Sends every ready client in another process the [SyncVar] state of each
        /// object whose state changed since it was last sent.</summary>
        internal static void SendChanges()
        {
            var remote = connections.Values.Where(c => c.isReady && c != localConnection).ToArray();
            if (remote.Length == 0) return;
            foreach (NetworkIdentity identity in spawned.Values)
            {
                byte[] state = identity.SyncVarState();
                if (state.AsSpan().SequenceEqual(identity.sentState)) continue;
                identity.sentState = state;
                var message = new EntityStateMessage { netId = identity.netId, payload = state };
                foreach (NetworkConnectionToClient conn in remote) conn.Send(message);
            }
        }

        /// <summary>Starts the server, listening on the port (0: a free one); returns the port
        /// listened on. A port in use leaves only this process's client to join.</summary>
        internal static int Listen(int port)
        {
            try
            {
                _listener = TcpListener.Create(port);
                _listener.Start();
                port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            }
            catch (SocketException e)
            {
                _listener = null;
                Debug.LogWarning($"Mirror: cannot listen on port {port} ({e.Message}); no other process can join.");
            }
            active = true;
            RegisterHandler<ReadyMessage>((conn, _) =>
            {
                // A ready client gets every object already spawned.
                conn.isReady = true;
                foreach (NetworkIdentity identity in spawned.Values.ToArray()) SendSpawn(identity, conn);
            });
            RegisterHandler<CommandMessage>(RemoteCalls.OnCommand);
            return port;
        }

        /// <summary>A client that connected from another process since the last call, or null.</summary>
        internal static NetworkConnectionToClient Accept()
        {
            if (_listener?.Pending() != true) return null;
            var conn = new NetworkConnectionToClient(++_lastConnectionId);
            conn.Attach(_listener.AcceptTcpClient());
            return conn;
        }

        /// <summary>Drops the connection: the manager's OnServerDisconnect runs once for it.</summary>
        internal static void Disconnected(NetworkConnectionToClient conn)
        {
            if (!connections.Remove(conn.connectionId)) return;
            conn.Disconnect();
            if (conn == localConnection) localConnection = null;
            NetworkManager.singleton?.OnServerDisconnect(conn);
        }

        /// <summary>Closes every connection and unspawns and destroys every object.</summary>
        internal static void Shutdown()
        {
            foreach (NetworkConnectionToClient conn in connections.Values.ToArray()) Disconnected(conn);
            foreach (NetworkIdentity identity in spawned.Values.ToArray()) Destroy(identity.gameObject);
            handlers.Clear();
            _listener?.Stop();
            _listener = null;
            active = false;
        }
    }

    /// <summary>An average that follows recent samples (each new sample weighs 1/10).</summary>
    public sealed class ExponentialMovingAverage
    {
        public double average { get; private set; }

        internal void Add(double sample) => average = average == 0 ? sample : average + (sample - average) * 0.1;
    }
}

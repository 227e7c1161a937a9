// Replacement for the networking library (namespace Mirror), written for this project from its
// callers: the manager that starts and stops the server and the client, connects them across
// processes by TCP and pumps their messages each frame, the authenticator it runs on each
// connection, and the clock.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using Stopwatch = System.Diagnostics.Stopwatch;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Host mode: <see cref="StartHost"/> starts the server (OnStartServer), then the client
    /// (OnStartClient), and joins them by a pair of connections in this process; the server also
    /// listens on <see cref="port"/>, where clients in other processes connect by TCP
    /// (<see cref="StartClient()"/>). The authenticator runs on both ends of each connection;
    /// once a client is accepted it asks for its world and its player, and the server answers
    /// with OnServerAddPlayer. Each Update takes new connections and hands every connection the
    /// packets that had arrived when it began; LateUpdate sends changed [SyncVar] fields to the
    /// other processes and calls the hooks of changed [SyncVar] fields.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>The manager in the scene, from its Awake on.</summary>
        public static NetworkManager singleton { get; private set; }

        /// <summary>The server a client connects to.</summary>
        public string networkAddress = "localhost";

        /// <summary>The port the server listens on (0: a free one, set here once listening) and
        /// <see cref="StartClient()"/> connects to.</summary>
        public int port = 7777;

        /// <summary>What <see cref="OnServerAddPlayer"/> makes each player from.</summary>
        public GameObject playerPrefab;

        /// <summary>Logs connections in; the one on this object when not set.</summary>
        public NetworkAuthenticator authenticator;

        private readonly Stopwatch _frame = new();

        /// <summary>The socket of a client connecting to another process, and its connect.</summary>
        private (TcpClient socket, Task task, string address) _joining;

        private void Awake() => singleton = this;

        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active) return;
            if (authenticator == null) authenticator = GetComponent<NetworkAuthenticator>();
            port = NetworkServer.Listen(port);
            NetworkServer.RegisterHandler<AddPlayerMessage>((conn, _) => OnServerAddPlayer(conn));
            if (authenticator != null) authenticator.OnStartServer();
            OnStartServer();
            StartClientSide();
            var toClient = new NetworkConnectionToClient(0);
            var toServer = new NetworkConnectionToServer { peer = toClient };
            toClient.peer = toServer;
            ServerConnected(NetworkServer.localConnection = toClient);
            ClientConnected(toServer);
        }

        /// <summary>Connects to <see cref="networkAddress"/> on <see cref="port"/>.</summary>
        public void StartClient() => StartClient(networkAddress, port);

        public void StartClient(Uri uri) => StartClient(uri.Host, uri.Port);

        /// <summary>Starts the client and connects in the background; Update joins it once
        /// connected, or stops it (OnClientDisconnect) when the connect fails.</summary>
        private void StartClient(string host, int port)
        {
            if (NetworkClient.active) return;
            StartClientSide();
            var socket = new TcpClient();
            _joining = (socket, socket.ConnectAsync(host, port), $"{host}:{port}");
        }

        private void StartClientSide()
        {
            if (authenticator == null) authenticator = GetComponent<NetworkAuthenticator>();
            NetworkClient.Start();
            if (authenticator != null) authenticator.OnStartClient();
            OnStartClient();
        }

        /// <summary>The server's end of a new connection: it waits for the authenticator.</summary>
        private void ServerConnected(NetworkConnectionToClient conn)
        {
            NetworkServer.connections[conn.connectionId] = conn;
            if (authenticator == null) conn.isAuthenticated = true;
            else authenticator.OnServerAuthenticate(conn);
        }

        /// <summary>The client's end of its new connection: it logs in.</summary>
        private void ClientConnected(NetworkConnectionToServer conn)
        {
            NetworkClient.Connected(conn);
            if (authenticator == null) NetworkClient.Authenticated();
            else authenticator.OnClientAuthenticate();
        }

        public void StopHost()
        {
            StopClient();
            StopServer();
        }

        /// <summary>OnStopServer, then every connection closes (OnServerDisconnect each) and
        /// every spawned object is destroyed.</summary>
        public void StopServer()
        {
            if (!NetworkServer.active) return;
            OnStopServer();
            NetworkServer.Shutdown();
        }

        public void StopClient()
        {
            if (!NetworkClient.active) return;
            _joining.socket?.Dispose();
            _joining = default;
            OnStopClient();
            NetworkClient.Shutdown();
        }

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }

        /// <summary>A client asked for its player: make one from the prefab.</summary>
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn) =>
            NetworkServer.AddPlayerForConnection(conn, Instantiate(playerPrefab));

        /// <summary>A connection closed: its player object goes.</summary>
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            if (conn.identity != null) NetworkServer.Destroy(conn.identity.gameObject);
        }

        /// <summary>The connection to the server closed: the client stops.</summary>
        public virtual void OnClientDisconnect() => StopClient();

        private void Update()
        {
            if (NetworkServer.active) _frame.Restart();
            while (NetworkServer.Accept() is { } client) ServerConnected(client);
            if (_joining.task?.IsCompleted == true)
            {
                var (socket, task, address) = _joining;
                _joining = default;
                if (task.IsCompletedSuccessfully)
                {
                    var conn = new NetworkConnectionToServer();
                    conn.Attach(socket);
                    ClientConnected(conn);
                }
                else
                {
                    Debug.LogWarning($"Mirror: cannot reach {address}: {task.Exception.InnerException.Message}");
                    socket.Dispose();
                    OnClientDisconnect();
                }
            }
            var batch = new List<(NetworkConnection conn, int count)>();
            foreach (NetworkConnection conn in NetworkServer.connections.Values) batch.Add((conn, conn.inbox.Count));
            if (NetworkClient.connection is { } server) batch.Add((server, server.inbox.Count));
            foreach (var (conn, count) in batch) conn.Receive(count);
        }

        private void LateUpdate()
        {
            NetworkServer.SendChanges();
            NetworkClient.CheckSyncVars();
            if (NetworkServer.active && _frame.IsRunning) NetworkServer.fullUpdateDuration.Add(_frame.Elapsed.TotalSeconds);
        }

        /// <summary>Quitting stops the host, so the server's stop hooks run.</summary>
        private void OnApplicationQuit() => StopHost();
    }

    /// <summary>Logs a connection in. The server end calls <see cref="ServerAccept"/> or
    /// <see cref="ServerReject"/>, the client end <see cref="ClientAccept"/> or
    /// <see cref="ClientReject"/>; until accepted, only handlers registered without
    /// requireAuthentication receive a connection's messages.</summary>
    public abstract class NetworkAuthenticator : MonoBehaviour
    {
        /// <summary>When the server starts, before the manager's OnStartServer.</summary>
        public virtual void OnStartServer() { }

        /// <summary>When the client starts, before the manager's OnStartClient.</summary>
        public virtual void OnStartClient() { }

        /// <summary>A client connected.</summary>
        public abstract void OnServerAuthenticate(NetworkConnectionToClient conn);

        /// <summary>This client connected.</summary>
        public abstract void OnClientAuthenticate();

        protected void ServerAccept(NetworkConnectionToClient conn) => conn.isAuthenticated = true;

        /// <summary>Closes the connection once what was sent to it has arrived.</summary>
        protected void ServerReject(NetworkConnectionToClient conn) => conn.Disconnect();

        /// <summary>The client asks for its world and its player.</summary>
        protected void ClientAccept() => NetworkClient.Authenticated();

        /// <summary>The client disconnects and stops.</summary>
        protected void ClientReject() => NetworkClient.Disconnected();
    }

    public static class NetworkTime
    {
        /// <summary>Seconds on the server's clock, the engine's time in this process.</summary>
        public static double time => Time.unscaledTimeAsDouble;
    }

    public static class Utils
    {
        /// <summary>True when started without graphics (-batchmode or -nographics).</summary>
        public static bool IsHeadless() =>
            Array.Exists(Environment.GetCommandLineArgs(), a => a is "-batchmode" or "-nographics");
    }
}

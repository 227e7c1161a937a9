// Replacement for the networking library (namespace Mirror), written for this project from its
// callers: a connection carries packets (byte arrays) to the far end's inbox. In host mode the
// far end is the paired connection in this process; from another process, a TCP socket.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        /// <summary>The empty packet that stands for "closed" in an inbox.</summary>
        private static readonly byte[] Closed = Array.Empty<byte>();

        public readonly int connectionId;
        internal bool isAuthenticated;
        internal bool isReady;
        private bool _closing;

        /// <summary>What the authenticator learnt about this connection.</summary>
        public object authenticationData;

        /// <summary>The player object, once one is added.</summary>
        public NetworkIdentity identity { get; internal set; }

        /// <summary>Packets received and not yet handled, in order.</summary>
        internal readonly ConcurrentQueue<byte[]> inbox = new();

        /// <summary>The other end in this process, for host mode.</summary>
        internal NetworkConnection peer;

        /// <summary>The socket to the far end in another process; null in host mode.</summary>
        private TcpClient _socket;

        protected NetworkConnection(int connectionId) => this.connectionId = connectionId;

        /// <summary>Writes the message to bytes and hands them on; the far end reads it on its
        /// next update.</summary>
        public void Send<T>(T message) where T : struct, NetworkMessage
        {
            if (!_closing) Transmit(MessageHandlers.Pack(message));
        }

        /// <summary>Over a socket a packet goes as its length (4 bytes, little-endian), then its
        /// bytes; the closed packet shuts the socket's sending side.</summary>
        internal virtual void Transmit(byte[] packet)
        {
            if (_socket == null) { peer?.inbox.Enqueue(packet); return; }
            try
            {
                if (packet.Length == 0) { _socket.Client.Shutdown(SocketShutdown.Send); return; }
                var frame = new byte[4 + packet.Length];
                BinaryPrimitives.WriteInt32LittleEndian(frame, packet.Length);
                packet.CopyTo(frame, 4);
                _socket.GetStream().Write(frame);
            }
            catch (Exception)
            {
                // A broken socket: its reader puts the closed packet in the inbox.
            }
        }

        /// <summary>Carries the connection over the socket: a background thread reads the far
        /// end's packets into the inbox until the socket ends, then the closed packet.</summary>
        internal void Attach(TcpClient socket)
        {
            _socket = socket;
            socket.NoDelay = true;
            new Thread(() =>
            {
                try
                {
                    NetworkStream stream = socket.GetStream();
                    for (var head = new byte[4]; ;)
                    {
                        stream.ReadExactly(head);
                        var packet = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
                        stream.ReadExactly(packet);
                        inbox.Enqueue(packet);
                    }
                }
                catch (Exception)
                {
                    // The far end closed, or the socket broke or was disposed.
                }
                socket.Dispose();
                inbox.Enqueue(Closed);
            }) { IsBackground = true }.Start();
        }

        /// <summary>Closes after what was already sent; each end handles the close on its next
        /// update, or at once when its side stops.</summary>
        internal void Disconnect()
        {
            if (_closing) return;
            _closing = true;
            Transmit(Closed);
            inbox.Enqueue(Closed);
        }

        /// <summary>Handles up to <paramref name="count"/> received packets.</summary>
        internal void Receive(int count)
        {
            while (count-- > 0 && inbox.TryDequeue(out byte[] packet))
            {
                if (packet.Length == 0)
                {
                    _closing = true;
                    inbox.Clear();
                    OnClosed();
                    return;
                }
                Handlers.Dispatch(this, packet);
            }
        }

        internal abstract MessageHandlers Handlers { get; }
        internal abstract void OnClosed();
    }

    /// <summary>The server's end of a client's connection.</summary>
    public sealed class NetworkConnectionToClient : NetworkConnection
    {
        internal NetworkConnectionToClient(int connectionId) : base(connectionId) { }

        /// <summary>Round-trip time in seconds; 0 in this process.</summary>
        public double rtt { get; internal set; }

        internal override MessageHandlers Handlers => NetworkServer.handlers;
        internal override void OnClosed() => NetworkServer.Disconnected(this);
    }

    /// <summary>The client's end of its connection to the server.</summary>
    internal sealed class NetworkConnectionToServer : NetworkConnection
    {
        internal NetworkConnectionToServer() : base(0) { }

        internal override MessageHandlers Handlers => NetworkClient.handlers;
        internal override void OnClosed() => NetworkClient.Disconnected();
    }
}

// Replacement for the networking library (namespace Mirror), written for this project from its
// callers: a connection carries packets (byte arrays) to the far end's inbox. In host mode the
// far end is the paired connection in this process.
using System;
using System.Collections.Concurrent;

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

        protected NetworkConnection(int connectionId) => this.connectionId = connectionId;

        /// <summary>Writes the message to bytes and hands them on; the far end reads it on its
        /// next update.</summary>
        public void Send<T>(T message) where T : struct, NetworkMessage
        {
            if (!_closing) Transmit(MessageHandlers.Pack(message));
        }

        internal virtual void Transmit(byte[] packet) => peer?.inbox.Enqueue(packet);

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

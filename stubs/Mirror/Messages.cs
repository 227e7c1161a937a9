// Replacement for the networking library (namespace Mirror), written for this project from its
// callers: the message marker, the library's own messages with the fields GeneratedNetworkCode
// reads and writes, the message ids and the handler table.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    /// <summary>Marks a struct that travels as one message.</summary>
    public interface NetworkMessage { }

    public struct TimeSnapshotMessage : NetworkMessage { }
    public struct ReadyMessage : NetworkMessage { }
    public struct NotReadyMessage : NetworkMessage { }
    public struct AddPlayerMessage : NetworkMessage { }
    public struct ObjectSpawnStartedMessage : NetworkMessage { }
    public struct ObjectSpawnFinishedMessage : NetworkMessage { }

    public enum SceneOperation : byte { Normal }

    public struct SceneMessage : NetworkMessage
    {
        public string sceneName;
        public SceneOperation sceneOperation;
        public bool customHandling;
    }

    public struct CommandMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public ushort functionHash;
        public ArraySegment<byte> payload;
    }

    public struct RpcMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public ushort functionHash;
        public ArraySegment<byte> payload;
    }

    [Flags]
    public enum SpawnFlags : byte { None = 0, isOwner = 1, isLocalPlayer = 2 }

    public struct SpawnMessage : NetworkMessage
    {
        public uint netId;
        public SpawnFlags spawnFlags;
        public ulong sceneId;
        public uint assetId;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        public ArraySegment<byte> payload;
    }

    public struct ChangeOwnerMessage : NetworkMessage
    {
        public uint netId;
        public SpawnFlags spawnFlags;
    }

    public struct ObjectDestroyMessage : NetworkMessage { public uint netId; }
    public struct ObjectHideMessage : NetworkMessage { public uint netId; }

    public struct EntityStateMessage : NetworkMessage
    {
        public uint netId;
        public ArraySegment<byte> payload;
    }

    public struct NetworkPingMessage : NetworkMessage
    {
        public double localTime;
        public double predictedTimeAdjusted;
    }

    public struct NetworkPongMessage : NetworkMessage
    {
        public double localTime;
        public double predictionErrorUnadjusted;
        public double predictionErrorAdjusted;
    }

    /// <summary>A reference to one behaviour of a spawned object.</summary>
    public struct NetworkBehaviourSyncVar
    {
        public uint netId;
        public byte componentIndex;
    }

    /// <summary>A message type's id on the wire: a hash of its full name, the same in every process.</summary>
    internal static class MessageId<T>
    {
        public static readonly int Id = MessageId.Hash(typeof(T).FullName);
    }

    internal static class MessageId
    {
        /// <summary>A name's hash (FNV-1a), the same in every process.</summary>
        public static int Hash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }

    /// <summary>Message ids to handlers, for one side. A packet is the id, then the message
    /// written through <see cref="Writer{T}"/>; the handler reads it back through
    /// <see cref="Reader{T}"/>.</summary>
    internal sealed class MessageHandlers
    {
        private static readonly Dictionary<int, string> Names = new();
        private readonly Dictionary<int, (bool auth, Action<NetworkConnection, NetworkReader> run)> _map = new();

        public void Set<T>(Action<NetworkConnection, T> handler, bool requireAuthentication) where T : struct, NetworkMessage =>
            _map[MessageId<T>.Id] = (requireAuthentication, (conn, reader) => handler(conn, reader.Read<T>()));

        public void Clear() => _map.Clear();

        public static byte[] Pack<T>(T message) where T : struct, NetworkMessage
        {
            var w = new NetworkWriter();
            Names[MessageId<T>.Id] = typeof(T).Name;
            w.WriteVarInt(MessageId<T>.Id);
            w.Write(message);
            return w.ToArray();
        }

        /// <summary>Runs the handler for one packet; a message without a handler, or needing an
        /// authentication the connection lacks, is dropped.</summary>
        public void Dispatch(NetworkConnection conn, byte[] packet)
        {
            var reader = new NetworkReader(packet);
            int id = reader.ReadVarInt();
            if (!_map.TryGetValue(id, out var h))
            {
                Debug.LogWarning($"Mirror: no handler for {Names.GetValueOrDefault(id, "message " + id)}, dropped.");
            }
            else if (h.auth && !conn.isAuthenticated)
            {
                Debug.LogWarning($"Mirror: {Names.GetValueOrDefault(id)} from unauthenticated connection {conn.connectionId}, dropped.");
            }
            else
            {
                h.run(conn, reader);
            }
        }
    }
}

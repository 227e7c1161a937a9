// Replacement for the networking library (namespace Mirror), written for this project from its
// callers: where [Command] and [TargetRpc] calls cross processes. The build-time weaver
// (stubs/Weaver) starts each such method with a call here; true means the call went to the
// other side and the body is skipped. A [Command] on a client in another process goes to the
// server as a CommandMessage, a [TargetRpc] on the server for an owner in another process as an
// RpcMessage; the far end calls the same method on its copy, where the body runs. In host mode
// and in a single process both run in place.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    public static class RemoteCalls
    {
        /// <summary>A remote method and the codecs of its parameters.</summary>
        private sealed record Remote(MethodInfo method, Action<NetworkWriter, object>[] write, Func<NetworkReader, object>[] read);

        private static readonly Dictionary<(Type, ushort), Remote> ByHash = new();

        /// <summary>On a client that is not the host: sends the call to the server.</summary>
        public static bool Command(NetworkBehaviour self, string method, object[] args)
        {
            if (!NetworkClient.active || NetworkServer.active) return false;
            NetworkClient.Send(new CommandMessage
            {
                netId = self.netId, componentIndex = self.ComponentIndex, functionHash = Hash(method), payload = Write(self, method, args),
            });
            return true;
        }

        /// <summary>On the server, for an owner in another process: sends the call to its client.</summary>
        public static bool TargetRpc(NetworkBehaviour self, string method, object[] args)
        {
            NetworkConnectionToClient owner = self.GetComponent<NetworkIdentity>().connectionToClient;
            if (!NetworkServer.active || owner == null || owner == NetworkServer.localConnection) return false;
            owner.Send(new RpcMessage
            {
                netId = self.netId, componentIndex = self.ComponentIndex, functionHash = Hash(method), payload = Write(self, method, args),
            });
            return true;
        }

        /// <summary>The server runs a client's command on its copy of an object that client owns.</summary>
        internal static void OnCommand(NetworkConnectionToClient conn, CommandMessage msg)
        {
            if (NetworkServer.spawned.TryGetValue(msg.netId, out NetworkIdentity identity) && identity.connectionToClient == conn)
                Run(identity, msg.componentIndex, msg.functionHash, msg.payload);
            else
                Debug.LogWarning($"Mirror: command for netId {msg.netId} from connection {conn.connectionId}, which does not own it, dropped.");
        }

        /// <summary>A client runs the server's call on its copy of the object.</summary>
        internal static void OnRpc(RpcMessage msg)
        {
            if (NetworkClient.spawned.TryGetValue(msg.netId, out NetworkIdentity identity))
                Run(identity, msg.componentIndex, msg.functionHash, msg.payload);
        }

        private static void Run(NetworkIdentity identity, byte componentIndex, ushort hash, ArraySegment<byte> payload)
        {
            NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
            Remote remote = componentIndex < behaviours.Length ? Find(behaviours[componentIndex].GetType(), hash) : null;
            if (remote == null)
            {
                Debug.LogWarning($"Mirror: no remote method {hash} on component {componentIndex} of netId {identity.netId}, dropped.");
                return;
            }
            var r = new NetworkReader(payload);
            remote.method.Invoke(behaviours[componentIndex], remote.read.Select(read => read(r)).ToArray());
        }

        private static byte[] Write(NetworkBehaviour self, string method, object[] args)
        {
            Remote remote = Find(self.GetType(), Hash(method));
            var w = new NetworkWriter();
            for (int i = 0; i < args.Length; i++) remote.write[i](w, args[i]);
            return w.ToArray();
        }

        private static ushort Hash(string method) => (ushort)MessageId.Hash(method);

        /// <summary>The [Command] or [TargetRpc] method of the type or its bases whose name has this hash.</summary>
        private static Remote Find(Type type, ushort hash)
        {
            if (ByHash.TryGetValue((type, hash), out Remote remote)) return remote;
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; remote == null && t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethods(all).FirstOrDefault(m => Hash(m.Name) == hash
                    && (m.IsDefined(typeof(CommandAttribute)) || m.IsDefined(typeof(TargetRpcAttribute))));
                if (method == null) continue;
                var codecs = method.GetParameters().Select(p => NetworkBehaviour.Codecs(p.ParameterType)).ToArray();
                remote = new Remote(method, codecs.Select(c => c.write).ToArray(), codecs.Select(c => c.read).ToArray());
            }
            return ByHash[(type, hash)] = remote;
        }
    }
}

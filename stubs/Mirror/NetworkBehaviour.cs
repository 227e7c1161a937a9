// Replacement for the networking library (namespace Mirror), written for this project from its
// callers: networked objects and their scripts. [Command] and [TargetRpc] methods cross
// processes through the build-time weaver (stubs/Weaver) and RemoteCalls, and run in place in
// host mode; [Server] methods run in place. [SyncVar] changes are found by comparing the fields
// each frame; a client in another process gets them as bytes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    /// <summary>Marks an object the server spawns on its clients.</summary>
    public sealed class NetworkIdentity : MonoBehaviour
    {
        /// <summary>The object's id on the server and every client; 0 until spawned.</summary>
        public uint netId { get; internal set; }

        /// <summary>True on the client whose player this is.</summary>
        public bool isLocalPlayer { get; internal set; }

        /// <summary>The client that owns the object, on the server.</summary>
        internal NetworkConnectionToClient connectionToClient;

        /// <summary>The [SyncVar] state last sent to clients in other processes, on the server.</summary>
        internal byte[] sentState;

        internal NetworkBehaviour[] NetworkBehaviours => GetComponents<NetworkBehaviour>();

        /// <summary>The [SyncVar] fields of each behaviour in turn, through the value codecs.</summary>
        internal byte[] SyncVarState()
        {
            var w = new NetworkWriter();
            foreach (NetworkBehaviour b in NetworkBehaviours) b.WriteSyncVars(w);
            return w.ToArray();
        }

        /// <summary>Sets the [SyncVar] fields from <see cref="SyncVarState"/>'s bytes.</summary>
        internal void SetSyncVars(ArraySegment<byte> state)
        {
            var r = new NetworkReader(state);
            foreach (NetworkBehaviour b in NetworkBehaviours) b.ReadSyncVars(r);
        }
    }

    /// <summary>A script on a networked object.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        private static readonly Dictionary<Type, SyncedField[]> SyncVarsByType = new();
        private object[] _seen;

        public uint netId => GetComponent<NetworkIdentity>().netId;
        public bool isLocalPlayer => GetComponent<NetworkIdentity>().isLocalPlayer;

        internal byte ComponentIndex => (byte)Array.IndexOf(GetComponent<NetworkIdentity>().NetworkBehaviours, this);

        /// <summary>On the server, when the object is spawned.</summary>
        public virtual void OnStartServer() { }

        /// <summary>On the server, when the object is unspawned.</summary>
        public virtual void OnStopServer() { }

        /// <summary>On a client, when the object is spawned there.</summary>
        public virtual void OnStartClient() { }

        /// <summary>On a client, after OnStartClient, when the object is its player.</summary>
        public virtual void OnStartLocalPlayer() { }

        /// <summary>A [SyncVar] field, its hook if it names one, and its value's codecs.</summary>
        private sealed record SyncedField(FieldInfo field, MethodInfo hook,
            Action<NetworkWriter, object> write, Func<NetworkReader, object> read);

        /// <summary>The [SyncVar] fields of the type and its bases.</summary>
        private SyncedField[] SyncVars()
        {
            Type type = GetType();
            if (SyncVarsByType.TryGetValue(type, out var vars)) return vars;
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var list = new List<SyncedField>();
            for (Type t = type; t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(all))
                {
                    if (f.GetCustomAttribute<SyncVarAttribute>() is not { } sv) continue;
                    var (write, read) = Codecs(f.FieldType);
                    list.Add(new SyncedField(f, sv.hook == null ? null : t.GetMethod(sv.hook, all, null, new[] { f.FieldType, f.FieldType }, null)
                        ?? throw new MissingMethodException(t.Name, sv.hook), write, read));
                }
            }
            return SyncVarsByType[type] = list.ToArray();
        }

        /// <summary>Writes and reads a value of the type through its <see cref="Writer{T}"/> and
        /// <see cref="Reader{T}"/> slots.</summary>
        internal static (Action<NetworkWriter, object> write, Func<NetworkReader, object> read) Codecs(Type type)
        {
            MethodInfo Codec(string name) =>
                typeof(NetworkBehaviour).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(type);
            return (Codec(nameof(WriteValue)).CreateDelegate<Action<NetworkWriter, object>>(),
                Codec(nameof(ReadValue)).CreateDelegate<Func<NetworkReader, object>>());
        }

        private static void WriteValue<T>(NetworkWriter w, object value) => w.Write((T)value);
        private static object ReadValue<T>(NetworkReader r) => r.Read<T>();

        internal void WriteSyncVars(NetworkWriter w)
        {
            foreach (SyncedField v in SyncVars()) v.write(w, v.field.GetValue(this));
        }

        internal void ReadSyncVars(NetworkReader r)
        {
            foreach (SyncedField v in SyncVars()) v.field.SetValue(this, v.read(r));
        }

        internal void SnapshotSyncVars() => _seen = SyncVars().Select(v => v.field.GetValue(this)).ToArray();

        /// <summary>Calls the hook, with old and new value, of each [SyncVar] changed since the
        /// last check.</summary>
        internal void CheckSyncVars()
        {
            if (_seen == null) { SnapshotSyncVars(); return; }
            var vars = SyncVars();
            for (int i = 0; i < vars.Length; i++)
            {
                object now = vars[i].field.GetValue(this);
                if (Equals(now, _seen[i])) continue;
                object old = _seen[i];
                _seen[i] = now;
                vars[i].hook?.Invoke(this, new[] { old, now });
            }
        }
    }

    /// <summary>A field the server changes and its clients follow; <see cref="hook"/> names a
    /// method (old value, new value) the client calls when it changes.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    /// <summary>Marks a client-to-server call: from a client in another process it runs on the
    /// server (see <see cref="RemoteCalls"/>).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute { }

    /// <summary>Marks a server-to-owner call: for an owner in another process it runs on that
    /// client (see <see cref="RemoteCalls"/>).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute { }

    /// <summary>Marks a method meant for the server only; it runs in place here.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerAttribute : Attribute { }
}

// Replacement for the networking library (namespace Mirror), written for this project from its
// callers: the decoders matching NetworkWriterExtensions, encoding for encoding.
using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public static class NetworkReaderExtensions
    {
        private static T? Opt<T>(NetworkReader r, Func<NetworkReader, T> read) where T : struct =>
            r.ReadBool() ? read(r) : null;

        public static byte ReadByte(this NetworkReader r) => r.Take(1)[0];
        public static byte? ReadByteNullable(this NetworkReader r) => Opt(r, ReadByte);
        public static sbyte ReadSByte(this NetworkReader r) => (sbyte)r.ReadByte();
        public static sbyte? ReadSByteNullable(this NetworkReader r) => Opt(r, ReadSByte);
        public static char ReadChar(this NetworkReader r) => (char)r.ReadUShort();
        public static char? ReadCharNullable(this NetworkReader r) => Opt(r, ReadChar);
        public static bool ReadBool(this NetworkReader r) => r.ReadByte() != 0;
        public static bool? ReadBoolNullable(this NetworkReader r) => Opt(r, ReadBool);
        public static short ReadShort(this NetworkReader r) => BinaryPrimitives.ReadInt16LittleEndian(r.Take(2));
        public static short? ReadShortNullable(this NetworkReader r) => Opt(r, ReadShort);
        public static ushort ReadUShort(this NetworkReader r) => BinaryPrimitives.ReadUInt16LittleEndian(r.Take(2));
        public static ushort? ReadUShortNullable(this NetworkReader r) => Opt(r, ReadUShort);
        public static int ReadVarInt(this NetworkReader r) => checked((int)r.ReadVarLong());
        public static int? ReadIntNullable(this NetworkReader r) => Opt(r, ReadVarInt);
        public static uint ReadVarUInt(this NetworkReader r) => checked((uint)r.ReadVarULong());
        public static uint? ReadUIntNullable(this NetworkReader r) => Opt(r, ReadVarUInt);

        public static long ReadVarLong(this NetworkReader r)
        {
            ulong u = r.ReadVarULong();
            return (long)(u >> 1) ^ -(long)(u & 1);
        }

        public static long? ReadLongNullable(this NetworkReader r) => Opt(r, ReadVarLong);

        public static ulong ReadVarULong(this NetworkReader r)
        {
            ulong v = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = r.ReadByte();
                v |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) return v;
            }
        }

        public static ulong? ReadULongNullable(this NetworkReader r) => Opt(r, ReadVarULong);
        public static float ReadFloat(this NetworkReader r) => BinaryPrimitives.ReadSingleLittleEndian(r.Take(4));
        public static float? ReadFloatNullable(this NetworkReader r) => Opt(r, ReadFloat);
        public static double ReadDouble(this NetworkReader r) => BinaryPrimitives.ReadDoubleLittleEndian(r.Take(8));
        public static double? ReadDoubleNullable(this NetworkReader r) => Opt(r, ReadDouble);

        public static decimal ReadDecimal(this NetworkReader r)
        {
            var parts = new int[4];
            for (int i = 0; i < 4; i++) parts[i] = BinaryPrimitives.ReadInt32LittleEndian(r.Take(4));
            return new decimal(parts);
        }

        public static decimal? ReadDecimalNullable(this NetworkReader r) => Opt(r, ReadDecimal);
        public static Half ReadHalf(this NetworkReader r) => BinaryPrimitives.ReadHalfLittleEndian(r.Take(2));

        /// <summary>
        /// Mirror's own ReadString throws when the announced length is above its maximum string
        /// length, before it reads any bytes. This stub has no such limit: it takes as many bytes
        /// as the length prefix gives.
        /// </summary>
        public static string ReadString(this NetworkReader r)
        {
            uint n = r.ReadVarUInt();
            return n == 0 ? null : Encoding.UTF8.GetString(r.Take((int)(n - 1)));
        }

        public static byte[] ReadBytesAndSize(this NetworkReader r) => r.ReadArraySegmentAndSize() is { Array: not null } s ? s.ToArray() : null;

        /// <summary>A slice of the message's own buffer, no copy.</summary>
        public static ArraySegment<byte> ReadArraySegmentAndSize(this NetworkReader r)
        {
            uint n = r.ReadVarUInt();
            return n == 0 ? default : r.Take((int)(n - 1));
        }

        public static Vector2 ReadVector2(this NetworkReader r) => new(r.ReadFloat(), r.ReadFloat());
        public static Vector2? ReadVector2Nullable(this NetworkReader r) => Opt(r, ReadVector2);
        public static Vector3 ReadVector3(this NetworkReader r) => new(r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        public static Vector3? ReadVector3Nullable(this NetworkReader r) => Opt(r, ReadVector3);
        public static Vector4 ReadVector4(this NetworkReader r) => new(r.ReadFloat(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        public static Vector4? ReadVector4Nullable(this NetworkReader r) => Opt(r, ReadVector4);
        public static Vector2Int ReadVector2Int(this NetworkReader r) => new(r.ReadVarInt(), r.ReadVarInt());
        public static Vector2Int? ReadVector2IntNullable(this NetworkReader r) => Opt(r, ReadVector2Int);
        public static Vector3Int ReadVector3Int(this NetworkReader r) => new(r.ReadVarInt(), r.ReadVarInt(), r.ReadVarInt());
        public static Vector3Int? ReadVector3IntNullable(this NetworkReader r) => Opt(r, ReadVector3Int);
        public static Color ReadColor(this NetworkReader r) => new(r.ReadFloat(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        public static Color? ReadColorNullable(this NetworkReader r) => Opt(r, ReadColor);
        public static Color32 ReadColor32(this NetworkReader r) => new(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
        public static Color32? ReadColor32Nullable(this NetworkReader r) => Opt(r, ReadColor32);
        public static Quaternion ReadQuaternion(this NetworkReader r) => new(r.ReadFloat(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        public static Quaternion? ReadQuaternionNullable(this NetworkReader r) => Opt(r, ReadQuaternion);
        public static Rect ReadRect(this NetworkReader r) => new(r.ReadFloat(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        public static Rect? ReadRectNullable(this NetworkReader r) => Opt(r, ReadRect);
        public static Plane ReadPlane(this NetworkReader r) => new() { normal = r.ReadVector3(), distance = r.ReadFloat() };
        public static Plane? ReadPlaneNullable(this NetworkReader r) => Opt(r, ReadPlane);
        public static Ray ReadRay(this NetworkReader r) => new() { origin = r.ReadVector3(), direction = r.ReadVector3() };
        public static Ray? ReadRayNullable(this NetworkReader r) => Opt(r, ReadRay);
        public static LayerMask ReadLayerMask(this NetworkReader r) => new() { value = r.ReadVarInt() };
        public static LayerMask? ReadLayerMaskNullable(this NetworkReader r) => Opt(r, ReadLayerMask);

        public static Matrix4x4 ReadMatrix4x4(this NetworkReader r) => new()
        {
            m00 = r.ReadFloat(), m10 = r.ReadFloat(), m20 = r.ReadFloat(), m30 = r.ReadFloat(),
            m01 = r.ReadFloat(), m11 = r.ReadFloat(), m21 = r.ReadFloat(), m31 = r.ReadFloat(),
            m02 = r.ReadFloat(), m12 = r.ReadFloat(), m22 = r.ReadFloat(), m32 = r.ReadFloat(),
            m03 = r.ReadFloat(), m13 = r.ReadFloat(), m23 = r.ReadFloat(), m33 = r.ReadFloat(),
        };

        public static Matrix4x4? ReadMatrix4x4Nullable(this NetworkReader r) => Opt(r, ReadMatrix4x4);
        public static Guid ReadGuid(this NetworkReader r) => new(r.Take(16));
        public static Guid? ReadGuidNullable(this NetworkReader r) => Opt(r, ReadGuid);

        /// <summary>The spawned object with that netId here, or null.</summary>
        public static NetworkIdentity ReadNetworkIdentity(this NetworkReader r) => Spawned(r.ReadVarUInt());

        public static NetworkBehaviour ReadNetworkBehaviour(this NetworkReader r)
        {
            NetworkBehaviourSyncVar v = r.ReadNetworkBehaviourSyncVar();
            NetworkBehaviour[] all = Spawned(v.netId)?.NetworkBehaviours;
            return all != null && v.componentIndex < all.Length ? all[v.componentIndex] : null;
        }

        public static NetworkBehaviourSyncVar ReadNetworkBehaviourSyncVar(this NetworkReader r)
        {
            uint id = r.ReadVarUInt();
            return id == 0 ? default : new NetworkBehaviourSyncVar { netId = id, componentIndex = r.ReadByte() };
        }

        public static Transform ReadTransform(this NetworkReader r) => r.ReadNetworkIdentity()?.transform;
        public static GameObject ReadGameObject(this NetworkReader r) => r.ReadNetworkIdentity()?.gameObject;

        public static Uri ReadUri(this NetworkReader r) => r.ReadString() is { } s ? new Uri(s, UriKind.RelativeOrAbsolute) : null;

        public static Texture2D ReadTexture2D(this NetworkReader r)
        {
            if (!r.ReadBool()) return null;
            var t = new Texture2D(r.ReadVarInt(), r.ReadVarInt(), TextureFormat.RGBA32, false);
            t.SetPixels32(r.ReadArray<Color32>());
            t.Apply(false, false);
            return t;
        }

        public static Sprite ReadSprite(this NetworkReader r)
        {
            if (!r.ReadBool()) return null;
            Texture2D t = r.ReadTexture2D();
            Rect rect = r.ReadRect();
            Vector2 pivot = r.ReadVector2();
            return Sprite.Create(t, rect, new Vector2(pivot.x / rect.width, pivot.y / rect.height), r.ReadFloat());
        }

        public static DateTime ReadDateTime(this NetworkReader r) => DateTime.FromBinary(BinaryPrimitives.ReadInt64LittleEndian(r.Take(8)));
        public static DateTime? ReadDateTimeNullable(this NetworkReader r) => Opt(r, ReadDateTime);

        public static T[] ReadArray<T>(this NetworkReader r)
        {
            int n = r.ReadVarInt();
            if (n < 0) return null;
            var a = new T[n];
            for (int i = 0; i < n; i++) a[i] = r.Read<T>();
            return a;
        }

        /// <summary>The server's objects where this process serves, else the client's.</summary>
        private static NetworkIdentity Spawned(uint netId) =>
            netId != 0 && (NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned).TryGetValue(netId, out var id) ? id : null;
    }
}

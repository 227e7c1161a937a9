// Replacement for the networking library (namespace Mirror), written for this project from its
// callers: the value codecs GeneratedNetworkCode registers. Fixed-width values are little-endian;
// int, uint, long and ulong are variable-length (seven bits a byte, signed ones zigzagged); a
// nullable is a bool then the value; strings and byte blocks carry their length + 1, 0 for null;
// arrays carry a var-int count, -1 for null; objects travel as their netId.
using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public static class NetworkWriterExtensions
    {
        private static void Opt<T>(NetworkWriter w, T? v, Action<NetworkWriter, T> write) where T : struct
        {
            w.WriteBool(v.HasValue);
            if (v.HasValue) write(w, v.Value);
        }

        public static void WriteByte(this NetworkWriter w, byte v) => w.Take(1)[0] = v;
        public static void WriteByteNullable(this NetworkWriter w, byte? v) => Opt(w, v, WriteByte);
        public static void WriteSByte(this NetworkWriter w, sbyte v) => w.WriteByte((byte)v);
        public static void WriteSByteNullable(this NetworkWriter w, sbyte? v) => Opt(w, v, WriteSByte);
        public static void WriteChar(this NetworkWriter w, char v) => w.WriteUShort(v);
        public static void WriteCharNullable(this NetworkWriter w, char? v) => Opt(w, v, WriteChar);
        public static void WriteBool(this NetworkWriter w, bool v) => w.WriteByte(v ? (byte)1 : (byte)0);
        public static void WriteBoolNullable(this NetworkWriter w, bool? v) => Opt(w, v, WriteBool);
        public static void WriteShort(this NetworkWriter w, short v) => BinaryPrimitives.WriteInt16LittleEndian(w.Take(2), v);
        public static void WriteShortNullable(this NetworkWriter w, short? v) => Opt(w, v, WriteShort);
        public static void WriteUShort(this NetworkWriter w, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(w.Take(2), v);
        public static void WriteUShortNullable(this NetworkWriter w, ushort? v) => Opt(w, v, WriteUShort);
        public static void WriteVarInt(this NetworkWriter w, int v) => w.WriteVarLong(v);
        public static void WriteIntNullable(this NetworkWriter w, int? v) => Opt(w, v, WriteVarInt);
        public static void WriteVarUInt(this NetworkWriter w, uint v) => w.WriteVarULong(v);
        public static void WriteUIntNullable(this NetworkWriter w, uint? v) => Opt(w, v, WriteVarUInt);
        public static void WriteVarLong(this NetworkWriter w, long v) => w.WriteVarULong((ulong)((v << 1) ^ (v >> 63)));
        public static void WriteLongNullable(this NetworkWriter w, long? v) => Opt(w, v, WriteVarLong);

        public static void WriteVarULong(this NetworkWriter w, ulong v)
        {
            for (; v >= 0x80; v >>= 7) w.WriteByte((byte)(v | 0x80));
            w.WriteByte((byte)v);
        }

        public static void WriteULongNullable(this NetworkWriter w, ulong? v) => Opt(w, v, WriteVarULong);
        public static void WriteFloat(this NetworkWriter w, float v) => BinaryPrimitives.WriteSingleLittleEndian(w.Take(4), v);
        public static void WriteFloatNullable(this NetworkWriter w, float? v) => Opt(w, v, WriteFloat);
        public static void WriteDouble(this NetworkWriter w, double v) => BinaryPrimitives.WriteDoubleLittleEndian(w.Take(8), v);
        public static void WriteDoubleNullable(this NetworkWriter w, double? v) => Opt(w, v, WriteDouble);

        public static void WriteDecimal(this NetworkWriter w, decimal v)
        {
            foreach (int part in decimal.GetBits(v)) BinaryPrimitives.WriteInt32LittleEndian(w.Take(4), part);
        }

        public static void WriteDecimalNullable(this NetworkWriter w, decimal? v) => Opt(w, v, WriteDecimal);
        public static void WriteHalf(this NetworkWriter w, Half v) => BinaryPrimitives.WriteHalfLittleEndian(w.Take(2), v);

        public static void WriteString(this NetworkWriter w, string v)
        {
            if (v == null) { w.WriteVarUInt(0); return; }
            // Strings of any length are written here with no size check, unlike Mirror, which
            // throws when a string's UTF-8 size exceeds its maximum string length.
            int n = Encoding.UTF8.GetByteCount(v);
            w.WriteVarUInt((uint)n + 1);
            Encoding.UTF8.GetBytes(v, w.Take(n));
        }

        public static void WriteBytesAndSize(this NetworkWriter w, byte[] v) =>
            w.WriteArraySegmentAndSize(v == null ? default : new ArraySegment<byte>(v));

        public static void WriteArraySegmentAndSize(this NetworkWriter w, ArraySegment<byte> v)
        {
            if (v.Array == null) { w.WriteVarUInt(0); return; }
            w.WriteVarUInt((uint)v.Count + 1);
            v.AsSpan().CopyTo(w.Take(v.Count));
        }

        public static void WriteVector2(this NetworkWriter w, Vector2 v) { w.WriteFloat(v.x); w.WriteFloat(v.y); }
        public static void WriteVector2Nullable(this NetworkWriter w, Vector2? v) => Opt(w, v, WriteVector2);
        public static void WriteVector3(this NetworkWriter w, Vector3 v) { w.WriteFloat(v.x); w.WriteFloat(v.y); w.WriteFloat(v.z); }
        public static void WriteVector3Nullable(this NetworkWriter w, Vector3? v) => Opt(w, v, WriteVector3);
        public static void WriteVector4(this NetworkWriter w, Vector4 v) => Floats(w, v.x, v.y, v.z, v.w);
        public static void WriteVector4Nullable(this NetworkWriter w, Vector4? v) => Opt(w, v, WriteVector4);
        public static void WriteVector2Int(this NetworkWriter w, Vector2Int v) { w.WriteVarInt(v.x); w.WriteVarInt(v.y); }
        public static void WriteVector2IntNullable(this NetworkWriter w, Vector2Int? v) => Opt(w, v, WriteVector2Int);
        public static void WriteVector3Int(this NetworkWriter w, Vector3Int v) { w.WriteVarInt(v.x); w.WriteVarInt(v.y); w.WriteVarInt(v.z); }
        public static void WriteVector3IntNullable(this NetworkWriter w, Vector3Int? v) => Opt(w, v, WriteVector3Int);
        public static void WriteColor(this NetworkWriter w, Color v) => Floats(w, v.r, v.g, v.b, v.a);
        public static void WriteColorNullable(this NetworkWriter w, Color? v) => Opt(w, v, WriteColor);
        public static void WriteColor32(this NetworkWriter w, Color32 v) { w.WriteByte(v.r); w.WriteByte(v.g); w.WriteByte(v.b); w.WriteByte(v.a); }
        public static void WriteColor32Nullable(this NetworkWriter w, Color32? v) => Opt(w, v, WriteColor32);
        public static void WriteQuaternion(this NetworkWriter w, Quaternion v) => Floats(w, v.x, v.y, v.z, v.w);
        public static void WriteQuaternionNullable(this NetworkWriter w, Quaternion? v) => Opt(w, v, WriteQuaternion);
        public static void WriteRect(this NetworkWriter w, Rect v) => Floats(w, v.x, v.y, v.width, v.height);
        public static void WriteRectNullable(this NetworkWriter w, Rect? v) => Opt(w, v, WriteRect);
        public static void WritePlane(this NetworkWriter w, Plane v) { w.WriteVector3(v.normal); w.WriteFloat(v.distance); }
        public static void WritePlaneNullable(this NetworkWriter w, Plane? v) => Opt(w, v, WritePlane);
        public static void WriteRay(this NetworkWriter w, Ray v) { w.WriteVector3(v.origin); w.WriteVector3(v.direction); }
        public static void WriteRayNullable(this NetworkWriter w, Ray? v) => Opt(w, v, WriteRay);
        public static void WriteLayerMask(this NetworkWriter w, LayerMask v) => w.WriteVarInt(v.value);
        public static void WriteLayerMaskNullable(this NetworkWriter w, LayerMask? v) => Opt(w, v, WriteLayerMask);

        /// <summary>Column by column, m00 m10 m20 m30 m01 ...</summary>
        public static void WriteMatrix4x4(this NetworkWriter w, Matrix4x4 m) =>
            Floats(w, m.m00, m.m10, m.m20, m.m30, m.m01, m.m11, m.m21, m.m31,
                m.m02, m.m12, m.m22, m.m32, m.m03, m.m13, m.m23, m.m33);

        public static void WriteMatrix4x4Nullable(this NetworkWriter w, Matrix4x4? v) => Opt(w, v, WriteMatrix4x4);
        public static void WriteGuid(this NetworkWriter w, Guid v) => v.TryWriteBytes(w.Take(16));
        public static void WriteGuidNullable(this NetworkWriter w, Guid? v) => Opt(w, v, WriteGuid);
        public static void WriteNetworkIdentity(this NetworkWriter w, NetworkIdentity v) => w.WriteVarUInt(v == null ? 0 : v.netId);

        /// <summary>The object's netId, then (unless 0) the behaviour's index on it.</summary>
        public static void WriteNetworkBehaviour(this NetworkWriter w, NetworkBehaviour v)
        {
            w.WriteVarUInt(v == null ? 0 : v.netId);
            if (v != null && v.netId != 0) w.WriteByte(v.ComponentIndex);
        }

        public static void WriteTransform(this NetworkWriter w, Transform v) =>
            w.WriteNetworkIdentity(v == null ? null : v.GetComponent<NetworkIdentity>());

        public static void WriteGameObject(this NetworkWriter w, GameObject v) =>
            w.WriteNetworkIdentity(v == null ? null : v.GetComponent<NetworkIdentity>());

        public static void WriteUri(this NetworkWriter w, Uri v) => w.WriteString(v?.OriginalString);

        /// <summary>Size, then the pixels as a Color32 array.</summary>
        public static void WriteTexture2D(this NetworkWriter w, Texture2D v)
        {
            w.WriteBool(v != null);
            if (v == null) return;
            w.WriteVarInt(v.width);
            w.WriteVarInt(v.height);
            w.WriteArray(v.GetPixels32());
        }

        /// <summary>Texture, rect, pivot in pixels and pixels per unit.</summary>
        public static void WriteSprite(this NetworkWriter w, Sprite v)
        {
            w.WriteBool(v != null);
            if (v == null) return;
            w.WriteTexture2D(v.texture);
            w.WriteRect(v.rect);
            w.WriteVector2(v.pivot);
            w.WriteFloat(v.pixelsPerUnit);
        }

        public static void WriteDateTime(this NetworkWriter w, DateTime v) => BinaryPrimitives.WriteInt64LittleEndian(w.Take(8), v.ToBinary());
        public static void WriteDateTimeNullable(this NetworkWriter w, DateTime? v) => Opt(w, v, WriteDateTime);

        /// <summary>A var-int count (-1 for null), then each element through its slot.</summary>
        public static void WriteArray<T>(this NetworkWriter w, T[] v)
        {
            w.WriteVarInt(v?.Length ?? -1);
            if (v == null) return;
            foreach (T e in v) w.Write(e);
        }

        private static void Floats(NetworkWriter w, params float[] values)
        {
            foreach (float f in values) w.WriteFloat(f);
        }
    }
}

/*
 * Registers a binary encoder and decoder for every type the client and server exchange over
 * Mirror, so that generic Writer<T> and Reader<T> lookups can serialize them. InitReadWriters runs
 * once before the first scene loads. It stores one delegate per type in those static generic
 * slots: first the built-in primitive, Unity and reference types, then Mirror's own messages, then
 * the game's message structs with their nested row and array types. Each Write_ method emits its
 * fields in a fixed order with no names or tags. The matching Read_ method consumes them in that
 * same order through an object initializer, so the two halves of every pair must be changed
 * together.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mirror
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static class GeneratedNetworkCode
    {
        /// <summary>
        /// Unity calls this static method itself, once, before the first scene loads. Every slot
        /// below is therefore filled before any scene object can send or receive. Nothing else
        /// needs to call it. Calling it again only reassigns the same delegates, because each line
        /// is a plain assignment to a static field.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void InitReadWriters()
        {
            // Writer<T>.write is a static field for each closed generic type. A later generic
            // write of a byte dispatches to whatever delegate this line stored. A type that is
            // never assigned in this method has no delegate from here for the generic path to
            // call.
            Writer<byte>.write = NetworkWriterExtensions.WriteByte;
            // The nullable types get their own slots, separate from their underlying types.
            // Writer<byte?> and Writer<byte> are different closed generics, so each needs its own
            // registration even though they carry the same kind of value.
            Writer<byte?>.write = NetworkWriterExtensions.WriteByteNullable;
            Writer<sbyte>.write = NetworkWriterExtensions.WriteSByte;
            Writer<sbyte?>.write = NetworkWriterExtensions.WriteSByteNullable;
            // char and its nullable form are registered as a pair, like every value type in this
            // table. The pairing repeats for each primitive so that both T and T? can be written
            // generically.
            Writer<char>.write = NetworkWriterExtensions.WriteChar;
            Writer<char?>.write = NetworkWriterExtensions.WriteCharNullable;
            // bool gets a dedicated helper. Every flag field in the message writers below calls
            // WriteBool directly, so the generic slot and the direct calls produce the same bytes.
            Writer<bool>.write = NetworkWriterExtensions.WriteBool;
            Writer<bool?>.write = NetworkWriterExtensions.WriteBoolNullable;
            // short and ushort stay on fixed-width helpers. int, uint, long and ulong just below
            // are mapped to the Var helpers instead. A ushort field such as an item graphic
            // therefore always costs the same number of bytes, whatever its value.
            Writer<short>.write = NetworkWriterExtensions.WriteShort;
            Writer<short?>.write = NetworkWriterExtensions.WriteShortNullable;
            Writer<ushort>.write = NetworkWriterExtensions.WriteUShort;
            Writer<ushort?>.write = NetworkWriterExtensions.WriteUShortNullable;
            // int maps to WriteVarInt, not to a fixed four-byte write, so a small value such as 5
            // fits in a single byte. The reader table maps int to ReadVarInt. If only one side
            // were switched to a fixed-width helper, every int read through the generic path would
            // consume the wrong number of bytes and throw off the rest of the message.
            Writer<int>.write = NetworkWriterExtensions.WriteVarInt;
            Writer<int?>.write = NetworkWriterExtensions.WriteIntNullable;
            // uint also uses the variable-length helper. This is the element encoder that
            // WriteArray applies to the uint[] serial list in WorldItemsRemoveMsg. A serial such
            // as 300 therefore takes fewer bytes than a fixed four.
            Writer<uint>.write = NetworkWriterExtensions.WriteVarUInt;
            Writer<uint?>.write = NetworkWriterExtensions.WriteUIntNullable;
            // long and ulong go variable-length as well. Sector keys, spawner ids and the memory
            // counter below are written with WriteVarLong directly. Writing a long through this
            // slot and writing it through that direct call produce the same encoding.
            Writer<long>.write = NetworkWriterExtensions.WriteVarLong;
            Writer<long?>.write = NetworkWriterExtensions.WriteLongNullable;
            Writer<ulong>.write = NetworkWriterExtensions.WriteVarULong;
            Writer<ulong?>.write = NetworkWriterExtensions.WriteULongNullable;
            // float, double and decimal have no variable-length form in this table and always use
            // fixed-size helpers. Skill values, timings and respawn durations in the game messages
            // below are floats and go through WriteFloat directly.
            Writer<float>.write = NetworkWriterExtensions.WriteFloat;
            Writer<float?>.write = NetworkWriterExtensions.WriteFloatNullable;
            Writer<double>.write = NetworkWriterExtensions.WriteDouble;
            Writer<double?>.write = NetworkWriterExtensions.WriteDoubleNullable;
            Writer<decimal>.write = NetworkWriterExtensions.WriteDecimal;
            Writer<decimal?>.write = NetworkWriterExtensions.WriteDecimalNullable;
            Writer<Half>.write = NetworkWriterExtensions.WriteHalf;
            // string gets a length-aware helper, so the reader knows where each string ends. Item
            // names, chat text, template names and every string[] element below rely on this
            // single string encoding.
            Writer<string>.write = NetworkWriterExtensions.WriteString;
            // byte[] is mapped to the size-prefixed helper. SpellbookMsg writes its spells field
            // with the same WriteBytesAndSize call directly, so its encoding matches this generic
            // slot.
            Writer<byte[]>.write = NetworkWriterExtensions.WriteBytesAndSize;
            // ArraySegment<byte> is the payload type used by CommandMessage, RpcMessage,
            // SpawnMessage and EntityStateMessage. Each of those writes its payload with this same
            // helper.
            Writer<ArraySegment<byte>>.write = NetworkWriterExtensions.WriteArraySegmentAndSize;
            // The Unity math types, from Vector2 through Matrix4x4, each get a plain slot and a
            // nullable slot. SpawnMessage calls WriteVector3 and WriteQuaternion directly rather
            // than going through these slots.
            Writer<Vector2>.write = NetworkWriterExtensions.WriteVector2;
            Writer<Vector2?>.write = NetworkWriterExtensions.WriteVector2Nullable;
            Writer<Vector3>.write = NetworkWriterExtensions.WriteVector3;
            Writer<Vector3?>.write = NetworkWriterExtensions.WriteVector3Nullable;
            Writer<Vector4>.write = NetworkWriterExtensions.WriteVector4;
            Writer<Vector4?>.write = NetworkWriterExtensions.WriteVector4Nullable;
            Writer<Vector2Int>.write = NetworkWriterExtensions.WriteVector2Int;
            Writer<Vector2Int?>.write = NetworkWriterExtensions.WriteVector2IntNullable;
            Writer<Vector3Int>.write = NetworkWriterExtensions.WriteVector3Int;
            Writer<Vector3Int?>.write = NetworkWriterExtensions.WriteVector3IntNullable;
            // Color and Color32 are registered separately because they are distinct Unity types.
            // Each has its own helper and its own nullable form.
            Writer<Color>.write = NetworkWriterExtensions.WriteColor;
            Writer<Color?>.write = NetworkWriterExtensions.WriteColorNullable;
            Writer<Color32>.write = NetworkWriterExtensions.WriteColor32;
            Writer<Color32?>.write = NetworkWriterExtensions.WriteColor32Nullable;
            Writer<Quaternion>.write = NetworkWriterExtensions.WriteQuaternion;
            Writer<Quaternion?>.write = NetworkWriterExtensions.WriteQuaternionNullable;
            Writer<Rect>.write = NetworkWriterExtensions.WriteRect;
            Writer<Rect?>.write = NetworkWriterExtensions.WriteRectNullable;
            Writer<Plane>.write = NetworkWriterExtensions.WritePlane;
            Writer<Plane?>.write = NetworkWriterExtensions.WritePlaneNullable;
            Writer<Ray>.write = NetworkWriterExtensions.WriteRay;
            Writer<Ray?>.write = NetworkWriterExtensions.WriteRayNullable;
            Writer<LayerMask>.write = NetworkWriterExtensions.WriteLayerMask;
            Writer<LayerMask?>.write = NetworkWriterExtensions.WriteLayerMaskNullable;
            Writer<Matrix4x4>.write = NetworkWriterExtensions.WriteMatrix4x4;
            Writer<Matrix4x4?>.write = NetworkWriterExtensions.WriteMatrix4x4Nullable;
            // Guid and Guid? complete the value-type pairs before the object-reference types that
            // follow.
            Writer<Guid>.write = NetworkWriterExtensions.WriteGuid;
            Writer<Guid?>.write = NetworkWriterExtensions.WriteGuidNullable;
            // The Mirror component and Unity object types are mapped to dedicated extension
            // helpers. None of the game messages in this class contains a field of these types.
            Writer<NetworkIdentity>.write = NetworkWriterExtensions.WriteNetworkIdentity;
            Writer<NetworkBehaviour>.write = NetworkWriterExtensions.WriteNetworkBehaviour;
            Writer<Transform>.write = NetworkWriterExtensions.WriteTransform;
            Writer<GameObject>.write = NetworkWriterExtensions.WriteGameObject;
            Writer<Uri>.write = NetworkWriterExtensions.WriteUri;
            Writer<Texture2D>.write = NetworkWriterExtensions.WriteTexture2D;
            Writer<Sprite>.write = NetworkWriterExtensions.WriteSprite;
            // DateTime has both a plain and a nullable slot. It is the last built-in writer before
            // the reader table begins.
            Writer<DateTime>.write = NetworkWriterExtensions.WriteDateTime;
            Writer<DateTime?>.write = NetworkWriterExtensions.WriteDateTimeNullable;

            // The reader table mirrors the writer table type for type. Each Reader<T>.read must
            // consume exactly what the matching Writer<T>.write produced, because the next value
            // is read from wherever the cursor stops.
            Reader<byte>.read = NetworkReaderExtensions.ReadByte;
            Reader<byte?>.read = NetworkReaderExtensions.ReadByteNullable;
            Reader<sbyte>.read = NetworkReaderExtensions.ReadSByte;
            Reader<sbyte?>.read = NetworkReaderExtensions.ReadSByteNullable;
            Reader<char>.read = NetworkReaderExtensions.ReadChar;
            Reader<char?>.read = NetworkReaderExtensions.ReadCharNullable;
            Reader<bool>.read = NetworkReaderExtensions.ReadBool;
            Reader<bool?>.read = NetworkReaderExtensions.ReadBoolNullable;
            Reader<short>.read = NetworkReaderExtensions.ReadShort;
            Reader<short?>.read = NetworkReaderExtensions.ReadShortNullable;
            Reader<ushort>.read = NetworkReaderExtensions.ReadUShort;
            Reader<ushort?>.read = NetworkReaderExtensions.ReadUShortNullable;
            // ReadVarInt pairs with WriteVarInt above. The int fields in every game message reader
            // below call ReadVarInt directly, so the generic and direct paths agree.
            Reader<int>.read = NetworkReaderExtensions.ReadVarInt;
            Reader<int?>.read = NetworkReaderExtensions.ReadIntNullable;
            // ReadVarUInt is the element reader that ReadArray uses for the uint[] in
            // WorldItemsRemoveMsg. It must stay variable-length to match the uint writer slot.
            Reader<uint>.read = NetworkReaderExtensions.ReadVarUInt;
            Reader<uint?>.read = NetworkReaderExtensions.ReadUIntNullable;
            Reader<long>.read = NetworkReaderExtensions.ReadVarLong;
            Reader<long?>.read = NetworkReaderExtensions.ReadLongNullable;
            Reader<ulong>.read = NetworkReaderExtensions.ReadVarULong;
            Reader<ulong?>.read = NetworkReaderExtensions.ReadULongNullable;
            Reader<float>.read = NetworkReaderExtensions.ReadFloat;
            Reader<float?>.read = NetworkReaderExtensions.ReadFloatNullable;
            Reader<double>.read = NetworkReaderExtensions.ReadDouble;
            Reader<double?>.read = NetworkReaderExtensions.ReadDoubleNullable;
            Reader<decimal>.read = NetworkReaderExtensions.ReadDecimal;
            Reader<decimal?>.read = NetworkReaderExtensions.ReadDecimalNullable;
            Reader<Half>.read = NetworkReaderExtensions.ReadHalf;
            // ReadString is the element decoder for every string[] read below, including the
            // template name list.
            Reader<string>.read = NetworkReaderExtensions.ReadString;
            // ReadBytesAndSize pairs with WriteBytesAndSize. SpellbookMsg reads its spells field
            // through the same call.
            Reader<byte[]>.read = NetworkReaderExtensions.ReadBytesAndSize;
            // ReadArraySegmentAndSize decodes the trailing payloads of the command, rpc, spawn and
            // entity state messages.
            Reader<ArraySegment<byte>>.read = NetworkReaderExtensions.ReadArraySegmentAndSize;
            Reader<Vector2>.read = NetworkReaderExtensions.ReadVector2;
            Reader<Vector2?>.read = NetworkReaderExtensions.ReadVector2Nullable;
            Reader<Vector3>.read = NetworkReaderExtensions.ReadVector3;
            Reader<Vector3?>.read = NetworkReaderExtensions.ReadVector3Nullable;
            Reader<Vector4>.read = NetworkReaderExtensions.ReadVector4;
            Reader<Vector4?>.read = NetworkReaderExtensions.ReadVector4Nullable;
            Reader<Vector2Int>.read = NetworkReaderExtensions.ReadVector2Int;
            Reader<Vector2Int?>.read = NetworkReaderExtensions.ReadVector2IntNullable;
            Reader<Vector3Int>.read = NetworkReaderExtensions.ReadVector3Int;
            Reader<Vector3Int?>.read = NetworkReaderExtensions.ReadVector3IntNullable;
            Reader<Color>.read = NetworkReaderExtensions.ReadColor;
            Reader<Color?>.read = NetworkReaderExtensions.ReadColorNullable;
            Reader<Color32>.read = NetworkReaderExtensions.ReadColor32;
            Reader<Color32?>.read = NetworkReaderExtensions.ReadColor32Nullable;
            Reader<Quaternion>.read = NetworkReaderExtensions.ReadQuaternion;
            Reader<Quaternion?>.read = NetworkReaderExtensions.ReadQuaternionNullable;
            Reader<Rect>.read = NetworkReaderExtensions.ReadRect;
            Reader<Rect?>.read = NetworkReaderExtensions.ReadRectNullable;
            Reader<Plane>.read = NetworkReaderExtensions.ReadPlane;
            Reader<Plane?>.read = NetworkReaderExtensions.ReadPlaneNullable;
            Reader<Ray>.read = NetworkReaderExtensions.ReadRay;
            Reader<Ray?>.read = NetworkReaderExtensions.ReadRayNullable;
            Reader<LayerMask>.read = NetworkReaderExtensions.ReadLayerMask;
            Reader<LayerMask?>.read = NetworkReaderExtensions.ReadLayerMaskNullable;
            Reader<Matrix4x4>.read = NetworkReaderExtensions.ReadMatrix4x4;
            Reader<Matrix4x4?>.read = NetworkReaderExtensions.ReadMatrix4x4Nullable;
            Reader<Guid>.read = NetworkReaderExtensions.ReadGuid;
            Reader<Guid?>.read = NetworkReaderExtensions.ReadGuidNullable;
            // The object-reference readers mirror the writer helpers registered above for the same
            // types.
            Reader<NetworkIdentity>.read = NetworkReaderExtensions.ReadNetworkIdentity;
            Reader<NetworkBehaviour>.read = NetworkReaderExtensions.ReadNetworkBehaviour;
            Reader<Transform>.read = NetworkReaderExtensions.ReadTransform;
            Reader<GameObject>.read = NetworkReaderExtensions.ReadGameObject;
            Reader<Uri>.read = NetworkReaderExtensions.ReadUri;
            Reader<Texture2D>.read = NetworkReaderExtensions.ReadTexture2D;
            Reader<Sprite>.read = NetworkReaderExtensions.ReadSprite;
            Reader<DateTime>.read = NetworkReaderExtensions.ReadDateTime;
            Reader<DateTime?>.read = NetworkReaderExtensions.ReadDateTimeNullable;

            // Mirror's own messages are registered next, pointing at the Read_ and Write_ pairs in
            // this class. Assignment order inside this method has no effect on encoding: each line
            // only stores a delegate, and the delegates are looked up when a message is actually
            // sent or received.
            Writer<TimeSnapshotMessage>.write = Write_Mirror_TimeSnapshotMessage;
            Reader<TimeSnapshotMessage>.read = Read_Mirror_TimeSnapshotMessage;

            // ReadyMessage has an empty payload in both directions. It still needs a registered
            // pair so that the generic send and receive paths find a delegate for its type.
            Writer<ReadyMessage>.write = Write_Mirror_ReadyMessage;
            Reader<ReadyMessage>.read = Read_Mirror_ReadyMessage;

            Writer<NotReadyMessage>.write = Write_Mirror_NotReadyMessage;
            Reader<NotReadyMessage>.read = Read_Mirror_NotReadyMessage;

            Writer<AddPlayerMessage>.write = Write_Mirror_AddPlayerMessage;
            Reader<AddPlayerMessage>.read = Read_Mirror_AddPlayerMessage;

            // SceneMessage contains a SceneOperation, which gets its own pair just below.
            // SceneMessage's writer and reader call those helpers directly.
            Writer<SceneMessage>.write = Write_Mirror_SceneMessage;
            Reader<SceneMessage>.read = Read_Mirror_SceneMessage;
            // SceneOperation is registered on its own, separately from SceneMessage, so a generic
            // write of the enum by itself also resolves to the one-byte form.
            Writer<SceneOperation>.write = Write_Mirror_SceneOperation;
            Reader<SceneOperation>.read = Read_Mirror_SceneOperation;

            // CommandMessage and RpcMessage have identical field layouts, but each is a separate
            // type with its own slot and its own pair of methods.
            Writer<CommandMessage>.write = Write_Mirror_CommandMessage;
            Reader<CommandMessage>.read = Read_Mirror_CommandMessage;

            Writer<RpcMessage>.write = Write_Mirror_RpcMessage;
            Reader<RpcMessage>.read = Read_Mirror_RpcMessage;

            // SpawnMessage embeds SpawnFlags, whose one-byte pair is registered next and is also
            // reused by ChangeOwnerMessage.
            Writer<SpawnMessage>.write = Write_Mirror_SpawnMessage;
            Reader<SpawnMessage>.read = Read_Mirror_SpawnMessage;
            // SpawnFlags is registered separately so that any generic use of the enum goes through
            // the same byte cast as the spawn and change-owner messages.
            Writer<SpawnFlags>.write = Write_Mirror_SpawnFlags;
            Reader<SpawnFlags>.read = Read_Mirror_SpawnFlags;

            Writer<ChangeOwnerMessage>.write = Write_Mirror_ChangeOwnerMessage;
            Reader<ChangeOwnerMessage>.read = Read_Mirror_ChangeOwnerMessage;

            // The spawn-started and spawn-finished messages carry no fields, but they still need
            // registered pairs like every other message type.
            Writer<ObjectSpawnStartedMessage>.write = Write_Mirror_ObjectSpawnStartedMessage;
            Reader<ObjectSpawnStartedMessage>.read = Read_Mirror_ObjectSpawnStartedMessage;

            Writer<ObjectSpawnFinishedMessage>.write = Write_Mirror_ObjectSpawnFinishedMessage;
            Reader<ObjectSpawnFinishedMessage>.read = Read_Mirror_ObjectSpawnFinishedMessage;

            Writer<ObjectDestroyMessage>.write = Write_Mirror_ObjectDestroyMessage;
            Reader<ObjectDestroyMessage>.read = Read_Mirror_ObjectDestroyMessage;

            Writer<ObjectHideMessage>.write = Write_Mirror_ObjectHideMessage;
            Reader<ObjectHideMessage>.read = Read_Mirror_ObjectHideMessage;

            // EntityStateMessage pairs a net id with a size-prefixed payload and nothing else.
            Writer<EntityStateMessage>.write = Write_Mirror_EntityStateMessage;
            Reader<EntityStateMessage>.read = Read_Mirror_EntityStateMessage;

            // The ping and pong messages carry only doubles, at a fixed width each.
            Writer<NetworkPingMessage>.write = Write_Mirror_NetworkPingMessage;
            Reader<NetworkPingMessage>.read = Read_Mirror_NetworkPingMessage;

            Writer<NetworkPongMessage>.write = Write_Mirror_NetworkPongMessage;
            Reader<NetworkPongMessage>.read = Read_Mirror_NetworkPongMessage;

            Reader<NetworkBehaviourSyncVar>.read = NetworkReaderExtensions.ReadNetworkBehaviourSyncVar;
            // The game's own messages follow. For every struct that contains an array, the array
            // type and its element type each get their own pair. WriteArray and ReadArray encode
            // each element through the element type's slot, so leaving out the element
            // registration would leave the array helpers with no delegate to call.
            Reader<UOClone.Server.AdminRequestMsg>.read = Read_UOClone_Server_AdminRequestMsg;
            Writer<UOClone.Server.AdminRequestMsg>.write = Write_UOClone_Server_AdminRequestMsg;
            Reader<UOClone.Server.AdminSheetMsg>.read = Read_UOClone_Server_AdminSheetMsg;
            Writer<UOClone.Server.AdminSheetMsg>.write = Write_UOClone_Server_AdminSheetMsg;
            // The AdminStatEdit array pair is used by both AdminSheetMsg and AdminCharDataMsg.
            Reader<UOClone.Server.AdminStatEdit[]>.read = Read_UOClone_Server_AdminStatEdit_Array;
            Writer<UOClone.Server.AdminStatEdit[]>.write = Write_UOClone_Server_AdminStatEdit_Array;
            // This element pair is what WriteArray and ReadArray call once per AdminStatEdit in
            // the array above.
            Reader<UOClone.Server.AdminStatEdit>.read = Read_UOClone_Server_AdminStatEdit;
            Writer<UOClone.Server.AdminStatEdit>.write = Write_UOClone_Server_AdminStatEdit;
            // AdminSkillEdit follows the same array-plus-element pattern as AdminStatEdit. It is
            // also shared by the sheet and character-data messages.
            Reader<UOClone.Server.AdminSkillEdit[]>.read = Read_UOClone_Server_AdminSkillEdit_Array;
            Writer<UOClone.Server.AdminSkillEdit[]>.write = Write_UOClone_Server_AdminSkillEdit_Array;
            Reader<UOClone.Server.AdminSkillEdit>.read = Read_UOClone_Server_AdminSkillEdit;
            Writer<UOClone.Server.AdminSkillEdit>.write = Write_UOClone_Server_AdminSkillEdit;
            Reader<UOClone.Server.AdminStatsMsg>.read = Read_UOClone_Server_AdminStatsMsg;
            Writer<UOClone.Server.AdminStatsMsg>.write = Write_UOClone_Server_AdminStatsMsg;
            // AdminPlayerRow has an array pair for the players field of AdminStatsMsg and an
            // element pair for each row.
            Reader<UOClone.Server.AdminPlayerRow[]>.read = Read_UOClone_Server_AdminPlayerRow_Array;
            Writer<UOClone.Server.AdminPlayerRow[]>.write = Write_UOClone_Server_AdminPlayerRow_Array;
            Reader<UOClone.Server.AdminPlayerRow>.read = Read_UOClone_Server_AdminPlayerRow;
            Writer<UOClone.Server.AdminPlayerRow>.write = Write_UOClone_Server_AdminPlayerRow;
            Reader<UOClone.Server.AdminCharListMsg>.read = Read_UOClone_Server_AdminCharListMsg;
            Writer<UOClone.Server.AdminCharListMsg>.write = Write_UOClone_Server_AdminCharListMsg;
            Reader<UOClone.Server.AdminCharRow[]>.read = Read_UOClone_Server_AdminCharRow_Array;
            Writer<UOClone.Server.AdminCharRow[]>.write = Write_UOClone_Server_AdminCharRow_Array;
            Reader<UOClone.Server.AdminCharRow>.read = Read_UOClone_Server_AdminCharRow;
            Writer<UOClone.Server.AdminCharRow>.write = Write_UOClone_Server_AdminCharRow;
            Reader<UOClone.Server.AdminCharDataMsg>.read = Read_UOClone_Server_AdminCharDataMsg;
            Writer<UOClone.Server.AdminCharDataMsg>.write = Write_UOClone_Server_AdminCharDataMsg;
            Reader<UOClone.Server.AdminTemplateListMsg>.read = Read_UOClone_Server_AdminTemplateListMsg;
            Writer<UOClone.Server.AdminTemplateListMsg>.write = Write_UOClone_Server_AdminTemplateListMsg;
            // string[] is registered once here. It is used by AdminTemplateListMsg, and its
            // elements go through the string slot.
            Reader<string[]>.read = Read_string_Array;
            Writer<string[]>.write = Write_string_Array;
            Reader<UOClone.Server.AdminAreaListMsg>.read = Read_UOClone_Server_AdminAreaListMsg;
            Writer<UOClone.Server.AdminAreaListMsg>.write = Write_UOClone_Server_AdminAreaListMsg;
            Reader<UOClone.Server.AdminAreaRow[]>.read = Read_UOClone_Server_AdminAreaRow_Array;
            Writer<UOClone.Server.AdminAreaRow[]>.write = Write_UOClone_Server_AdminAreaRow_Array;
            Reader<UOClone.Server.AdminAreaRow>.read = Read_UOClone_Server_AdminAreaRow;
            Writer<UOClone.Server.AdminAreaRow>.write = Write_UOClone_Server_AdminAreaRow;
            Reader<UOClone.Server.AdminResultMsg>.read = Read_UOClone_Server_AdminResultMsg;
            Writer<UOClone.Server.AdminResultMsg>.write = Write_UOClone_Server_AdminResultMsg;
            Reader<UOClone.Server.AdminResupplyMsg>.read = Read_UOClone_Server_AdminResupplyMsg;
            Writer<UOClone.Server.AdminResupplyMsg>.write = Write_UOClone_Server_AdminResupplyMsg;
            Reader<UOClone.Server.AdminResupplyRow[]>.read = Read_UOClone_Server_AdminResupplyRow_Array;
            Writer<UOClone.Server.AdminResupplyRow[]>.write = Write_UOClone_Server_AdminResupplyRow_Array;
            Reader<UOClone.Server.AdminResupplyRow>.read = Read_UOClone_Server_AdminResupplyRow;
            Writer<UOClone.Server.AdminResupplyRow>.write = Write_UOClone_Server_AdminResupplyRow;
            Reader<UOClone.Server.AdminResupplySaveMsg>.read = Read_UOClone_Server_AdminResupplySaveMsg;
            Writer<UOClone.Server.AdminResupplySaveMsg>.write = Write_UOClone_Server_AdminResupplySaveMsg;
            Reader<UOClone.Server.NeedCharacterMsg>.read = Read_UOClone_Server_NeedCharacterMsg;
            Writer<UOClone.Server.NeedCharacterMsg>.write = Write_UOClone_Server_NeedCharacterMsg;
            Reader<UOClone.Server.CreateCharacterMsg>.read = Read_UOClone_Server_CreateCharacterMsg;
            Writer<UOClone.Server.CreateCharacterMsg>.write = Write_UOClone_Server_CreateCharacterMsg;
            Reader<UOClone.Server.CharacterRejectedMsg>.read = Read_UOClone_Server_CharacterRejectedMsg;
            Writer<UOClone.Server.CharacterRejectedMsg>.write = Write_UOClone_Server_CharacterRejectedMsg;
            Reader<UOClone.Server.ItemsReadyMsg>.read = Read_UOClone_Server_ItemsReadyMsg;
            Writer<UOClone.Server.ItemsReadyMsg>.write = Write_UOClone_Server_ItemsReadyMsg;
            Reader<UOClone.Server.SectorItemsMsg>.read = Read_UOClone_Server_SectorItemsMsg;
            Writer<UOClone.Server.SectorItemsMsg>.write = Write_UOClone_Server_SectorItemsMsg;
            // The WorldItemData element pair serves two messages: the items array in
            // SectorItemsMsg and the single inline item in WorldItemAddMsg.
            Reader<UOClone.Server.WorldItemData[]>.read = Read_UOClone_Server_WorldItemData_Array;
            Writer<UOClone.Server.WorldItemData[]>.write = Write_UOClone_Server_WorldItemData_Array;
            Reader<UOClone.Server.WorldItemData>.read = Read_UOClone_Server_WorldItemData;
            Writer<UOClone.Server.WorldItemData>.write = Write_UOClone_Server_WorldItemData;
            Reader<UOClone.Server.WorldItemAddMsg>.read = Read_UOClone_Server_WorldItemAddMsg;
            Writer<UOClone.Server.WorldItemAddMsg>.write = Write_UOClone_Server_WorldItemAddMsg;
            Reader<UOClone.Server.WorldItemRemoveMsg>.read = Read_UOClone_Server_WorldItemRemoveMsg;
            Writer<UOClone.Server.WorldItemRemoveMsg>.write = Write_UOClone_Server_WorldItemRemoveMsg;
            Reader<UOClone.Server.WorldItemsRemoveMsg>.read = Read_UOClone_Server_WorldItemsRemoveMsg;
            Writer<UOClone.Server.WorldItemsRemoveMsg>.write = Write_UOClone_Server_WorldItemsRemoveMsg;
            // uint[] is registered for WorldItemsRemoveMsg. Its elements use the variable-length
            // uint slot from the primitive table.
            Reader<uint[]>.read = Read_uint_Array;
            Writer<uint[]>.write = Write_uint_Array;
            Reader<UOClone.Server.OpenContainerMsg>.read = Read_UOClone_Server_OpenContainerMsg;
            Writer<UOClone.Server.OpenContainerMsg>.write = Write_UOClone_Server_OpenContainerMsg;
            Reader<UOClone.Server.CloseContainerMsg>.read = Read_UOClone_Server_CloseContainerMsg;
            Writer<UOClone.Server.CloseContainerMsg>.write = Write_UOClone_Server_CloseContainerMsg;
            Reader<UOClone.Server.ContainerContentsMsg>.read = Read_UOClone_Server_ContainerContentsMsg;
            Writer<UOClone.Server.ContainerContentsMsg>.write = Write_UOClone_Server_ContainerContentsMsg;
            // The ContainerItemData array pair serves ContainerContentsMsg and both item lists in
            // TradeStateMsg.
            Reader<UOClone.Server.ContainerItemData[]>.read = Read_UOClone_Server_ContainerItemData_Array;
            Writer<UOClone.Server.ContainerItemData[]>.write = Write_UOClone_Server_ContainerItemData_Array;
            Reader<UOClone.Server.ContainerItemData>.read = Read_UOClone_Server_ContainerItemData;
            Writer<UOClone.Server.ContainerItemData>.write = Write_UOClone_Server_ContainerItemData;
            Reader<UOClone.Server.MoveItemMsg>.read = Read_UOClone_Server_MoveItemMsg;
            Writer<UOClone.Server.MoveItemMsg>.write = Write_UOClone_Server_MoveItemMsg;
            Reader<UOClone.Server.DropItemAtMsg>.read = Read_UOClone_Server_DropItemAtMsg;
            Writer<UOClone.Server.DropItemAtMsg>.write = Write_UOClone_Server_DropItemAtMsg;
            Reader<UOClone.Server.TradeRequestMsg>.read = Read_UOClone_Server_TradeRequestMsg;
            Writer<UOClone.Server.TradeRequestMsg>.write = Write_UOClone_Server_TradeRequestMsg;
            Reader<UOClone.Server.TradeOfferMsg>.read = Read_UOClone_Server_TradeOfferMsg;
            Writer<UOClone.Server.TradeOfferMsg>.write = Write_UOClone_Server_TradeOfferMsg;
            Reader<UOClone.Server.TradeRetractMsg>.read = Read_UOClone_Server_TradeRetractMsg;
            Writer<UOClone.Server.TradeRetractMsg>.write = Write_UOClone_Server_TradeRetractMsg;
            Reader<UOClone.Server.TradeAcceptMsg>.read = Read_UOClone_Server_TradeAcceptMsg;
            Writer<UOClone.Server.TradeAcceptMsg>.write = Write_UOClone_Server_TradeAcceptMsg;
            Reader<UOClone.Server.TradeCancelMsg>.read = Read_UOClone_Server_TradeCancelMsg;
            Writer<UOClone.Server.TradeCancelMsg>.write = Write_UOClone_Server_TradeCancelMsg;
            Reader<UOClone.Server.TradeStateMsg>.read = Read_UOClone_Server_TradeStateMsg;
            Writer<UOClone.Server.TradeStateMsg>.write = Write_UOClone_Server_TradeStateMsg;
            Reader<UOClone.Server.CashCheckConfirmMsg>.read = Read_UOClone_Server_CashCheckConfirmMsg;
            Writer<UOClone.Server.CashCheckConfirmMsg>.write = Write_UOClone_Server_CashCheckConfirmMsg;
            Reader<UOClone.Server.CashCheckMsg>.read = Read_UOClone_Server_CashCheckMsg;
            Writer<UOClone.Server.CashCheckMsg>.write = Write_UOClone_Server_CashCheckMsg;
            Reader<UOClone.Server.SnoopMsg>.read = Read_UOClone_Server_SnoopMsg;
            Writer<UOClone.Server.SnoopMsg>.write = Write_UOClone_Server_SnoopMsg;
            Reader<UOClone.Server.EquipItemMsg>.read = Read_UOClone_Server_EquipItemMsg;
            Writer<UOClone.Server.EquipItemMsg>.write = Write_UOClone_Server_EquipItemMsg;
            Reader<UOClone.Server.UseItemMsg>.read = Read_UOClone_Server_UseItemMsg;
            Writer<UOClone.Server.UseItemMsg>.write = Write_UOClone_Server_UseItemMsg;
            Reader<UOClone.Server.UnequipItemMsg>.read = Read_UOClone_Server_UnequipItemMsg;
            Writer<UOClone.Server.UnequipItemMsg>.write = Write_UOClone_Server_UnequipItemMsg;
            Reader<UOClone.Server.CharacterSheetMsg>.read = Read_UOClone_Server_CharacterSheetMsg;
            Writer<UOClone.Server.CharacterSheetMsg>.write = Write_UOClone_Server_CharacterSheetMsg;
            // EquippedItemData and SkillData both appear as arrays inside CharacterSheetMsg. Their
            // element pairs follow the array pairs.
            Reader<UOClone.Server.EquippedItemData[]>.read = Read_UOClone_Server_EquippedItemData_Array;
            Writer<UOClone.Server.EquippedItemData[]>.write = Write_UOClone_Server_EquippedItemData_Array;
            Reader<UOClone.Server.EquippedItemData>.read = Read_UOClone_Server_EquippedItemData;
            Writer<UOClone.Server.EquippedItemData>.write = Write_UOClone_Server_EquippedItemData;
            Reader<UOClone.Server.SkillData[]>.read = Read_UOClone_Server_SkillData_Array;
            Writer<UOClone.Server.SkillData[]>.write = Write_UOClone_Server_SkillData_Array;
            Reader<UOClone.Server.SkillData>.read = Read_UOClone_Server_SkillData;
            Writer<UOClone.Server.SkillData>.write = Write_UOClone_Server_SkillData;
            Reader<UOClone.Server.PickUpRequestMsg>.read = Read_UOClone_Server_PickUpRequestMsg;
            Writer<UOClone.Server.PickUpRequestMsg>.write = Write_UOClone_Server_PickUpRequestMsg;
            Reader<UOClone.Server.StowItemMsg>.read = Read_UOClone_Server_StowItemMsg;
            Writer<UOClone.Server.StowItemMsg>.write = Write_UOClone_Server_StowItemMsg;
            Reader<UOClone.Server.CastSpellMsg>.read = Read_UOClone_Server_CastSpellMsg;
            Writer<UOClone.Server.CastSpellMsg>.write = Write_UOClone_Server_CastSpellMsg;
            Reader<UOClone.Server.SpellTargetMsg>.read = Read_UOClone_Server_SpellTargetMsg;
            Writer<UOClone.Server.SpellTargetMsg>.write = Write_UOClone_Server_SpellTargetMsg;
            Reader<UOClone.Server.UseSkillMsg>.read = Read_UOClone_Server_UseSkillMsg;
            Writer<UOClone.Server.UseSkillMsg>.write = Write_UOClone_Server_UseSkillMsg;
            Reader<UOClone.Server.SetSkillLockMsg>.read = Read_UOClone_Server_SetSkillLockMsg;
            Writer<UOClone.Server.SetSkillLockMsg>.write = Write_UOClone_Server_SetSkillLockMsg;
            Reader<UOClone.Server.StuckRequestMsg>.read = Read_UOClone_Server_StuckRequestMsg;
            Writer<UOClone.Server.StuckRequestMsg>.write = Write_UOClone_Server_StuckRequestMsg;
            Reader<UOClone.Server.WarpToSpawnMsg>.read = Read_UOClone_Server_WarpToSpawnMsg;
            Writer<UOClone.Server.WarpToSpawnMsg>.write = Write_UOClone_Server_WarpToSpawnMsg;
            Reader<UOClone.Server.BuffBarMsg>.read = Read_UOClone_Server_BuffBarMsg;
            Writer<UOClone.Server.BuffBarMsg>.write = Write_UOClone_Server_BuffBarMsg;
            // BuffData is registered as an array for BuffBarMsg and as an element for each entry.
            Reader<UOClone.Server.BuffData[]>.read = Read_UOClone_Server_BuffData_Array;
            Writer<UOClone.Server.BuffData[]>.write = Write_UOClone_Server_BuffData_Array;
            Reader<UOClone.Server.BuffData>.read = Read_UOClone_Server_BuffData;
            Writer<UOClone.Server.BuffData>.write = Write_UOClone_Server_BuffData;
            Reader<UOClone.Server.MountMsg>.read = Read_UOClone_Server_MountMsg;
            Writer<UOClone.Server.MountMsg>.write = Write_UOClone_Server_MountMsg;
            Reader<UOClone.Server.DismountMsg>.read = Read_UOClone_Server_DismountMsg;
            Writer<UOClone.Server.DismountMsg>.write = Write_UOClone_Server_DismountMsg;
            Reader<UOClone.Server.CraftContainerPickMsg>.read = Read_UOClone_Server_CraftContainerPickMsg;
            Writer<UOClone.Server.CraftContainerPickMsg>.write = Write_UOClone_Server_CraftContainerPickMsg;
            Reader<UOClone.Server.CraftContainerMsg>.read = Read_UOClone_Server_CraftContainerMsg;
            Writer<UOClone.Server.CraftContainerMsg>.write = Write_UOClone_Server_CraftContainerMsg;
            Reader<UOClone.Server.CraftResultMsg>.read = Read_UOClone_Server_CraftResultMsg;
            Writer<UOClone.Server.CraftResultMsg>.write = Write_UOClone_Server_CraftResultMsg;
            Reader<UOClone.Server.CraftMenuMsg>.read = Read_UOClone_Server_CraftMenuMsg;
            Writer<UOClone.Server.CraftMenuMsg>.write = Write_UOClone_Server_CraftMenuMsg;
            // CraftEntryData has the most fields of any element type in this table and is
            // registered as an array and as an element for CraftMenuMsg.
            Reader<UOClone.Server.CraftEntryData[]>.read = Read_UOClone_Server_CraftEntryData_Array;
            Writer<UOClone.Server.CraftEntryData[]>.write = Write_UOClone_Server_CraftEntryData_Array;
            Reader<UOClone.Server.CraftEntryData>.read = Read_UOClone_Server_CraftEntryData;
            Writer<UOClone.Server.CraftEntryData>.write = Write_UOClone_Server_CraftEntryData;
            Reader<UOClone.Server.CraftRequestMsg>.read = Read_UOClone_Server_CraftRequestMsg;
            Writer<UOClone.Server.CraftRequestMsg>.write = Write_UOClone_Server_CraftRequestMsg;
            Reader<UOClone.Server.CancelTargetMsg>.read = Read_UOClone_Server_CancelTargetMsg;
            Writer<UOClone.Server.CancelTargetMsg>.write = Write_UOClone_Server_CancelTargetMsg;
            Reader<UOClone.Server.UseLastMsg>.read = Read_UOClone_Server_UseLastMsg;
            Writer<UOClone.Server.UseLastMsg>.write = Write_UOClone_Server_UseLastMsg;
            Reader<UOClone.Server.AutoStackMsg>.read = Read_UOClone_Server_AutoStackMsg;
            Writer<UOClone.Server.AutoStackMsg>.write = Write_UOClone_Server_AutoStackMsg;
            Reader<UOClone.Server.PoolStacksMsg>.read = Read_UOClone_Server_PoolStacksMsg;
            Writer<UOClone.Server.PoolStacksMsg>.write = Write_UOClone_Server_PoolStacksMsg;
            Reader<UOClone.Server.CastBarMsg>.read = Read_UOClone_Server_CastBarMsg;
            Writer<UOClone.Server.CastBarMsg>.write = Write_UOClone_Server_CastBarMsg;
            Reader<UOClone.Server.SpellEffectMsg>.read = Read_UOClone_Server_SpellEffectMsg;
            Writer<UOClone.Server.SpellEffectMsg>.write = Write_UOClone_Server_SpellEffectMsg;
            Reader<UOClone.Server.WorldSoundMsg>.read = Read_UOClone_Server_WorldSoundMsg;
            Writer<UOClone.Server.WorldSoundMsg>.write = Write_UOClone_Server_WorldSoundMsg;
            Reader<UOClone.Server.TargetCursorMsg>.read = Read_UOClone_Server_TargetCursorMsg;
            Writer<UOClone.Server.TargetCursorMsg>.write = Write_UOClone_Server_TargetCursorMsg;
            Reader<UOClone.Server.SetCastOptionsMsg>.read = Read_UOClone_Server_SetCastOptionsMsg;
            Writer<UOClone.Server.SetCastOptionsMsg>.write = Write_UOClone_Server_SetCastOptionsMsg;
            Reader<UOClone.Server.SpellbookMsg>.read = Read_UOClone_Server_SpellbookMsg;
            Writer<UOClone.Server.SpellbookMsg>.write = Write_UOClone_Server_SpellbookMsg;
            Reader<UOClone.Server.OpenShopMsg>.read = Read_UOClone_Server_OpenShopMsg;
            Writer<UOClone.Server.OpenShopMsg>.write = Write_UOClone_Server_OpenShopMsg;
            Reader<UOClone.Server.ShopContentsMsg>.read = Read_UOClone_Server_ShopContentsMsg;
            Writer<UOClone.Server.ShopContentsMsg>.write = Write_UOClone_Server_ShopContentsMsg;
            // VendorGoodData and SellLineData give the shop messages their array encodings.
            Reader<UOClone.Server.VendorGoodData[]>.read = Read_UOClone_Server_VendorGoodData_Array;
            Writer<UOClone.Server.VendorGoodData[]>.write = Write_UOClone_Server_VendorGoodData_Array;
            Reader<UOClone.Server.VendorGoodData>.read = Read_UOClone_Server_VendorGoodData;
            Writer<UOClone.Server.VendorGoodData>.write = Write_UOClone_Server_VendorGoodData;
            Reader<UOClone.Server.BuyItemMsg>.read = Read_UOClone_Server_BuyItemMsg;
            Writer<UOClone.Server.BuyItemMsg>.write = Write_UOClone_Server_BuyItemMsg;
            Reader<UOClone.Server.SellItemsMsg>.read = Read_UOClone_Server_SellItemsMsg;
            Writer<UOClone.Server.SellItemsMsg>.write = Write_UOClone_Server_SellItemsMsg;
            Reader<UOClone.Server.SellLineData[]>.read = Read_UOClone_Server_SellLineData_Array;
            Writer<UOClone.Server.SellLineData[]>.write = Write_UOClone_Server_SellLineData_Array;
            Reader<UOClone.Server.SellLineData>.read = Read_UOClone_Server_SellLineData;
            Writer<UOClone.Server.SellLineData>.write = Write_UOClone_Server_SellLineData;
            Reader<UOClone.Server.DevCommandMsg>.read = Read_UOClone_Server_DevCommandMsg;
            Writer<UOClone.Server.DevCommandMsg>.write = Write_UOClone_Server_DevCommandMsg;
            Reader<UOClone.Server.DevReplyMsg>.read = Read_UOClone_Server_DevReplyMsg;
            Writer<UOClone.Server.DevReplyMsg>.write = Write_UOClone_Server_DevReplyMsg;
            Reader<UOClone.Server.GameMessageMsg>.read = Read_UOClone_Server_GameMessageMsg;
            Writer<UOClone.Server.GameMessageMsg>.write = Write_UOClone_Server_GameMessageMsg;
            Reader<UOClone.Server.PetOrderMsg>.read = Read_UOClone_Server_PetOrderMsg;
            Writer<UOClone.Server.PetOrderMsg>.write = Write_UOClone_Server_PetOrderMsg;
            Reader<UOClone.Server.ChatSayMsg>.read = Read_UOClone_Server_ChatSayMsg;
            Writer<UOClone.Server.ChatSayMsg>.write = Write_UOClone_Server_ChatSayMsg;
            Reader<UOClone.Server.ChatLineMsg>.read = Read_UOClone_Server_ChatLineMsg;
            Writer<UOClone.Server.ChatLineMsg>.write = Write_UOClone_Server_ChatLineMsg;
            Reader<UOClone.Server.ItemActionFailedMsg>.read = Read_UOClone_Server_ItemActionFailedMsg;
            Writer<UOClone.Server.ItemActionFailedMsg>.write = Write_UOClone_Server_ItemActionFailedMsg;
            Reader<UOClone.Server.AdminSpawnerViewMsg>.read = Read_UOClone_Server_AdminSpawnerViewMsg;
            Writer<UOClone.Server.AdminSpawnerViewMsg>.write = Write_UOClone_Server_AdminSpawnerViewMsg;
            Reader<UOClone.Server.AdminSpawnerListMsg>.read = Read_UOClone_Server_AdminSpawnerListMsg;
            Writer<UOClone.Server.AdminSpawnerListMsg>.write = Write_UOClone_Server_AdminSpawnerListMsg;
            // AdminSpawnerData supplies the array and element pairs used by AdminSpawnerListMsg.
            Reader<UOClone.Server.AdminSpawnerData[]>.read = Read_UOClone_Server_AdminSpawnerData_Array;
            Writer<UOClone.Server.AdminSpawnerData[]>.write = Write_UOClone_Server_AdminSpawnerData_Array;
            Reader<UOClone.Server.AdminSpawnerData>.read = Read_UOClone_Server_AdminSpawnerData;
            Writer<UOClone.Server.AdminSpawnerData>.write = Write_UOClone_Server_AdminSpawnerData;
            Reader<UOClone.Server.AdminSpawnerOpMsg>.read = Read_UOClone_Server_AdminSpawnerOpMsg;
            Writer<UOClone.Server.AdminSpawnerOpMsg>.write = Write_UOClone_Server_AdminSpawnerOpMsg;
            // The authenticator's message types are nested inside UOAuthenticator, so they are
            // registered under their nested type names like any other message.
            Reader<UOClone.Server.UOAuthenticator.AuthRequestMessage>.read = Read_UOClone_Server_UOAuthenticator_AuthRequestMessage;
            Writer<UOClone.Server.UOAuthenticator.AuthRequestMessage>.write = Write_UOClone_Server_UOAuthenticator_AuthRequestMessage;
            Reader<UOClone.Server.UOAuthenticator.AuthResponseMessage>.read = Read_UOClone_Server_UOAuthenticator_AuthResponseMessage;
            Writer<UOClone.Server.UOAuthenticator.AuthResponseMessage>.write = Write_UOClone_Server_UOAuthenticator_AuthResponseMessage;
        }

        // read/write cases

        public static TimeSnapshotMessage Read_Mirror_TimeSnapshotMessage(NetworkReader reader)
        {
            // TimeSnapshotMessage has no payload. The writer emits nothing and the reader consumes
            // nothing, so its arrival is its only content, and the reader returns a default
            // instance.
            return new TimeSnapshotMessage();
        }

        /// <summary>
        /// Writes no bytes. If a field is ever added to this message, it must be added here and to
        /// the reader as well, or it will arrive holding its default value.
        /// </summary>
        public static void Write_Mirror_TimeSnapshotMessage(NetworkWriter writer, TimeSnapshotMessage value)
        {
        }

        public static ReadyMessage Read_Mirror_ReadyMessage(NetworkReader reader)
        {
            // Nothing is read for ReadyMessage, so the reader cursor stays exactly where it was.
            return new ReadyMessage();
        }

        /// <summary>
        /// An empty writer: a ReadyMessage payload is zero bytes long.
        /// </summary>
        public static void Write_Mirror_ReadyMessage(NetworkWriter writer, ReadyMessage value)
        {
        }

        public static NotReadyMessage Read_Mirror_NotReadyMessage(NetworkReader reader)
        {
            // NotReadyMessage is decoded without reading from the stream, just like ReadyMessage.
            return new NotReadyMessage();
        }

        public static void Write_Mirror_NotReadyMessage(NetworkWriter writer, NotReadyMessage value)
        {
        }

        public static AddPlayerMessage Read_Mirror_AddPlayerMessage(NetworkReader reader)
        {
            // AddPlayerMessage has no fields on the wire. The reader only constructs a default
            // value.
            return new AddPlayerMessage();
        }

        /// <summary>
        /// Writes nothing, matching the reader, which consumes nothing.
        /// </summary>
        public static void Write_Mirror_AddPlayerMessage(NetworkWriter writer, AddPlayerMessage value)
        {
        }

        public static SceneMessage Read_Mirror_SceneMessage(NetworkReader reader)
        {
            // C# evaluates object initializer members from top to bottom, so the bytes are
            // consumed as a string, then one operation byte, then one bool, matching
            // Write_Mirror_SceneMessage. Reordering any initializer line would shift every field
            // after it.
            return new SceneMessage{
                sceneName = reader.ReadString(),
                sceneOperation = Read_Mirror_SceneOperation(reader),
                customHandling = reader.ReadBool()
            };
        }

        public static SceneOperation Read_Mirror_SceneOperation(NetworkReader reader)
        {
            // The byte is cast to the enum with no range check. A value with no named member still
            // becomes a SceneOperation and reaches the caller as an unnamed value.
            return (SceneOperation)reader.ReadByte();
        }

        public static void Write_Mirror_SceneMessage(NetworkWriter writer, SceneMessage value)
        {
            // The scene name goes first, so the operation byte and the flag are read only after
            // the string's length tells the reader where the name ends.
            writer.WriteString(value.sceneName);
            // Delegates to the SceneOperation helper instead of writing the byte inline, so the
            // enum has a single encoding wherever it appears.
            Write_Mirror_SceneOperation(writer, value.sceneOperation);
            writer.WriteBool(value.customHandling);
        }

        public static void Write_Mirror_SceneOperation(NetworkWriter writer, SceneOperation value)
        {
            // The cast to byte keeps only the low eight bits of the enum value. Values round-trip
            // only while every SceneOperation fits in 0 to 255.
            writer.WriteByte((byte)value);
        }

        public static CommandMessage Read_Mirror_CommandMessage(NetworkReader reader)
        {
            // netId is variable length. componentIndex is a single byte, so indices range from 0
            // to 255. functionHash is two fixed bytes. The size-prefixed payload comes last, and
            // its prefix marks where the message ends.
            return new CommandMessage{
                netId = reader.ReadVarUInt(),
                componentIndex = reader.ReadByte(),
                functionHash = reader.ReadUShort(),
                payload = reader.ReadArraySegmentAndSize()
            };
        }

        public static void Write_Mirror_CommandMessage(NetworkWriter writer, CommandMessage value)
        {
            // The write order here is netId, component byte, hash, payload. The reader's
            // initializer must keep that same order.
            writer.WriteVarUInt(value.netId);
            writer.WriteByte(value.componentIndex);
            // functionHash is a ushort, so it travels as exactly two bytes rather than in
            // variable-length form.
            writer.WriteUShort(value.functionHash);
            writer.WriteArraySegmentAndSize(value.payload);
        }

        public static RpcMessage Read_Mirror_RpcMessage(NetworkReader reader)
        {
            // Same four fields in the same order as CommandMessage. The bytes alone do not
            // distinguish the two; the registered type chosen on receipt does.
            return new RpcMessage{
                netId = reader.ReadVarUInt(),
                componentIndex = reader.ReadByte(),
                functionHash = reader.ReadUShort(),
                payload = reader.ReadArraySegmentAndSize()
            };
        }

        public static void Write_Mirror_RpcMessage(NetworkWriter writer, RpcMessage value)
        {
            // Mirrors Write_Mirror_CommandMessage field for field. A change to either layout must
            // be applied to both reader-writer pairs that use it.
            writer.WriteVarUInt(value.netId);
            writer.WriteByte(value.componentIndex);
            writer.WriteUShort(value.functionHash);
            writer.WriteArraySegmentAndSize(value.payload);
        }

        public static SpawnMessage Read_Mirror_SpawnMessage(NetworkReader reader)
        {
            // Eight fields are read in fixed order: net id, flags byte, scene id as a
            // variable-length 64-bit value, asset id, position, rotation, scale, and the
            // size-prefixed payload. Both ids are always present, so the layout never varies from
            // one spawn to the next.
            return new SpawnMessage{
                netId = reader.ReadVarUInt(),
                spawnFlags = Read_Mirror_SpawnFlags(reader),
                sceneId = reader.ReadVarULong(),
                assetId = reader.ReadVarUInt(),
                position = reader.ReadVector3(),
                rotation = reader.ReadQuaternion(),
                scale = reader.ReadVector3(),
                payload = reader.ReadArraySegmentAndSize()
            };
        }

        public static SpawnFlags Read_Mirror_SpawnFlags(NetworkReader reader)
        {
            // Like SceneOperation, the flags byte is cast without validation, so any combination
            // of bits in 0 to 255 is accepted as a SpawnFlags value.
            return (SpawnFlags)reader.ReadByte();
        }

        public static void Write_Mirror_SpawnMessage(NetworkWriter writer, SpawnMessage value)
        {
            // The net id is written before the flags so that the reader's initializer, which runs
            // top to bottom, sees the same order.
            writer.WriteVarUInt(value.netId);
            Write_Mirror_SpawnFlags(writer, value.spawnFlags);
            // sceneId is a ulong written in variable-length form, while assetId just after it is a
            // variable-length uint.
            writer.WriteVarULong(value.sceneId);
            writer.WriteVarUInt(value.assetId);
            // position, rotation and scale go through the Unity math helpers directly, not through
            // the generic slots, so they match the helpers the reader calls.
            writer.WriteVector3(value.position);
            writer.WriteQuaternion(value.rotation);
            writer.WriteVector3(value.scale);
            // The payload is written last. Its size prefix lets the reader take exactly that many
            // bytes and stop.
            writer.WriteArraySegmentAndSize(value.payload);
        }

        public static void Write_Mirror_SpawnFlags(NetworkWriter writer, SpawnFlags value)
        {
            // Keeps only the low byte of the flags value. Every flag bit must fit within eight
            // bits to survive the round trip.
            writer.WriteByte((byte)value);
        }

        public static ChangeOwnerMessage Read_Mirror_ChangeOwnerMessage(NetworkReader reader)
        {
            // ChangeOwnerMessage reuses the same SpawnFlags byte encoding as SpawnMessage after a
            // variable-length net id.
            return new ChangeOwnerMessage{
                netId = reader.ReadVarUInt(),
                spawnFlags = Read_Mirror_SpawnFlags(reader)
            };
        }

        public static void Write_Mirror_ChangeOwnerMessage(NetworkWriter writer, ChangeOwnerMessage value)
        {
            // Two fields only: the net id and the flags byte, in the same order as the reader.
            writer.WriteVarUInt(value.netId);
            Write_Mirror_SpawnFlags(writer, value.spawnFlags);
        }

        public static ObjectSpawnStartedMessage Read_Mirror_ObjectSpawnStartedMessage(NetworkReader reader)
        {
            // ObjectSpawnStartedMessage carries no data. The reader returns a default instance
            // without touching the stream.
            return new ObjectSpawnStartedMessage();
        }

        public static void Write_Mirror_ObjectSpawnStartedMessage(NetworkWriter writer, ObjectSpawnStartedMessage value)
        {
        }

        public static ObjectSpawnFinishedMessage Read_Mirror_ObjectSpawnFinishedMessage(NetworkReader reader)
        {
            // Like the spawn-started message, spawn-finished reads nothing and returns a default
            // instance.
            return new ObjectSpawnFinishedMessage();
        }

        public static void Write_Mirror_ObjectSpawnFinishedMessage(NetworkWriter writer, ObjectSpawnFinishedMessage value)
        {
        }

        public static ObjectDestroyMessage Read_Mirror_ObjectDestroyMessage(NetworkReader reader)
        {
            // The destroy message consists of just the variable-length net id.
            return new ObjectDestroyMessage
            {
                netId = reader.ReadVarUInt()
            };
        }

        public static void Write_Mirror_ObjectDestroyMessage(NetworkWriter writer, ObjectDestroyMessage value)
        {
            // The single net id is the entire payload of a destroy message.
            writer.WriteVarUInt(value.netId);
        }

        public static ObjectHideMessage Read_Mirror_ObjectHideMessage(NetworkReader reader)
        {
            // Same one-field layout as ObjectDestroyMessage. Only the message type tells a hide
            // apart from a destroy.
            return new ObjectHideMessage
            {
                netId = reader.ReadVarUInt()
            };
        }

        public static void Write_Mirror_ObjectHideMessage(NetworkWriter writer, ObjectHideMessage value)
        {
            writer.WriteVarUInt(value.netId);
        }

        public static EntityStateMessage Read_Mirror_EntityStateMessage(NetworkReader reader)
        {
            // The net id comes before the size-prefixed payload, in the same order as the writer.
            return new EntityStateMessage
            {
                netId = reader.ReadVarUInt(),
                payload = reader.ReadArraySegmentAndSize()
            };
        }

        public static void Write_Mirror_EntityStateMessage(NetworkWriter writer, EntityStateMessage value)
        {
            // Writes the id first, then the payload with its length prefix.
            writer.WriteVarUInt(value.netId);
            writer.WriteArraySegmentAndSize(value.payload);
        }

        public static NetworkPingMessage Read_Mirror_NetworkPingMessage(NetworkReader reader)
        {
            // Two doubles, each a fixed eight bytes, so the payload is always 16 bytes whatever
            // the values are.
            return new NetworkPingMessage
            {
                localTime = reader.ReadDouble(),
                predictedTimeAdjusted = reader.ReadDouble()
            };
        }

        public static void Write_Mirror_NetworkPingMessage(NetworkWriter writer, NetworkPingMessage value)
        {
            // localTime is written before predictedTimeAdjusted. Swapping them on only one side
            // would exchange the two values without any error.
            writer.WriteDouble(value.localTime);
            writer.WriteDouble(value.predictedTimeAdjusted);
        }

        public static NetworkPongMessage Read_Mirror_NetworkPongMessage(NetworkReader reader)
        {
            // Three fixed-width doubles make a constant 24-byte payload, read in the order
            // localTime, unadjusted error, adjusted error.
            return new NetworkPongMessage
            {
                localTime = reader.ReadDouble(),
                predictionErrorUnadjusted = reader.ReadDouble(),
                predictionErrorAdjusted = reader.ReadDouble()
            };
        }

        public static void Write_Mirror_NetworkPongMessage(NetworkWriter writer, NetworkPongMessage value)
        {
            // The order must match the pong reader. All three fields are doubles, so a swapped
            // pair would decode without error but with the values exchanged.
            writer.WriteDouble(value.localTime);
            writer.WriteDouble(value.predictionErrorUnadjusted);
            writer.WriteDouble(value.predictionErrorAdjusted);
        }

        public static UOClone.Server.AdminRequestMsg Read_UOClone_Server_AdminRequestMsg(NetworkReader reader)
        {
            // op is a single byte, so it has at most 256 distinct values. text, flag and the three
            // coordinates are always present whatever op is, so the payload layout never varies.
            // x, y and z are variable-length ints.
            return new UOClone.Server.AdminRequestMsg
            {
                op = reader.ReadByte(),
                text = reader.ReadString(),
                flag = reader.ReadBool(),
                x = reader.ReadVarInt(),
                y = reader.ReadVarInt(),
                z = reader.ReadVarInt()
            };
        }

        public static void Write_UOClone_Server_AdminRequestMsg(NetworkWriter writer, UOClone.Server.AdminRequestMsg value)
        {
            // Every field is written on every request, including ones a particular op leaves
            // unused. Unused values still cost their bytes.
            writer.WriteByte(value.op);
            writer.WriteString(value.text);
            writer.WriteBool(value.flag);
            writer.WriteVarInt(value.x);
            writer.WriteVarInt(value.y);
            writer.WriteVarInt(value.z);
        }

        public static UOClone.Server.AdminSheetMsg Read_UOClone_Server_AdminSheetMsg(NetworkReader reader)
        {
            // stats and skills each carry their own element count, so skills is read only after
            // every stats element has been consumed. For example, 2 stat edits and 3 skill edits
            // arrive as op, text, count 2, two (byte, varint) pairs, count 3, three (byte, float)
            // pairs.
            return new UOClone.Server.AdminSheetMsg
            {
                op = reader.ReadByte(),
                text = reader.ReadString(),
                stats = Read_UOClone_Server_AdminStatEdit_Array(reader),
                skills = Read_UOClone_Server_AdminSkillEdit_Array(reader)
            };
        }

        public static UOClone.Server.AdminStatEdit[] Read_UOClone_Server_AdminStatEdit_Array(NetworkReader reader)
        {
            // ReadArray reads the element count, then calls the AdminStatEdit reader registered in
            // InitReadWriters once per element.
            return reader.ReadArray<UOClone.Server.AdminStatEdit>();
        }

        public static UOClone.Server.AdminStatEdit Read_UOClone_Server_AdminStatEdit(NetworkReader reader)
        {
            // Each stat edit is one byte naming the stat followed by a variable-length int, so
            // stat identifiers are limited to 0 to 255. The @ lets field be used as an ordinary
            // member name.
            return new UOClone.Server.AdminStatEdit
            {
                @field = reader.ReadByte(),
                value = reader.ReadVarInt()
            };
        }

        public static UOClone.Server.AdminSkillEdit[] Read_UOClone_Server_AdminSkillEdit_Array(NetworkReader reader)
        {
            // Decodes the skill-edit list through the element reader registered for
            // AdminSkillEdit.
            return reader.ReadArray<UOClone.Server.AdminSkillEdit>();
        }

        public static UOClone.Server.AdminSkillEdit Read_UOClone_Server_AdminSkillEdit(NetworkReader reader)
        {
            // Skill edits carry a float value rather than an int, so fractional skill values
            // survive the trip. Each element is a fixed five bytes: one id byte and four float
            // bytes.
            return new UOClone.Server.AdminSkillEdit
            {
                skill = reader.ReadByte(),
                value = reader.ReadFloat()
            };
        }

        public static void Write_UOClone_Server_AdminSheetMsg(NetworkWriter writer, UOClone.Server.AdminSheetMsg value)
        {
            // The op byte and text lead, and the two arrays follow in the same order the reader
            // expects: stats first, then skills.
            writer.WriteByte(value.op);
            writer.WriteString(value.text);
            Write_UOClone_Server_AdminStatEdit_Array(writer, value.stats);
            Write_UOClone_Server_AdminSkillEdit_Array(writer, value.skills);
        }

        public static void Write_UOClone_Server_AdminStatEdit_Array(NetworkWriter writer, UOClone.Server.AdminStatEdit[] value)
        {
            // WriteArray writes a count followed by each element through the AdminStatEdit writer
            // registered in InitReadWriters. Without that registration the element writes would
            // find no delegate.
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_AdminStatEdit(NetworkWriter writer, UOClone.Server.AdminStatEdit value)
        {
            // The stat id is written as one byte and the value in variable-length form, matching
            // the reader.
            writer.WriteByte(value.@field);
            writer.WriteVarInt(value.value);
        }

        public static void Write_UOClone_Server_AdminSkillEdit_Array(NetworkWriter writer, UOClone.Server.AdminSkillEdit[] value)
        {
            // The skill-edit array uses the same count-then-elements pattern as the stat array.
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_AdminSkillEdit(NetworkWriter writer, UOClone.Server.AdminSkillEdit value)
        {
            // The skill id byte comes first, then the four-byte float.
            writer.WriteByte(value.skill);
            writer.WriteFloat(value.value);
        }

        public static UOClone.Server.AdminStatsMsg Read_UOClone_Server_AdminStatsMsg(NetworkReader reader)
        {
            // Nineteen fields in fixed order: counts as variable-length ints, timings as floats,
            // memory as a variable-length long, and the player rows last. targetFps is an int
            // placed between two floats, so changing its helper would shift every timing field
            // after it.
            return new UOClone.Server.AdminStatsMsg
            {
                connections = reader.ReadVarInt(),
                playersInWorld = reader.ReadVarInt(),
                mobiles = reader.ReadVarInt(),
                items = reader.ReadVarInt(),
                spawners = reader.ReadVarInt(),
                aiAwake = reader.ReadVarInt(),
                followerBrains = reader.ReadVarInt(),
                serverFps = reader.ReadFloat(),
                targetFps = reader.ReadVarInt(),
                tickMs = reader.ReadFloat(),
                tickPeakMs = reader.ReadFloat(),
                uptimeSeconds = reader.ReadFloat(),
                sinceLastSaveSeconds = reader.ReadFloat(),
                autosaveInterval = reader.ReadFloat(),
                lastSaveMs = reader.ReadFloat(),
                lastSaveItems = reader.ReadVarInt(),
                saveFailures = reader.ReadVarInt(),
                managedMemoryBytes = reader.ReadVarLong(),
                players = Read_UOClone_Server_AdminPlayerRow_Array(reader)
            };
        }

        public static UOClone.Server.AdminPlayerRow[] Read_UOClone_Server_AdminPlayerRow_Array(NetworkReader reader)
        {
            // Reads the player count, then one AdminPlayerRow per element through the registered
            // element reader.
            return reader.ReadArray<UOClone.Server.AdminPlayerRow>();
        }

        public static UOClone.Server.AdminPlayerRow Read_UOClone_Server_AdminPlayerRow(NetworkReader reader)
        {
            // Nine fields per row. Two strings lead, so a row's size depends on the name and
            // account lengths. access is a single byte, followed by position, hit points, a dead
            // flag and ping.
            return new UOClone.Server.AdminPlayerRow
            {
                name = reader.ReadString(),
                account = reader.ReadString(),
                access = reader.ReadByte(),
                x = reader.ReadVarInt(),
                y = reader.ReadVarInt(),
                hits = reader.ReadVarInt(),
                hitsMax = reader.ReadVarInt(),
                dead = reader.ReadBool(),
                pingMs = reader.ReadVarInt()
            };
        }

        public static void Write_UOClone_Server_AdminStatsMsg(NetworkWriter writer, UOClone.Server.AdminStatsMsg value)
        {
            // The seven counters at the start are all variable-length ints, so small counts take
            // fewer bytes than fixed-width ints would.
            writer.WriteVarInt(value.connections);
            writer.WriteVarInt(value.playersInWorld);
            writer.WriteVarInt(value.mobiles);
            writer.WriteVarInt(value.items);
            writer.WriteVarInt(value.spawners);
            writer.WriteVarInt(value.aiAwake);
            writer.WriteVarInt(value.followerBrains);
            // serverFps is a float while targetFps right after it is an int. Each field uses its
            // own helper, so the reader must match them one by one.
            writer.WriteFloat(value.serverFps);
            writer.WriteVarInt(value.targetFps);
            writer.WriteFloat(value.tickMs);
            writer.WriteFloat(value.tickPeakMs);
            writer.WriteFloat(value.uptimeSeconds);
            writer.WriteFloat(value.sinceLastSaveSeconds);
            writer.WriteFloat(value.autosaveInterval);
            writer.WriteFloat(value.lastSaveMs);
            writer.WriteVarInt(value.lastSaveItems);
            writer.WriteVarInt(value.saveFailures);
            // managedMemoryBytes is the only long in this message. A value such as 3,000,000,000
            // bytes exceeds the int maximum of 2,147,483,647 and needs this wider field.
            writer.WriteVarLong(value.managedMemoryBytes);
            // The player rows go last, after every scalar, so the reader reaches the row count
            // only after consuming all eighteen fields before it.
            Write_UOClone_Server_AdminPlayerRow_Array(writer, value.players);
        }

        public static void Write_UOClone_Server_AdminPlayerRow_Array(NetworkWriter writer, UOClone.Server.AdminPlayerRow[] value)
        {
            // Count followed by each AdminPlayerRow, written through the element writer registered
            // in InitReadWriters.
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_AdminPlayerRow(NetworkWriter writer, UOClone.Server.AdminPlayerRow value)
        {
            // The row is written in reader order: two strings, the access byte, six ints with the
            // dead flag placed between hitsMax and pingMs.
            writer.WriteString(value.name);
            writer.WriteString(value.account);
            writer.WriteByte(value.access);
            writer.WriteVarInt(value.x);
            writer.WriteVarInt(value.y);
            writer.WriteVarInt(value.hits);
            writer.WriteVarInt(value.hitsMax);
            writer.WriteBool(value.dead);
            writer.WriteVarInt(value.pingMs);
        }

        public static UOClone.Server.AdminCharListMsg Read_UOClone_Server_AdminCharListMsg(NetworkReader reader)
        {
            // The whole message is one array of character rows, so its payload is the row count
            // followed by the rows.
            return new UOClone.Server.AdminCharListMsg
            {
                rows = Read_UOClone_Server_AdminCharRow_Array(reader)
            };
        }

        public static UOClone.Server.AdminCharRow[] Read_UOClone_Server_AdminCharRow_Array(NetworkReader reader)
        {
            return reader.ReadArray<UOClone.Server.AdminCharRow>();
        }

        public static UOClone.Server.AdminCharRow Read_UOClone_Server_AdminCharRow(NetworkReader reader)
        {
            // Each character row is a string name and a bool flag, nothing more.
            return new UOClone.Server.AdminCharRow
            {
                name = reader.ReadString(),
                online = reader.ReadBool()
            };
        }

        public static void Write_UOClone_Server_AdminCharListMsg(NetworkWriter writer, UOClone.Server.AdminCharListMsg value)
        {
            // Writes only the rows array. An empty array still produces its count.
            Write_UOClone_Server_AdminCharRow_Array(writer, value.rows);
        }

        public static void Write_UOClone_Server_AdminCharRow_Array(NetworkWriter writer, UOClone.Server.AdminCharRow[] value)
        {
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_AdminCharRow(NetworkWriter writer, UOClone.Server.AdminCharRow value)
        {
            // The name is written first and the flag second, matching the reader's initializer.
            writer.WriteString(value.name);
            writer.WriteBool(value.online);
        }

        public static UOClone.Server.AdminCharDataMsg Read_UOClone_Server_AdminCharDataMsg(NetworkReader reader)
        {
            // found and reason come first, but the remaining eleven fields are read
            // unconditionally. A reply with found false still carries a name, flags, two arrays
            // and six ints. The stats and skills arrays reuse the AdminSheetMsg element encodings.
            return new UOClone.Server.AdminCharDataMsg
            {
                found = reader.ReadBool(),
                reason = reader.ReadString(),
                name = reader.ReadString(),
                online = reader.ReadBool(),
                isTemplate = reader.ReadBool(),
                stats = Read_UOClone_Server_AdminStatEdit_Array(reader),
                skills = Read_UOClone_Server_AdminSkillEdit_Array(reader),
                hitsMax = reader.ReadVarInt(),
                stamMax = reader.ReadVarInt(),
                manaMax = reader.ReadVarInt(),
                liveStr = reader.ReadVarInt(),
                liveDex = reader.ReadVarInt(),
                liveInt = reader.ReadVarInt()
            };
        }

        public static void Write_UOClone_Server_AdminCharDataMsg(NetworkWriter writer, UOClone.Server.AdminCharDataMsg value)
        {
            // Writes all thirteen fields regardless of found, so the layout is the same for a hit
            // and a miss.
            writer.WriteBool(value.found);
            writer.WriteString(value.reason);
            writer.WriteString(value.name);
            writer.WriteBool(value.online);
            writer.WriteBool(value.isTemplate);
            // The stat and skill arrays sit in the middle of the message. The six ints that follow
            // can be read only after both arrays have been fully consumed.
            Write_UOClone_Server_AdminStatEdit_Array(writer, value.stats);
            Write_UOClone_Server_AdminSkillEdit_Array(writer, value.skills);
            writer.WriteVarInt(value.hitsMax);
            writer.WriteVarInt(value.stamMax);
            writer.WriteVarInt(value.manaMax);
            writer.WriteVarInt(value.liveStr);
            writer.WriteVarInt(value.liveDex);
            writer.WriteVarInt(value.liveInt);
        }

        public static UOClone.Server.AdminTemplateListMsg Read_UOClone_Server_AdminTemplateListMsg(NetworkReader reader)
        {
            // The message body is a single string array.
            return new UOClone.Server.AdminTemplateListMsg
            {
                names = Read_string_Array(reader)
            };
        }

        public static string[] Read_string_Array(NetworkReader reader)
        {
            // Reads a count, then that many strings through the string reader registered in
            // InitReadWriters.
            return reader.ReadArray<string>();
        }

        public static void Write_UOClone_Server_AdminTemplateListMsg(NetworkWriter writer, UOClone.Server.AdminTemplateListMsg value)
        {
            // Writes only the names array: a count followed by each name.
            Write_string_Array(writer, value.names);
        }

        public static void Write_string_Array(NetworkWriter writer, string[] value)
        {
            // Each name goes through the string writer slot, which is why string is registered in
            // the primitive table.
            writer.WriteArray(value);
        }

        public static UOClone.Server.AdminAreaListMsg Read_UOClone_Server_AdminAreaListMsg(NetworkReader reader)
        {
            // Wraps a single array of area rows.
            return new UOClone.Server.AdminAreaListMsg
            {
                rows = Read_UOClone_Server_AdminAreaRow_Array(reader)
            };
        }

        public static UOClone.Server.AdminAreaRow[] Read_UOClone_Server_AdminAreaRow_Array(NetworkReader reader)
        {
            return reader.ReadArray<UOClone.Server.AdminAreaRow>();
        }

        public static UOClone.Server.AdminAreaRow Read_UOClone_Server_AdminAreaRow(NetworkReader reader)
        {
            // Each area row is a name and three variable-length ints. z here is a full int, unlike
            // the single signed byte used for WorldItemData.z.
            return new UOClone.Server.AdminAreaRow
            {
                name = reader.ReadString(),
                x = reader.ReadVarInt(),
                y = reader.ReadVarInt(),
                z = reader.ReadVarInt()
            };
        }

        public static void Write_UOClone_Server_AdminAreaListMsg(NetworkWriter writer, UOClone.Server.AdminAreaListMsg value)
        {
            // The rows array is the entire payload.
            Write_UOClone_Server_AdminAreaRow_Array(writer, value.rows);
        }

        public static void Write_UOClone_Server_AdminAreaRow_Array(NetworkWriter writer, UOClone.Server.AdminAreaRow[] value)
        {
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_AdminAreaRow(NetworkWriter writer, UOClone.Server.AdminAreaRow value)
        {
            // The name is written before the coordinates, in the order x, y, z.
            writer.WriteString(value.name);
            writer.WriteVarInt(value.x);
            writer.WriteVarInt(value.y);
            writer.WriteVarInt(value.z);
        }

        public static UOClone.Server.AdminResultMsg Read_UOClone_Server_AdminResultMsg(NetworkReader reader)
        {
            // op is a byte, ok a bool and text a string, read in that order.
            return new UOClone.Server.AdminResultMsg
            {
                op = reader.ReadByte(),
                ok = reader.ReadBool(),
                text = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_AdminResultMsg(NetworkWriter writer, UOClone.Server.AdminResultMsg value)
        {
            // Writes op, ok and text in the same order the reader expects.
            writer.WriteByte(value.op);
            writer.WriteBool(value.ok);
            writer.WriteString(value.text);
        }

        public static UOClone.Server.AdminResupplyMsg Read_UOClone_Server_AdminResupplyMsg(NetworkReader reader)
        {
            // The container serial and name come first, then the supply rows as a counted array.
            return new UOClone.Server.AdminResupplyMsg
            {
                containerSerial = reader.ReadVarUInt(),
                containerName = reader.ReadString(),
                rows = Read_UOClone_Server_AdminResupplyRow_Array(reader)
            };
        }

        public static UOClone.Server.AdminResupplyRow[] Read_UOClone_Server_AdminResupplyRow_Array(NetworkReader reader)
        {
            // Reads the row count, then each AdminResupplyRow through the element reader.
            return reader.ReadArray<UOClone.Server.AdminResupplyRow>();
        }

        public static UOClone.Server.AdminResupplyRow Read_UOClone_Server_AdminResupplyRow(NetworkReader reader)
        {
            // graphic and amount are both fixed two-byte ushorts, so each row is four bytes and
            // amounts are capped at 65,535.
            return new UOClone.Server.AdminResupplyRow
            {
                graphic = reader.ReadUShort(),
                amount = reader.ReadUShort()
            };
        }

        public static void Write_UOClone_Server_AdminResupplyMsg(NetworkWriter writer, UOClone.Server.AdminResupplyMsg value)
        {
            // The serial is written in variable-length form, followed by the name and the rows.
            writer.WriteVarUInt(value.containerSerial);
            writer.WriteString(value.containerName);
            Write_UOClone_Server_AdminResupplyRow_Array(writer, value.rows);
        }

        public static void Write_UOClone_Server_AdminResupplyRow_Array(NetworkWriter writer, UOClone.Server.AdminResupplyRow[] value)
        {
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_AdminResupplyRow(NetworkWriter writer, UOClone.Server.AdminResupplyRow value)
        {
            // Two fixed ushorts per row, matching the reader.
            writer.WriteUShort(value.graphic);
            writer.WriteUShort(value.amount);
        }

        public static UOClone.Server.AdminResupplySaveMsg Read_UOClone_Server_AdminResupplySaveMsg(NetworkReader reader)
        {
            // Shares the row encoding with AdminResupplyMsg but has no containerName. Both
            // messages begin with the serial, yet their layouts differ after it.
            return new UOClone.Server.AdminResupplySaveMsg
            {
                containerSerial = reader.ReadVarUInt(),
                rows = Read_UOClone_Server_AdminResupplyRow_Array(reader)
            };
        }

        public static void Write_UOClone_Server_AdminResupplySaveMsg(NetworkWriter writer, UOClone.Server.AdminResupplySaveMsg value)
        {
            // The serial is written, then the rows. No name string sits between them, unlike
            // AdminResupplyMsg.
            writer.WriteVarUInt(value.containerSerial);
            Write_UOClone_Server_AdminResupplyRow_Array(writer, value.rows);
        }

        public static UOClone.Server.NeedCharacterMsg Read_UOClone_Server_NeedCharacterMsg(NetworkReader reader)
        {
            // NeedCharacterMsg has no fields, and reading it consumes nothing.
            return new UOClone.Server.NeedCharacterMsg();
        }

        public static void Write_UOClone_Server_NeedCharacterMsg(NetworkWriter writer, UOClone.Server.NeedCharacterMsg value)
        {
        }

        public static UOClone.Server.CreateCharacterMsg Read_UOClone_Server_CreateCharacterMsg(NetworkReader reader)
        {
            // Twelve fields. The three skill bytes come as a group and the three values follow as
            // a group, so the stream reads skill1, skill2, skill3, value1, value2, value3 rather
            // than alternating pairs. hue comes last as a variable-length int.
            return new UOClone.Server.CreateCharacterMsg
            {
                name = reader.ReadString(),
                female = reader.ReadBool(),
                str = reader.ReadVarInt(),
                dex = reader.ReadVarInt(),
                intel = reader.ReadVarInt(),
                skill1 = reader.ReadByte(),
                skill2 = reader.ReadByte(),
                skill3 = reader.ReadByte(),
                value1 = reader.ReadVarInt(),
                value2 = reader.ReadVarInt(),
                value3 = reader.ReadVarInt(),
                hue = reader.ReadVarInt()
            };
        }

        public static void Write_UOClone_Server_CreateCharacterMsg(NetworkWriter writer, UOClone.Server.CreateCharacterMsg value)
        {
            // The name and the female flag come first, then three attribute ints, in the order the
            // reader expects.
            writer.WriteString(value.name);
            writer.WriteBool(value.female);
            writer.WriteVarInt(value.str);
            writer.WriteVarInt(value.dex);
            writer.WriteVarInt(value.intel);
            // The skill ids are single bytes, so each is limited to 0 to 255.
            writer.WriteByte(value.skill1);
            writer.WriteByte(value.skill2);
            writer.WriteByte(value.skill3);
            // The three values are variable-length ints, written only after all three skill bytes.
            writer.WriteVarInt(value.value1);
            writer.WriteVarInt(value.value2);
            writer.WriteVarInt(value.value3);
            writer.WriteVarInt(value.hue);
        }

        public static UOClone.Server.CharacterRejectedMsg Read_UOClone_Server_CharacterRejectedMsg(NetworkReader reader)
        {
            // The rejection carries only a reason string.
            return new UOClone.Server.CharacterRejectedMsg
            {
                reason = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_CharacterRejectedMsg(NetworkWriter writer, UOClone.Server.CharacterRejectedMsg value)
        {
            writer.WriteString(value.reason);
        }

        public static UOClone.Server.ItemsReadyMsg Read_UOClone_Server_ItemsReadyMsg(NetworkReader reader)
        {
            // ItemsReadyMsg is fieldless. Its reader consumes nothing and returns a default value.
            return new UOClone.Server.ItemsReadyMsg();
        }

        public static void Write_UOClone_Server_ItemsReadyMsg(NetworkWriter writer, UOClone.Server.ItemsReadyMsg value)
        {
        }

        public static UOClone.Server.SectorItemsMsg Read_UOClone_Server_SectorItemsMsg(NetworkReader reader)
        {
            // sectorKey is a variable-length long read before the item array, so the key is known
            // before any item is decoded.
            return new UOClone.Server.SectorItemsMsg
            {
                sectorKey = reader.ReadVarLong(),
                items = Read_UOClone_Server_WorldItemData_Array(reader)
            };
        }

        public static UOClone.Server.WorldItemData[] Read_UOClone_Server_WorldItemData_Array(NetworkReader reader)
        {
            // Reads the item count, then calls the WorldItemData reader once per item.
            return reader.ReadArray<UOClone.Server.WorldItemData>();
        }

        public static UOClone.Server.WorldItemData Read_UOClone_Server_WorldItemData(NetworkReader reader)
        {
            // Seventeen fields. z is read as an sbyte, so heights are confined to -128 to 127,
            // while x and y are variable-length ints. Seven bools follow in a run, and their order
            // matters as much as any other field's. crafter is the final string.
            return new UOClone.Server.WorldItemData
            {
                serial = reader.ReadVarUInt(),
                graphic = reader.ReadUShort(),
                amount = reader.ReadUShort(),
                hue = reader.ReadUShort(),
                x = reader.ReadVarInt(),
                y = reader.ReadVarInt(),
                z = reader.ReadSByte(),
                name = reader.ReadString(),
                notoriety = reader.ReadByte(),
                isContainer = reader.ReadBool(),
                isCorpse = reader.ReadBool(),
                looted = reader.ReadBool(),
                empty = reader.ReadBool(),
                movable = reader.ReadBool(),
                exceptional = reader.ReadBool(),
                blessed = reader.ReadBool(),
                crafter = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_SectorItemsMsg(NetworkWriter writer, UOClone.Server.SectorItemsMsg value)
        {
            // The key is written before the array, matching the reader.
            writer.WriteVarLong(value.sectorKey);
            Write_UOClone_Server_WorldItemData_Array(writer, value.items);
        }

        public static void Write_UOClone_Server_WorldItemData_Array(NetworkWriter writer, UOClone.Server.WorldItemData[] value)
        {
            // A count followed by each item through the WorldItemData writer. A sector with no
            // items still writes its count.
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_WorldItemData(NetworkWriter writer, UOClone.Server.WorldItemData value)
        {
            // The serial is written in variable-length form. graphic, amount and hue are fixed
            // two-byte ushorts.
            writer.WriteVarUInt(value.serial);
            writer.WriteUShort(value.graphic);
            writer.WriteUShort(value.amount);
            writer.WriteUShort(value.hue);
            writer.WriteVarInt(value.x);
            writer.WriteVarInt(value.y);
            // WriteSByte sends z as one signed byte. The field's own type already limits it to
            // -128 to 127, so no clamping happens here.
            writer.WriteSByte(value.z);
            writer.WriteString(value.name);
            writer.WriteByte(value.notoriety);
            // The seven bools from isContainer to blessed are written one after another in the
            // reader's order. Inserting a new flag means adding it at the same position on both
            // sides.
            writer.WriteBool(value.isContainer);
            writer.WriteBool(value.isCorpse);
            writer.WriteBool(value.looted);
            writer.WriteBool(value.empty);
            writer.WriteBool(value.movable);
            writer.WriteBool(value.exceptional);
            writer.WriteBool(value.blessed);
            writer.WriteString(value.crafter);
        }

        public static UOClone.Server.WorldItemAddMsg Read_UOClone_Server_WorldItemAddMsg(NetworkReader reader)
        {
            // Wraps one WorldItemData with no count prefix, so the payload is byte for byte one
            // element of a SectorItemsMsg items array.
            return new UOClone.Server.WorldItemAddMsg
            {
                item = Read_UOClone_Server_WorldItemData(reader)
            };
        }

        public static void Write_UOClone_Server_WorldItemAddMsg(NetworkWriter writer, UOClone.Server.WorldItemAddMsg value)
        {
            // Calls the element writer directly instead of WriteArray, so no count is emitted.
            Write_UOClone_Server_WorldItemData(writer, value.item);
        }

        public static UOClone.Server.WorldItemRemoveMsg Read_UOClone_Server_WorldItemRemoveMsg(NetworkReader reader)
        {
            // A single serial removal, in variable-length form.
            return new UOClone.Server.WorldItemRemoveMsg
            {
                serial = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_WorldItemRemoveMsg(NetworkWriter writer, UOClone.Server.WorldItemRemoveMsg value)
        {
            writer.WriteVarUInt(value.serial);
        }

        public static UOClone.Server.WorldItemsRemoveMsg Read_UOClone_Server_WorldItemsRemoveMsg(NetworkReader reader)
        {
            // A batch removal: a count followed by serials, each decoded through the
            // variable-length uint reader slot.
            return new UOClone.Server.WorldItemsRemoveMsg
            {
                serials = Read_uint_Array(reader)
            };
        }

        public static uint[] Read_uint_Array(NetworkReader reader)
        {
            // The element reader is whatever Reader<uint>.read holds, which InitReadWriters sets
            // to ReadVarUInt.
            return reader.ReadArray<uint>();
        }

        public static void Write_UOClone_Server_WorldItemsRemoveMsg(NetworkWriter writer, UOClone.Server.WorldItemsRemoveMsg value)
        {
            // Writes only the serials array.
            Write_uint_Array(writer, value.serials);
        }

        public static void Write_uint_Array(NetworkWriter writer, uint[] value)
        {
            // Each serial goes through Writer<uint>.write, the variable-length uint writer, after
            // the count.
            writer.WriteArray(value);
        }

        public static UOClone.Server.OpenContainerMsg Read_UOClone_Server_OpenContainerMsg(NetworkReader reader)
        {
            // Opening a container sends only its serial.
            return new UOClone.Server.OpenContainerMsg
            {
                serial = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_OpenContainerMsg(NetworkWriter writer, UOClone.Server.OpenContainerMsg value)
        {
            writer.WriteVarUInt(value.serial);
        }

        public static UOClone.Server.CloseContainerMsg Read_UOClone_Server_CloseContainerMsg(NetworkReader reader)
        {
            // Same single-serial layout as OpenContainerMsg. The message type alone distinguishes
            // close from open.
            return new UOClone.Server.CloseContainerMsg
            {
                serial = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_CloseContainerMsg(NetworkWriter writer, UOClone.Server.CloseContainerMsg value)
        {
            writer.WriteVarUInt(value.serial);
        }

        public static UOClone.Server.ContainerContentsMsg Read_UOClone_Server_ContainerContentsMsg(NetworkReader reader)
        {
            // Eight fields: two serials, a graphic, a name and three flags, then the item array.
            // parentSerial precedes serial on the wire, so swapping the two on one side would
            // exchange them without any error.
            return new UOClone.Server.ContainerContentsMsg
            {
                parentSerial = reader.ReadVarUInt(),
                serial = reader.ReadVarUInt(),
                graphic = reader.ReadUShort(),
                name = reader.ReadString(),
                isCorpse = reader.ReadBool(),
                hasLootRights = reader.ReadBool(),
                isOwn = reader.ReadBool(),
                items = Read_UOClone_Server_ContainerItemData_Array(reader)
            };
        }

        public static UOClone.Server.ContainerItemData[] Read_UOClone_Server_ContainerItemData_Array(NetworkReader reader)
        {
            // Reads a count, then each ContainerItemData through its registered element reader.
            return reader.ReadArray<UOClone.Server.ContainerItemData>();
        }

        public static UOClone.Server.ContainerItemData Read_UOClone_Server_ContainerItemData(NetworkReader reader)
        {
            // Eleven fields per item. cx and cy are unsigned 16-bit values, so positions inside a
            // container cannot be negative. Unlike WorldItemData there is no z, notoriety or
            // corpse state.
            return new UOClone.Server.ContainerItemData
            {
                serial = reader.ReadVarUInt(),
                graphic = reader.ReadUShort(),
                amount = reader.ReadUShort(),
                hue = reader.ReadUShort(),
                cx = reader.ReadUShort(),
                cy = reader.ReadUShort(),
                isContainer = reader.ReadBool(),
                name = reader.ReadString(),
                exceptional = reader.ReadBool(),
                blessed = reader.ReadBool(),
                crafter = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_ContainerContentsMsg(NetworkWriter writer, UOClone.Server.ContainerContentsMsg value)
        {
            // The header fields are written in the reader's order before the item array.
            writer.WriteVarUInt(value.parentSerial);
            writer.WriteVarUInt(value.serial);
            writer.WriteUShort(value.graphic);
            writer.WriteString(value.name);
            writer.WriteBool(value.isCorpse);
            writer.WriteBool(value.hasLootRights);
            writer.WriteBool(value.isOwn);
            // The item array goes last, so the reader finishes every header field before it sees
            // the count.
            Write_UOClone_Server_ContainerItemData_Array(writer, value.items);
        }

        public static void Write_UOClone_Server_ContainerItemData_Array(NetworkWriter writer, UOClone.Server.ContainerItemData[] value)
        {
            // A count followed by each element through the ContainerItemData writer. TradeStateMsg
            // reuses this same method for both of its lists.
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_ContainerItemData(NetworkWriter writer, UOClone.Server.ContainerItemData value)
        {
            // The serial is variable-length, then five fixed ushorts, then isContainer before the
            // name. The trailing exceptional, blessed and crafter follow the same order as in
            // WorldItemData.
            writer.WriteVarUInt(value.serial);
            writer.WriteUShort(value.graphic);
            writer.WriteUShort(value.amount);
            writer.WriteUShort(value.hue);
            writer.WriteUShort(value.cx);
            writer.WriteUShort(value.cy);
            writer.WriteBool(value.isContainer);
            writer.WriteString(value.name);
            writer.WriteBool(value.exceptional);
            writer.WriteBool(value.blessed);
            writer.WriteString(value.crafter);
        }

        public static UOClone.Server.MoveItemMsg Read_UOClone_Server_MoveItemMsg(NetworkReader reader)
        {
            // Six fields: two variable-length serials, three fixed ushorts for position and
            // amount, and a bool last. amount is a ushort, capping a single move at 65,535.
            return new UOClone.Server.MoveItemMsg
            {
                serial = reader.ReadVarUInt(),
                containerSerial = reader.ReadVarUInt(),
                cx = reader.ReadUShort(),
                cy = reader.ReadUShort(),
                amount = reader.ReadUShort(),
                intoContainer = reader.ReadBool()
            };
        }

        public static void Write_UOClone_Server_MoveItemMsg(NetworkWriter writer, UOClone.Server.MoveItemMsg value)
        {
            // Written in reader order. The bool goes last, after the amount.
            writer.WriteVarUInt(value.serial);
            writer.WriteVarUInt(value.containerSerial);
            writer.WriteUShort(value.cx);
            writer.WriteUShort(value.cy);
            writer.WriteUShort(value.amount);
            writer.WriteBool(value.intoContainer);
        }

        public static UOClone.Server.DropItemAtMsg Read_UOClone_Server_DropItemAtMsg(NetworkReader reader)
        {
            // The serial, two variable-length coordinates, a ushort amount and a bool. No z
            // coordinate is sent.
            return new UOClone.Server.DropItemAtMsg
            {
                serial = reader.ReadVarUInt(),
                x = reader.ReadVarInt(),
                y = reader.ReadVarInt(),
                amount = reader.ReadUShort(),
                destroyBlessed = reader.ReadBool()
            };
        }

        public static void Write_UOClone_Server_DropItemAtMsg(NetworkWriter writer, UOClone.Server.DropItemAtMsg value)
        {
            // x and y are written as variable-length ints, so negative or large map coordinates
            // are both representable.
            writer.WriteVarUInt(value.serial);
            writer.WriteVarInt(value.x);
            writer.WriteVarInt(value.y);
            writer.WriteUShort(value.amount);
            writer.WriteBool(value.destroyBlessed);
        }

        public static UOClone.Server.TradeRequestMsg Read_UOClone_Server_TradeRequestMsg(NetworkReader reader)
        {
            // A trade request names its target by a variable-length net id only.
            return new UOClone.Server.TradeRequestMsg
            {
                targetNetId = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_TradeRequestMsg(NetworkWriter writer, UOClone.Server.TradeRequestMsg value)
        {
            writer.WriteVarUInt(value.targetNetId);
        }

        public static UOClone.Server.TradeOfferMsg Read_UOClone_Server_TradeOfferMsg(NetworkReader reader)
        {
            // Offering an item into a trade sends only its serial.
            return new UOClone.Server.TradeOfferMsg
            {
                serial = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_TradeOfferMsg(NetworkWriter writer, UOClone.Server.TradeOfferMsg value)
        {
            writer.WriteVarUInt(value.serial);
        }

        public static UOClone.Server.TradeRetractMsg Read_UOClone_Server_TradeRetractMsg(NetworkReader reader)
        {
            // Retracting uses the same one-serial layout as an offer.
            return new UOClone.Server.TradeRetractMsg
            {
                serial = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_TradeRetractMsg(NetworkWriter writer, UOClone.Server.TradeRetractMsg value)
        {
            writer.WriteVarUInt(value.serial);
        }

        public static UOClone.Server.TradeAcceptMsg Read_UOClone_Server_TradeAcceptMsg(NetworkReader reader)
        {
            // The accept message is a single bool.
            return new UOClone.Server.TradeAcceptMsg
            {
                accepted = reader.ReadBool()
            };
        }

        public static void Write_UOClone_Server_TradeAcceptMsg(NetworkWriter writer, UOClone.Server.TradeAcceptMsg value)
        {
            writer.WriteBool(value.accepted);
        }

        public static UOClone.Server.TradeCancelMsg Read_UOClone_Server_TradeCancelMsg(NetworkReader reader)
        {
            // TradeCancelMsg has no fields and reads nothing.
            return new UOClone.Server.TradeCancelMsg();
        }

        public static void Write_UOClone_Server_TradeCancelMsg(NetworkWriter writer, UOClone.Server.TradeCancelMsg value)
        {
        }

        public static UOClone.Server.TradeStateMsg Read_UOClone_Server_TradeStateMsg(NetworkReader reader)
        {
            // Both offers reuse the ContainerItemData array encoding, one full array after the
            // other. mine is decoded completely, count and all elements, before theirs begins.
            return new UOClone.Server.TradeStateMsg
            {
                active = reader.ReadBool(),
                partnerName = reader.ReadString(),
                myAccept = reader.ReadBool(),
                theirAccept = reader.ReadBool(),
                mine = Read_UOClone_Server_ContainerItemData_Array(reader),
                theirs = Read_UOClone_Server_ContainerItemData_Array(reader)
            };
        }

        public static void Write_UOClone_Server_TradeStateMsg(NetworkWriter writer, UOClone.Server.TradeStateMsg value)
        {
            // The flags and the partner name precede the two item lists, in the reader's order.
            writer.WriteBool(value.active);
            writer.WriteString(value.partnerName);
            writer.WriteBool(value.myAccept);
            writer.WriteBool(value.theirAccept);
            // mine is written before theirs. Swapping the two calls on one side would make each
            // party see the other's items as their own.
            Write_UOClone_Server_ContainerItemData_Array(writer, value.mine);
            Write_UOClone_Server_ContainerItemData_Array(writer, value.theirs);
        }

        public static UOClone.Server.CashCheckConfirmMsg Read_UOClone_Server_CashCheckConfirmMsg(NetworkReader reader)
        {
            // A serial followed by a text string.
            return new UOClone.Server.CashCheckConfirmMsg
            {
                serial = reader.ReadVarUInt(),
                text = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_CashCheckConfirmMsg(NetworkWriter writer, UOClone.Server.CashCheckConfirmMsg value)
        {
            // Serial first, then text, matching the reader.
            writer.WriteVarUInt(value.serial);
            writer.WriteString(value.text);
        }

        public static UOClone.Server.CashCheckMsg Read_UOClone_Server_CashCheckMsg(NetworkReader reader)
        {
            // Only the serial travels in this message.
            return new UOClone.Server.CashCheckMsg
            {
                serial = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_CashCheckMsg(NetworkWriter writer, UOClone.Server.CashCheckMsg value)
        {
            writer.WriteVarUInt(value.serial);
        }

        public static UOClone.Server.SnoopMsg Read_UOClone_Server_SnoopMsg(NetworkReader reader)
        {
            // Snooping names its target by net id alone.
            return new UOClone.Server.SnoopMsg
            {
                targetNetId = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_SnoopMsg(NetworkWriter writer, UOClone.Server.SnoopMsg value)
        {
            writer.WriteVarUInt(value.targetNetId);
        }

        public static UOClone.Server.EquipItemMsg Read_UOClone_Server_EquipItemMsg(NetworkReader reader)
        {
            // Equipping an item sends only its serial.
            return new UOClone.Server.EquipItemMsg
            {
                serial = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_EquipItemMsg(NetworkWriter writer, UOClone.Server.EquipItemMsg value)
        {
            writer.WriteVarUInt(value.serial);
        }

        public static UOClone.Server.UseItemMsg Read_UOClone_Server_UseItemMsg(NetworkReader reader)
        {
            // Using an item has the same one-serial layout as equipping it.
            return new UOClone.Server.UseItemMsg
            {
                serial = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_UseItemMsg(NetworkWriter writer, UOClone.Server.UseItemMsg value)
        {
            writer.WriteVarUInt(value.serial);
        }

        public static UOClone.Server.UnequipItemMsg Read_UOClone_Server_UnequipItemMsg(NetworkReader reader)
        {
            // Unequipping is addressed by a single layer byte rather than by an item serial, so
            // layers range from 0 to 255.
            return new UOClone.Server.UnequipItemMsg
            {
                layer = reader.ReadByte()
            };
        }

        public static void Write_UOClone_Server_UnequipItemMsg(NetworkWriter writer, UOClone.Server.UnequipItemMsg value)
        {
            writer.WriteByte(value.layer);
        }

        public static UOClone.Server.CharacterSheetMsg Read_UOClone_Server_CharacterSheetMsg(NetworkReader reader)
        {
            // Fifteen fields: a name, eleven variable-length ints, the equipment and skill arrays,
            // and accessLevel last. accessLevel can be read only after both arrays have been
            // consumed, so any mismatch in either element encoding corrupts it.
            return new UOClone.Server.CharacterSheetMsg
            {
                name = reader.ReadString(),
                str = reader.ReadVarInt(),
                dex = reader.ReadVarInt(),
                intel = reader.ReadVarInt(),
                hits = reader.ReadVarInt(),
                hitsMax = reader.ReadVarInt(),
                stam = reader.ReadVarInt(),
                stamMax = reader.ReadVarInt(),
                mana = reader.ReadVarInt(),
                manaMax = reader.ReadVarInt(),
                weight = reader.ReadVarInt(),
                weightMax = reader.ReadVarInt(),
                equipment = Read_UOClone_Server_EquippedItemData_Array(reader),
                skills = Read_UOClone_Server_SkillData_Array(reader),
                accessLevel = reader.ReadByte()
            };
        }

        public static UOClone.Server.EquippedItemData[] Read_UOClone_Server_EquippedItemData_Array(NetworkReader reader)
        {
            // Reads the equipment count, then each element through the EquippedItemData reader.
            return reader.ReadArray<UOClone.Server.EquippedItemData>();
        }

        public static UOClone.Server.EquippedItemData Read_UOClone_Server_EquippedItemData(NetworkReader reader)
        {
            // Eight fields per equipped item. layer is a byte between the hue and the name, and
            // the last three fields match the order used in the world and container item structs.
            return new UOClone.Server.EquippedItemData
            {
                serial = reader.ReadVarUInt(),
                graphic = reader.ReadUShort(),
                hue = reader.ReadUShort(),
                layer = reader.ReadByte(),
                name = reader.ReadString(),
                exceptional = reader.ReadBool(),
                blessed = reader.ReadBool(),
                crafter = reader.ReadString()
            };
        }

        public static UOClone.Server.SkillData[] Read_UOClone_Server_SkillData_Array(NetworkReader reader)
        {
            // Reads the skill count, then each SkillData element.
            return reader.ReadArray<UOClone.Server.SkillData>();
        }

        public static UOClone.Server.SkillData Read_UOClone_Server_SkillData(NetworkReader reader)
        {
            // Each skill entry is a fixed six bytes: an id byte, a four-byte float value and a
            // lock byte. A sheet with 3 skills therefore spends 18 bytes on elements, plus the
            // count.
            return new UOClone.Server.SkillData
            {
                skill = reader.ReadByte(),
                value = reader.ReadFloat(),
                skillLock = reader.ReadByte()
            };
        }

        public static void Write_UOClone_Server_CharacterSheetMsg(NetworkWriter writer, UOClone.Server.CharacterSheetMsg value)
        {
            // The eleven ints run from str to weightMax in the reader's order. Each one is a
            // separate variable-length field.
            writer.WriteString(value.name);
            writer.WriteVarInt(value.str);
            writer.WriteVarInt(value.dex);
            writer.WriteVarInt(value.intel);
            writer.WriteVarInt(value.hits);
            writer.WriteVarInt(value.hitsMax);
            writer.WriteVarInt(value.stam);
            writer.WriteVarInt(value.stamMax);
            writer.WriteVarInt(value.mana);
            writer.WriteVarInt(value.manaMax);
            writer.WriteVarInt(value.weight);
            writer.WriteVarInt(value.weightMax);
            // Equipment is written before skills. The reader's initializer lists them in the same
            // order.
            Write_UOClone_Server_EquippedItemData_Array(writer, value.equipment);
            Write_UOClone_Server_SkillData_Array(writer, value.skills);
            // accessLevel is written last as a single byte, after both arrays.
            writer.WriteByte(value.accessLevel);
        }

        public static void Write_UOClone_Server_EquippedItemData_Array(NetworkWriter writer, UOClone.Server.EquippedItemData[] value)
        {
            // A count followed by each equipped item through the element writer.
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_EquippedItemData(NetworkWriter writer, UOClone.Server.EquippedItemData value)
        {
            // The serial is variable-length, then graphic and hue as ushorts, then the layer byte.
            writer.WriteVarUInt(value.serial);
            writer.WriteUShort(value.graphic);
            writer.WriteUShort(value.hue);
            writer.WriteByte(value.layer);
            writer.WriteString(value.name);
            writer.WriteBool(value.exceptional);
            writer.WriteBool(value.blessed);
            writer.WriteString(value.crafter);
        }

        public static void Write_UOClone_Server_SkillData_Array(NetworkWriter writer, UOClone.Server.SkillData[] value)
        {
            // A count followed by each six-byte skill entry.
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_SkillData(NetworkWriter writer, UOClone.Server.SkillData value)
        {
            // Id byte, float value, lock byte, in the same order as the reader.
            writer.WriteByte(value.skill);
            writer.WriteFloat(value.value);
            writer.WriteByte(value.skillLock);
        }

        public static UOClone.Server.PickUpRequestMsg Read_UOClone_Server_PickUpRequestMsg(NetworkReader reader)
        {
            // A pick-up request carries only the item serial.
            return new UOClone.Server.PickUpRequestMsg
            {
                serial = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_PickUpRequestMsg(NetworkWriter writer, UOClone.Server.PickUpRequestMsg value)
        {
            writer.WriteVarUInt(value.serial);
        }

        public static UOClone.Server.StowItemMsg Read_UOClone_Server_StowItemMsg(NetworkReader reader)
        {
            // The serial followed by a ushort amount, capped at 65,535.
            return new UOClone.Server.StowItemMsg
            {
                serial = reader.ReadVarUInt(),
                amount = reader.ReadUShort()
            };
        }

        public static void Write_UOClone_Server_StowItemMsg(NetworkWriter writer, UOClone.Server.StowItemMsg value)
        {
            // Serial first, then the fixed two-byte amount.
            writer.WriteVarUInt(value.serial);
            writer.WriteUShort(value.amount);
        }

        public static UOClone.Server.CastSpellMsg Read_UOClone_Server_CastSpellMsg(NetworkReader reader)
        {
            // A spell is chosen by a single byte, so spell ids range from 0 to 255.
            return new UOClone.Server.CastSpellMsg
            {
                spell = reader.ReadByte()
            };
        }

        public static void Write_UOClone_Server_CastSpellMsg(NetworkWriter writer, UOClone.Server.CastSpellMsg value)
        {
            writer.WriteByte(value.spell);
        }

        public static UOClone.Server.SpellTargetMsg Read_UOClone_Server_SpellTargetMsg(NetworkReader reader)
        {
            // Five fields: two variable-length ids, a bool and two tile ints. Every field is
            // present even when hasTile is false, so the layout is fixed and the receiver decides
            // which values apply.
            return new UOClone.Server.SpellTargetMsg
            {
                targetNetId = reader.ReadVarUInt(),
                itemSerial = reader.ReadVarUInt(),
                hasTile = reader.ReadBool(),
                tileX = reader.ReadVarInt(),
                tileY = reader.ReadVarInt()
            };
        }

        public static void Write_UOClone_Server_SpellTargetMsg(NetworkWriter writer, UOClone.Server.SpellTargetMsg value)
        {
            // All five fields are written on every call, including the tile coordinates.
            writer.WriteVarUInt(value.targetNetId);
            writer.WriteVarUInt(value.itemSerial);
            writer.WriteBool(value.hasTile);
            writer.WriteVarInt(value.tileX);
            writer.WriteVarInt(value.tileY);
        }

        public static UOClone.Server.UseSkillMsg Read_UOClone_Server_UseSkillMsg(NetworkReader reader)
        {
            // A skill use is a single skill byte.
            return new UOClone.Server.UseSkillMsg
            {
                skill = reader.ReadByte()
            };
        }

        public static void Write_UOClone_Server_UseSkillMsg(NetworkWriter writer, UOClone.Server.UseSkillMsg value)
        {
            writer.WriteByte(value.skill);
        }

        public static UOClone.Server.SetSkillLockMsg Read_UOClone_Server_SetSkillLockMsg(NetworkReader reader)
        {
            // Two bytes: the skill id, then its lock state.
            return new UOClone.Server.SetSkillLockMsg
            {
                skill = reader.ReadByte(),
                state = reader.ReadByte()
            };
        }

        public static void Write_UOClone_Server_SetSkillLockMsg(NetworkWriter writer, UOClone.Server.SetSkillLockMsg value)
        {
            // The skill byte is written before the state byte.
            writer.WriteByte(value.skill);
            writer.WriteByte(value.state);
        }

        public static UOClone.Server.StuckRequestMsg Read_UOClone_Server_StuckRequestMsg(NetworkReader reader)
        {
            // StuckRequestMsg carries nothing and reads nothing.
            return new UOClone.Server.StuckRequestMsg();
        }

        public static void Write_UOClone_Server_StuckRequestMsg(NetworkWriter writer, UOClone.Server.StuckRequestMsg value)
        {
        }

        public static UOClone.Server.WarpToSpawnMsg Read_UOClone_Server_WarpToSpawnMsg(NetworkReader reader)
        {
            // WarpToSpawnMsg is fieldless, like StuckRequestMsg.
            return new UOClone.Server.WarpToSpawnMsg();
        }

        public static void Write_UOClone_Server_WarpToSpawnMsg(NetworkWriter writer, UOClone.Server.WarpToSpawnMsg value)
        {
        }

        public static UOClone.Server.BuffBarMsg Read_UOClone_Server_BuffBarMsg(NetworkReader reader)
        {
            // The buff bar message is one array of buff entries.
            return new UOClone.Server.BuffBarMsg
            {
                buffs = Read_UOClone_Server_BuffData_Array(reader)
            };
        }

        public static UOClone.Server.BuffData[] Read_UOClone_Server_BuffData_Array(NetworkReader reader)
        {
            // Reads the buff count, then each BuffData element.
            return reader.ReadArray<UOClone.Server.BuffData>();
        }

        public static UOClone.Server.BuffData Read_UOClone_Server_BuffData(NetworkReader reader)
        {
            // Each buff is an effect byte, a float duration and a name string, in that order.
            return new UOClone.Server.BuffData
            {
                effect = reader.ReadByte(),
                seconds = reader.ReadFloat(),
                name = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_BuffBarMsg(NetworkWriter writer, UOClone.Server.BuffBarMsg value)
        {
            // Writes only the buff array.
            Write_UOClone_Server_BuffData_Array(writer, value.buffs);
        }

        public static void Write_UOClone_Server_BuffData_Array(NetworkWriter writer, UOClone.Server.BuffData[] value)
        {
            // A count followed by each buff through the BuffData element writer.
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_BuffData(NetworkWriter writer, UOClone.Server.BuffData value)
        {
            // Effect byte, then seconds as a float, then the name, matching the reader.
            writer.WriteByte(value.effect);
            writer.WriteFloat(value.seconds);
            writer.WriteString(value.name);
        }

        public static UOClone.Server.MountMsg Read_UOClone_Server_MountMsg(NetworkReader reader)
        {
            // Mounting names the target by net id.
            return new UOClone.Server.MountMsg
            {
                targetNetId = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_MountMsg(NetworkWriter writer, UOClone.Server.MountMsg value)
        {
            writer.WriteVarUInt(value.targetNetId);
        }

        public static UOClone.Server.DismountMsg Read_UOClone_Server_DismountMsg(NetworkReader reader)
        {
            // DismountMsg has no fields.
            return new UOClone.Server.DismountMsg();
        }

        public static void Write_UOClone_Server_DismountMsg(NetworkWriter writer, UOClone.Server.DismountMsg value)
        {
        }

        public static UOClone.Server.CraftContainerPickMsg Read_UOClone_Server_CraftContainerPickMsg(NetworkReader reader)
        {
            // The tool serial, a slot byte and a clear flag.
            return new UOClone.Server.CraftContainerPickMsg
            {
                toolSerial = reader.ReadVarUInt(),
                slot = reader.ReadByte(),
                clear = reader.ReadBool()
            };
        }

        public static void Write_UOClone_Server_CraftContainerPickMsg(NetworkWriter writer, UOClone.Server.CraftContainerPickMsg value)
        {
            // Written in reader order: serial, slot, flag.
            writer.WriteVarUInt(value.toolSerial);
            writer.WriteByte(value.slot);
            writer.WriteBool(value.clear);
        }

        public static UOClone.Server.CraftContainerMsg Read_UOClone_Server_CraftContainerMsg(NetworkReader reader)
        {
            // Begins with the same toolSerial and slot as the pick message, followed by a serial,
            // a graphic and a name.
            return new UOClone.Server.CraftContainerMsg
            {
                toolSerial = reader.ReadVarUInt(),
                slot = reader.ReadByte(),
                serial = reader.ReadVarUInt(),
                graphic = reader.ReadUShort(),
                name = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_CraftContainerMsg(NetworkWriter writer, UOClone.Server.CraftContainerMsg value)
        {
            // The tool serial and slot come first, then the container serial, the ushort graphic
            // and the name.
            writer.WriteVarUInt(value.toolSerial);
            writer.WriteByte(value.slot);
            writer.WriteVarUInt(value.serial);
            writer.WriteUShort(value.graphic);
            writer.WriteString(value.name);
        }

        public static UOClone.Server.CraftResultMsg Read_UOClone_Server_CraftResultMsg(NetworkReader reader)
        {
            // Two bools, then two variable-length ints.
            return new UOClone.Server.CraftResultMsg
            {
                ok = reader.ReadBool(),
                exceptional = reader.ReadBool(),
                spent = reader.ReadVarInt(),
                returned = reader.ReadVarInt()
            };
        }

        public static void Write_UOClone_Server_CraftResultMsg(NetworkWriter writer, UOClone.Server.CraftResultMsg value)
        {
            // ok is written before exceptional. Both are bools, so swapping them would decode
            // without error but with the meanings exchanged.
            writer.WriteBool(value.ok);
            writer.WriteBool(value.exceptional);
            writer.WriteVarInt(value.spent);
            writer.WriteVarInt(value.returned);
        }

        public static UOClone.Server.CraftMenuMsg Read_UOClone_Server_CraftMenuMsg(NetworkReader reader)
        {
            // A float skill value, a bool, the tool serial and the title, then the entry array
            // last.
            return new UOClone.Server.CraftMenuMsg
            {
                playerSkill = reader.ReadFloat(),
                refresh = reader.ReadBool(),
                toolSerial = reader.ReadVarUInt(),
                title = reader.ReadString(),
                entries = Read_UOClone_Server_CraftEntryData_Array(reader)
            };
        }

        public static UOClone.Server.CraftEntryData[] Read_UOClone_Server_CraftEntryData_Array(NetworkReader reader)
        {
            // Reads the entry count, then each CraftEntryData through its element reader.
            return reader.ReadArray<UOClone.Server.CraftEntryData>();
        }

        public static UOClone.Server.CraftEntryData Read_UOClone_Server_CraftEntryData(NetworkReader reader)
        {
            // Thirteen fields, with strings, floats, bools, a ushort and an int interleaved.
            // Reading any one with the wrong helper, such as minSkill as a variable-length int,
            // would shift every later field. materials and secondSkill are plain strings, not
            // arrays.
            return new UOClone.Server.CraftEntryData
            {
                name = reader.ReadString(),
                minSkill = reader.ReadFloat(),
                canMake = reader.ReadBool(),
                category = reader.ReadString(),
                output = reader.ReadUShort(),
                materials = reader.ReadString(),
                success = reader.ReadFloat(),
                exceptional = reader.ReadFloat(),
                secondSkill = reader.ReadString(),
                secondMin = reader.ReadFloat(),
                secondOk = reader.ReadBool(),
                held = reader.ReadVarInt(),
                recycle = reader.ReadBool()
            };
        }

        public static void Write_UOClone_Server_CraftMenuMsg(NetworkWriter writer, UOClone.Server.CraftMenuMsg value)
        {
            // The header scalars are written in the reader's order before the entries.
            writer.WriteFloat(value.playerSkill);
            writer.WriteBool(value.refresh);
            writer.WriteVarUInt(value.toolSerial);
            writer.WriteString(value.title);
            // The entries go last, so the title string is fully read before the count.
            Write_UOClone_Server_CraftEntryData_Array(writer, value.entries);
        }

        public static void Write_UOClone_Server_CraftEntryData_Array(NetworkWriter writer, UOClone.Server.CraftEntryData[] value)
        {
            // A count followed by each entry through the CraftEntryData writer.
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_CraftEntryData(NetworkWriter writer, UOClone.Server.CraftEntryData value)
        {
            // The writes follow the reader's thirteen fields exactly. output is the only ushort
            // and held the only int.
            writer.WriteString(value.name);
            writer.WriteFloat(value.minSkill);
            writer.WriteBool(value.canMake);
            writer.WriteString(value.category);
            writer.WriteUShort(value.output);
            writer.WriteString(value.materials);
            writer.WriteFloat(value.success);
            writer.WriteFloat(value.exceptional);
            writer.WriteString(value.secondSkill);
            writer.WriteFloat(value.secondMin);
            writer.WriteBool(value.secondOk);
            writer.WriteVarInt(value.held);
            writer.WriteBool(value.recycle);
        }

        public static UOClone.Server.CraftRequestMsg Read_UOClone_Server_CraftRequestMsg(NetworkReader reader)
        {
            // The tool serial and an index byte. Only entries 0 to 255 of a menu can be addressed
            // through this message.
            return new UOClone.Server.CraftRequestMsg
            {
                toolSerial = reader.ReadVarUInt(),
                index = reader.ReadByte()
            };
        }

        public static void Write_UOClone_Server_CraftRequestMsg(NetworkWriter writer, UOClone.Server.CraftRequestMsg value)
        {
            // Serial first, then the one-byte index.
            writer.WriteVarUInt(value.toolSerial);
            writer.WriteByte(value.index);
        }

        public static UOClone.Server.CancelTargetMsg Read_UOClone_Server_CancelTargetMsg(NetworkReader reader)
        {
            // CancelTargetMsg carries no fields.
            return new UOClone.Server.CancelTargetMsg();
        }

        public static void Write_UOClone_Server_CancelTargetMsg(NetworkWriter writer, UOClone.Server.CancelTargetMsg value)
        {
        }

        public static UOClone.Server.UseLastMsg Read_UOClone_Server_UseLastMsg(NetworkReader reader)
        {
            // UseLastMsg has no payload.
            return new UOClone.Server.UseLastMsg();
        }

        public static void Write_UOClone_Server_UseLastMsg(NetworkWriter writer, UOClone.Server.UseLastMsg value)
        {
        }

        public static UOClone.Server.AutoStackMsg Read_UOClone_Server_AutoStackMsg(NetworkReader reader)
        {
            // Auto-stacking sends only a serial.
            return new UOClone.Server.AutoStackMsg
            {
                serial = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_AutoStackMsg(NetworkWriter writer, UOClone.Server.AutoStackMsg value)
        {
            writer.WriteVarUInt(value.serial);
        }

        public static UOClone.Server.PoolStacksMsg Read_UOClone_Server_PoolStacksMsg(NetworkReader reader)
        {
            // Same single-serial layout as AutoStackMsg. The type alone tells the two apart.
            return new UOClone.Server.PoolStacksMsg
            {
                serial = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_PoolStacksMsg(NetworkWriter writer, UOClone.Server.PoolStacksMsg value)
        {
            writer.WriteVarUInt(value.serial);
        }

        public static UOClone.Server.CastBarMsg Read_UOClone_Server_CastBarMsg(NetworkReader reader)
        {
            // A bool, a float duration and a spell name string.
            return new UOClone.Server.CastBarMsg
            {
                active = reader.ReadBool(),
                seconds = reader.ReadFloat(),
                spellName = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_CastBarMsg(NetworkWriter writer, UOClone.Server.CastBarMsg value)
        {
            // active, seconds and spellName in the reader's order.
            writer.WriteBool(value.active);
            writer.WriteFloat(value.seconds);
            writer.WriteString(value.spellName);
        }

        public static UOClone.Server.SpellEffectMsg Read_UOClone_Server_SpellEffectMsg(NetworkReader reader)
        {
            // Nine fields: graphic and sound are ushorts with a kind byte between them, then six
            // variable-length coordinates, three for the source and three for the destination.
            return new UOClone.Server.SpellEffectMsg
            {
                graphic = reader.ReadUShort(),
                kind = reader.ReadByte(),
                sound = reader.ReadUShort(),
                fromX = reader.ReadVarInt(),
                fromY = reader.ReadVarInt(),
                fromZ = reader.ReadVarInt(),
                toX = reader.ReadVarInt(),
                toY = reader.ReadVarInt(),
                toZ = reader.ReadVarInt()
            };
        }

        public static void Write_UOClone_Server_SpellEffectMsg(NetworkWriter writer, UOClone.Server.SpellEffectMsg value)
        {
            // The three header fields come before the coordinates, with kind placed between
            // graphic and sound.
            writer.WriteUShort(value.graphic);
            writer.WriteByte(value.kind);
            writer.WriteUShort(value.sound);
            // The from coordinates are written before the to coordinates, each set in x, y, z
            // order.
            writer.WriteVarInt(value.fromX);
            writer.WriteVarInt(value.fromY);
            writer.WriteVarInt(value.fromZ);
            writer.WriteVarInt(value.toX);
            writer.WriteVarInt(value.toY);
            writer.WriteVarInt(value.toZ);
        }

        public static UOClone.Server.WorldSoundMsg Read_UOClone_Server_WorldSoundMsg(NetworkReader reader)
        {
            // A sound id as a ushort and two variable-length coordinates. No z is sent.
            return new UOClone.Server.WorldSoundMsg
            {
                sound = reader.ReadUShort(),
                x = reader.ReadVarInt(),
                y = reader.ReadVarInt()
            };
        }

        public static void Write_UOClone_Server_WorldSoundMsg(NetworkWriter writer, UOClone.Server.WorldSoundMsg value)
        {
            // The sound is written first, then x and y.
            writer.WriteUShort(value.sound);
            writer.WriteVarInt(value.x);
            writer.WriteVarInt(value.y);
        }

        public static UOClone.Server.TargetCursorMsg Read_UOClone_Server_TargetCursorMsg(NetworkReader reader)
        {
            // A bool, a spell name, a second bool and a context byte.
            return new UOClone.Server.TargetCursorMsg
            {
                active = reader.ReadBool(),
                spellName = reader.ReadString(),
                harmful = reader.ReadBool(),
                context = reader.ReadByte()
            };
        }

        public static void Write_UOClone_Server_TargetCursorMsg(NetworkWriter writer, UOClone.Server.TargetCursorMsg value)
        {
            // Written in reader order. The two bools are separated by the string, which keeps
            // their positions unambiguous.
            writer.WriteBool(value.active);
            writer.WriteString(value.spellName);
            writer.WriteBool(value.harmful);
            writer.WriteByte(value.context);
        }

        public static UOClone.Server.SetCastOptionsMsg Read_UOClone_Server_SetCastOptionsMsg(NetworkReader reader)
        {
            // A single option flag.
            return new UOClone.Server.SetCastOptionsMsg
            {
                moveCancelsCast = reader.ReadBool()
            };
        }

        public static void Write_UOClone_Server_SetCastOptionsMsg(NetworkWriter writer, UOClone.Server.SetCastOptionsMsg value)
        {
            writer.WriteBool(value.moveCancelsCast);
        }

        public static UOClone.Server.SpellbookMsg Read_UOClone_Server_SpellbookMsg(NetworkReader reader)
        {
            // spells is read as a size-prefixed byte array rather than through ReadArray, so each
            // spell id occupies exactly one byte.
            return new UOClone.Server.SpellbookMsg
            {
                hasBook = reader.ReadBool(),
                spells = reader.ReadBytesAndSize()
            };
        }

        public static void Write_UOClone_Server_SpellbookMsg(NetworkWriter writer, UOClone.Server.SpellbookMsg value)
        {
            // hasBook goes first. The spell bytes follow with their size prefix.
            writer.WriteBool(value.hasBook);
            writer.WriteBytesAndSize(value.spells);
        }

        public static UOClone.Server.OpenShopMsg Read_UOClone_Server_OpenShopMsg(NetworkReader reader)
        {
            // Opening a shop sends the vendor's net id.
            return new UOClone.Server.OpenShopMsg
            {
                vendorNetId = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_OpenShopMsg(NetworkWriter writer, UOClone.Server.OpenShopMsg value)
        {
            writer.WriteVarUInt(value.vendorNetId);
        }

        public static UOClone.Server.ShopContentsMsg Read_UOClone_Server_ShopContentsMsg(NetworkReader reader)
        {
            // The vendor id, name, gold, restock time and the goods array last.
            return new UOClone.Server.ShopContentsMsg
            {
                vendorNetId = reader.ReadVarUInt(),
                vendorName = reader.ReadString(),
                gold = reader.ReadVarInt(),
                restockSeconds = reader.ReadVarInt(),
                goods = Read_UOClone_Server_VendorGoodData_Array(reader)
            };
        }

        public static UOClone.Server.VendorGoodData[] Read_UOClone_Server_VendorGoodData_Array(NetworkReader reader)
        {
            // Reads the goods count, then each VendorGoodData.
            return reader.ReadArray<UOClone.Server.VendorGoodData>();
        }

        public static UOClone.Server.VendorGoodData Read_UOClone_Server_VendorGoodData(NetworkReader reader)
        {
            // A ushort graphic, a name string, then three variable-length ints for price,
            // availability and buyback.
            return new UOClone.Server.VendorGoodData
            {
                graphic = reader.ReadUShort(),
                name = reader.ReadString(),
                price = reader.ReadVarInt(),
                available = reader.ReadVarInt(),
                buyback = reader.ReadVarInt()
            };
        }

        public static void Write_UOClone_Server_ShopContentsMsg(NetworkWriter writer, UOClone.Server.ShopContentsMsg value)
        {
            // The header fields come first, then the goods, matching the reader.
            writer.WriteVarUInt(value.vendorNetId);
            writer.WriteString(value.vendorName);
            writer.WriteVarInt(value.gold);
            writer.WriteVarInt(value.restockSeconds);
            Write_UOClone_Server_VendorGoodData_Array(writer, value.goods);
        }

        public static void Write_UOClone_Server_VendorGoodData_Array(NetworkWriter writer, UOClone.Server.VendorGoodData[] value)
        {
            // A count followed by each good through the VendorGoodData element writer.
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_VendorGoodData(NetworkWriter writer, UOClone.Server.VendorGoodData value)
        {
            // Graphic, name, price, available, buyback, in the reader's order.
            writer.WriteUShort(value.graphic);
            writer.WriteString(value.name);
            writer.WriteVarInt(value.price);
            writer.WriteVarInt(value.available);
            writer.WriteVarInt(value.buyback);
        }

        public static UOClone.Server.BuyItemMsg Read_UOClone_Server_BuyItemMsg(NetworkReader reader)
        {
            // A vendor id followed by a variable-length index and quantity. Unlike
            // CraftRequestMsg's byte index, this index is not capped at 255.
            return new UOClone.Server.BuyItemMsg
            {
                vendorNetId = reader.ReadVarUInt(),
                index = reader.ReadVarInt(),
                quantity = reader.ReadVarInt()
            };
        }

        public static void Write_UOClone_Server_BuyItemMsg(NetworkWriter writer, UOClone.Server.BuyItemMsg value)
        {
            // The id, index and quantity are written in the order the reader expects.
            writer.WriteVarUInt(value.vendorNetId);
            writer.WriteVarInt(value.index);
            writer.WriteVarInt(value.quantity);
        }

        public static UOClone.Server.SellItemsMsg Read_UOClone_Server_SellItemsMsg(NetworkReader reader)
        {
            // The vendor id, then an array of sell lines.
            return new UOClone.Server.SellItemsMsg
            {
                vendorNetId = reader.ReadVarUInt(),
                lines = Read_UOClone_Server_SellLineData_Array(reader)
            };
        }

        public static UOClone.Server.SellLineData[] Read_UOClone_Server_SellLineData_Array(NetworkReader reader)
        {
            // Reads the line count, then each SellLineData element.
            return reader.ReadArray<UOClone.Server.SellLineData>();
        }

        public static UOClone.Server.SellLineData Read_UOClone_Server_SellLineData(NetworkReader reader)
        {
            // A serial and a ushort quantity. Sell quantities cap at 65,535 on the wire, whereas
            // BuyItemMsg.quantity is an int.
            return new UOClone.Server.SellLineData
            {
                serial = reader.ReadVarUInt(),
                quantity = reader.ReadUShort()
            };
        }

        public static void Write_UOClone_Server_SellItemsMsg(NetworkWriter writer, UOClone.Server.SellItemsMsg value)
        {
            // The id is written before the lines.
            writer.WriteVarUInt(value.vendorNetId);
            Write_UOClone_Server_SellLineData_Array(writer, value.lines);
        }

        public static void Write_UOClone_Server_SellLineData_Array(NetworkWriter writer, UOClone.Server.SellLineData[] value)
        {
            // A count followed by each sell line.
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_SellLineData(NetworkWriter writer, UOClone.Server.SellLineData value)
        {
            // The serial is variable-length, then the fixed two-byte quantity.
            writer.WriteVarUInt(value.serial);
            writer.WriteUShort(value.quantity);
        }

        public static UOClone.Server.DevCommandMsg Read_UOClone_Server_DevCommandMsg(NetworkReader reader)
        {
            // A dev command is a single text string.
            return new UOClone.Server.DevCommandMsg
            {
                text = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_DevCommandMsg(NetworkWriter writer, UOClone.Server.DevCommandMsg value)
        {
            writer.WriteString(value.text);
        }

        public static UOClone.Server.DevReplyMsg Read_UOClone_Server_DevReplyMsg(NetworkReader reader)
        {
            // The dev reply has the same one-string layout as the command.
            return new UOClone.Server.DevReplyMsg
            {
                text = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_DevReplyMsg(NetworkWriter writer, UOClone.Server.DevReplyMsg value)
        {
            writer.WriteString(value.text);
        }

        public static UOClone.Server.GameMessageMsg Read_UOClone_Server_GameMessageMsg(NetworkReader reader)
        {
            // text, channel byte, speaker string.
            return new UOClone.Server.GameMessageMsg
            {
                text = reader.ReadString(),
                channel = reader.ReadByte(),
                speaker = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_GameMessageMsg(NetworkWriter writer, UOClone.Server.GameMessageMsg value)
        {
            // The text is written before the channel and the speaker, matching the reader.
            writer.WriteString(value.text);
            writer.WriteByte(value.channel);
            writer.WriteString(value.speaker);
        }

        public static UOClone.Server.PetOrderMsg Read_UOClone_Server_PetOrderMsg(NetworkReader reader)
        {
            // A follower net id and an order byte.
            return new UOClone.Server.PetOrderMsg
            {
                followerNetId = reader.ReadVarUInt(),
                order = reader.ReadByte()
            };
        }

        public static void Write_UOClone_Server_PetOrderMsg(NetworkWriter writer, UOClone.Server.PetOrderMsg value)
        {
            // The id comes first, then the order byte.
            writer.WriteVarUInt(value.followerNetId);
            writer.WriteByte(value.order);
        }

        public static UOClone.Server.ChatSayMsg Read_UOClone_Server_ChatSayMsg(NetworkReader reader)
        {
            // ChatSayMsg is one text string.
            return new UOClone.Server.ChatSayMsg
            {
                text = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_ChatSayMsg(NetworkWriter writer, UOClone.Server.ChatSayMsg value)
        {
            writer.WriteString(value.text);
        }

        public static UOClone.Server.ChatLineMsg Read_UOClone_Server_ChatLineMsg(NetworkReader reader)
        {
            // Carries the same channel, speaker and text as GameMessageMsg but in a different
            // order, with channel first and speakerNetId added, so the two readers cannot stand in
            // for each other.
            return new UOClone.Server.ChatLineMsg
            {
                channel = reader.ReadByte(),
                speaker = reader.ReadString(),
                text = reader.ReadString(),
                speakerNetId = reader.ReadVarUInt()
            };
        }

        public static void Write_UOClone_Server_ChatLineMsg(NetworkWriter writer, UOClone.Server.ChatLineMsg value)
        {
            // channel, speaker, text, then the speaker's net id, in reader order.
            writer.WriteByte(value.channel);
            writer.WriteString(value.speaker);
            writer.WriteString(value.text);
            writer.WriteVarUInt(value.speakerNetId);
        }

        public static UOClone.Server.ItemActionFailedMsg Read_UOClone_Server_ItemActionFailedMsg(NetworkReader reader)
        {
            // A serial and a reason byte.
            return new UOClone.Server.ItemActionFailedMsg
            {
                serial = reader.ReadVarUInt(),
                reason = reader.ReadByte()
            };
        }

        public static void Write_UOClone_Server_ItemActionFailedMsg(NetworkWriter writer, UOClone.Server.ItemActionFailedMsg value)
        {
            // Serial first, then the reason byte.
            writer.WriteVarUInt(value.serial);
            writer.WriteByte(value.reason);
        }

        public static UOClone.Server.AdminSpawnerViewMsg Read_UOClone_Server_AdminSpawnerViewMsg(NetworkReader reader)
        {
            // A single on/off flag.
            return new UOClone.Server.AdminSpawnerViewMsg
            {
                on = reader.ReadBool()
            };
        }

        public static void Write_UOClone_Server_AdminSpawnerViewMsg(NetworkWriter writer, UOClone.Server.AdminSpawnerViewMsg value)
        {
            writer.WriteBool(value.on);
        }

        public static UOClone.Server.AdminSpawnerListMsg Read_UOClone_Server_AdminSpawnerListMsg(NetworkReader reader)
        {
            // A bool, a result string and the spawner array last.
            return new UOClone.Server.AdminSpawnerListMsg
            {
                viewOn = reader.ReadBool(),
                result = reader.ReadString(),
                spawners = Read_UOClone_Server_AdminSpawnerData_Array(reader)
            };
        }

        public static UOClone.Server.AdminSpawnerData[] Read_UOClone_Server_AdminSpawnerData_Array(NetworkReader reader)
        {
            // Reads the spawner count, then each AdminSpawnerData.
            return reader.ReadArray<UOClone.Server.AdminSpawnerData>();
        }

        public static UOClone.Server.AdminSpawnerData Read_UOClone_Server_AdminSpawnerData(NetworkReader reader)
        {
            // Eight fields: a variable-length long id, three ints, a template string, a float, a
            // bool and a second float. alive sits between the two floats, so their order must
            // match exactly.
            return new UOClone.Server.AdminSpawnerData
            {
                id = reader.ReadVarLong(),
                x = reader.ReadVarInt(),
                y = reader.ReadVarInt(),
                z = reader.ReadVarInt(),
                template = reader.ReadString(),
                respawnSeconds = reader.ReadFloat(),
                alive = reader.ReadBool(),
                respawnIn = reader.ReadFloat()
            };
        }

        public static void Write_UOClone_Server_AdminSpawnerListMsg(NetworkWriter writer, UOClone.Server.AdminSpawnerListMsg value)
        {
            // viewOn and result are written before the spawner array.
            writer.WriteBool(value.viewOn);
            writer.WriteString(value.result);
            Write_UOClone_Server_AdminSpawnerData_Array(writer, value.spawners);
        }

        public static void Write_UOClone_Server_AdminSpawnerData_Array(NetworkWriter writer, UOClone.Server.AdminSpawnerData[] value)
        {
            // A count followed by each spawner through the element writer.
            writer.WriteArray(value);
        }

        public static void Write_UOClone_Server_AdminSpawnerData(NetworkWriter writer, UOClone.Server.AdminSpawnerData value)
        {
            // Written in reader order, from the long id to respawnIn.
            writer.WriteVarLong(value.id);
            writer.WriteVarInt(value.x);
            writer.WriteVarInt(value.y);
            writer.WriteVarInt(value.z);
            writer.WriteString(value.template);
            writer.WriteFloat(value.respawnSeconds);
            writer.WriteBool(value.alive);
            writer.WriteFloat(value.respawnIn);
        }

        public static UOClone.Server.AdminSpawnerOpMsg Read_UOClone_Server_AdminSpawnerOpMsg(NetworkReader reader)
        {
            // A leading op byte, then the same first six fields as AdminSpawnerData, in the same
            // order. It stops at respawnSeconds; alive and respawnIn are not part of it.
            return new UOClone.Server.AdminSpawnerOpMsg
            {
                op = reader.ReadByte(),
                id = reader.ReadVarLong(),
                x = reader.ReadVarInt(),
                y = reader.ReadVarInt(),
                z = reader.ReadVarInt(),
                template = reader.ReadString(),
                respawnSeconds = reader.ReadFloat()
            };
        }

        public static void Write_UOClone_Server_AdminSpawnerOpMsg(NetworkWriter writer, UOClone.Server.AdminSpawnerOpMsg value)
        {
            // The op byte is written before the id. The rest follows the AdminSpawnerData order up
            // to respawnSeconds.
            writer.WriteByte(value.op);
            writer.WriteVarLong(value.id);
            writer.WriteVarInt(value.x);
            writer.WriteVarInt(value.y);
            writer.WriteVarInt(value.z);
            writer.WriteString(value.template);
            writer.WriteFloat(value.respawnSeconds);
        }

        public static UOClone.Server.UOAuthenticator.AuthRequestMessage Read_UOClone_Server_UOAuthenticator_AuthRequestMessage(NetworkReader reader)
        {
            // Two strings, account first and password second.
            return new UOClone.Server.UOAuthenticator.AuthRequestMessage
            {
                account = reader.ReadString(),
                password = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_UOAuthenticator_AuthRequestMessage(NetworkWriter writer, UOClone.Server.UOAuthenticator.AuthRequestMessage value)
        {
            // The account is written before the password, matching the reader's order.
            writer.WriteString(value.account);
            writer.WriteString(value.password);
        }

        public static UOClone.Server.UOAuthenticator.AuthResponseMessage Read_UOClone_Server_UOAuthenticator_AuthResponseMessage(NetworkReader reader)
        {
            // A bool result followed by a message string.
            return new UOClone.Server.UOAuthenticator.AuthResponseMessage
            {
                ok = reader.ReadBool(),
                message = reader.ReadString()
            };
        }

        public static void Write_UOClone_Server_UOAuthenticator_AuthResponseMessage(NetworkWriter writer, UOClone.Server.UOAuthenticator.AuthResponseMessage value)
        {
            // ok is written first, then the message text.
            writer.WriteBool(value.ok);
            writer.WriteString(value.message);
        }
    }
}

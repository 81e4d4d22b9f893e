// Stands in for the host game's Zorro.Core library (Singleton<T>, Optionable<T>) and its
// Zorro.Core.Serizalization binary serializer (the namespace is spelled so). Written from the
// callers in src/Runtime only.
using System;
using System.IO;
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>One live instance per type, set in Awake and cleared in OnDestroy.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; protected set; }

        protected virtual void Awake() { Instance = (T)this; }

        protected virtual void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }

        /// <summary>Stand-in only: forgets the instance (test reset).</summary>
        public static void ClearInstance() { Instance = null; }
    }

    /// <summary>A value that may be absent.</summary>
    public struct Optionable<T>
    {
        public bool IsSome;
        public T Value;

        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };
        public bool IsNone => !IsSome;
    }
}

namespace Zorro.Core.Serizalization
{
    /// <summary>Writes little-endian values into a byte buffer.</summary>
    public sealed class BinarySerializer
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public BinarySerializer() { writer = new BinaryWriter(stream); }

        public void WriteByte(byte value) => writer.Write(value);
        public void WriteBool(bool value) => writer.Write(value);
        public void WriteUshort(ushort value) => writer.Write(value);
        public void WriteInt(int value) => writer.Write(value);
        public void WriteGuid(Guid value) => writer.Write(value.ToByteArray());

        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    /// <summary>Reads what BinarySerializer wrote.</summary>
    public sealed class BinaryDeserializer
    {
        private readonly BinaryReader reader;

        public BinaryDeserializer(byte[] bytes) { reader = new BinaryReader(new MemoryStream(bytes ?? Array.Empty<byte>())); }

        public byte ReadByte() => reader.ReadByte();
        public bool ReadBool() => reader.ReadBoolean();
        public ushort ReadUshort() => reader.ReadUInt16();
        public int ReadInt() => reader.ReadInt32();
        public Guid ReadGuid() => new Guid(reader.ReadBytes(16));
    }

    /// <summary>
    /// A value that writes itself to bytes. ToManagedArray is looked up by name with reflection,
    /// so it must stay the only method of that name.
    /// </summary>
    public interface IBinarySerializable
    {
        void Serialize(BinarySerializer serializer);
        void Deserialize(BinaryDeserializer deserializer);

        public static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            BinarySerializer serializer = new BinarySerializer();
            value.Serialize(serializer);
            return serializer.ToArray();
        }

        public static T FromManagedArray<T>(byte[] bytes) where T : IBinarySerializable, new()
        {
            T value = new T();
            value.Deserialize(new BinaryDeserializer(bytes));
            return value;
        }
    }
}

// Stand-in for Netcode for GameObjects' serialization (INetworkSerializable, BufferSerializer, IReaderWriter): a small working byte writer/reader.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary>Marker: the struct is sent as its raw bytes.</summary>
    public interface INetworkSerializeByMemcpy
    {
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        FastBufferReader GetFastBufferReader();
        FastBufferWriter GetFastBufferWriter();

        void SerializeValue(ref byte value);
        void SerializeValue(ref sbyte value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref short value);
        void SerializeValue(ref ushort value);
        void SerializeValue(ref int value);
        void SerializeValue(ref uint value);
        void SerializeValue(ref long value);
        void SerializeValue(ref ulong value);
        void SerializeValue(ref float value);
        void SerializeValue(ref double value);
        void SerializeValue(ref char value);
        void SerializeValue(ref string value, bool oneByteChars = false);
        void SerializeValue(ref Vector2 value);
        void SerializeValue(ref Vector3 value);
        void SerializeValue(ref Vector4 value);
        void SerializeValue(ref Quaternion value);
        void SerializeValue(ref Color value);
        void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new();
    }

    /// <summary>Passes each value to the reader or the writer; one method serves both directions.</summary>
    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private TReaderWriter m_Implementation;

        public BufferSerializer(TReaderWriter implementation)
        {
            m_Implementation = implementation;
        }

        public bool IsReader => m_Implementation.IsReader;
        public bool IsWriter => m_Implementation.IsWriter;

        public FastBufferReader GetFastBufferReader() => m_Implementation.GetFastBufferReader();
        public FastBufferWriter GetFastBufferWriter() => m_Implementation.GetFastBufferWriter();

        public void SerializeValue(ref byte value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref sbyte value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref bool value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref short value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref ushort value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref int value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref uint value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref long value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref ulong value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref float value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref double value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref char value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref string value, bool oneByteChars = false) => m_Implementation.SerializeValue(ref value, oneByteChars);
        public void SerializeValue(ref Vector2 value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref Vector3 value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref Vector4 value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref Quaternion value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref Color value) => m_Implementation.SerializeValue(ref value);
        /// <summary>
        /// In this stub, generic SerializeValue takes only INetworkSerializable types, and no
        /// serializer here reads INetworkSerializeByMemcpy; in Netcode, further SerializeValue
        /// overloads also take unmanaged structs, enums, arrays and INetworkSerializeByMemcpy
        /// structs.
        /// </summary>
        public void SerializeValue<T>(ref T value) where T : INetworkSerializable, new() => m_Implementation.SerializeNetworkSerializable(ref value);
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => m_Implementation.SerializeNetworkSerializable(ref value);
    }

    public sealed class BufferSerializerWriter : IReaderWriter
    {
        private readonly FastBufferWriter m_Writer;

        public BufferSerializerWriter(FastBufferWriter writer)
        {
            m_Writer = writer;
        }

        public bool IsReader => false;
        public bool IsWriter => true;
        public FastBufferReader GetFastBufferReader() => throw new InvalidOperationException("Cannot retrieve a FastBufferReader from a serializer where IsReader = false");
        public FastBufferWriter GetFastBufferWriter() => m_Writer;

        public void SerializeValue(ref byte value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref sbyte value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref bool value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref short value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref ushort value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref int value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref uint value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref long value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref ulong value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref float value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref double value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref char value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref string value, bool oneByteChars = false) => m_Writer.WriteValueSafe(value, oneByteChars);
        public void SerializeValue(ref Vector2 value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref Vector3 value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref Vector4 value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref Quaternion value) => m_Writer.WriteValueSafe(value);
        public void SerializeValue(ref Color value) => m_Writer.WriteValueSafe(value);
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => m_Writer.WriteNetworkSerializable(value);
    }

    public sealed class BufferSerializerReader : IReaderWriter
    {
        private readonly FastBufferReader m_Reader;

        public BufferSerializerReader(FastBufferReader reader)
        {
            m_Reader = reader;
        }

        public bool IsReader => true;
        public bool IsWriter => false;
        public FastBufferReader GetFastBufferReader() => m_Reader;
        public FastBufferWriter GetFastBufferWriter() => throw new InvalidOperationException("Cannot retrieve a FastBufferWriter from a serializer where IsWriter = false");

        public void SerializeValue(ref byte value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref sbyte value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref bool value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref short value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref ushort value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref int value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref uint value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref long value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref ulong value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref float value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref double value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref char value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref string value, bool oneByteChars = false) => m_Reader.ReadValueSafe(out value, oneByteChars);
        public void SerializeValue(ref Vector2 value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref Vector3 value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref Vector4 value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref Quaternion value) => m_Reader.ReadValueSafe(out value);
        public void SerializeValue(ref Color value) => m_Reader.ReadValueSafe(out value);
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => m_Reader.ReadNetworkSerializable(out value);
    }
}

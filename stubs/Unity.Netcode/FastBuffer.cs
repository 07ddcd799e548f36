// Stand-in for Unity.Netcode.FastBufferWriter / FastBufferReader (Netcode for GameObjects): little-endian byte buffers on the managed heap.
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        private sealed class Buffer
        {
            public readonly List<byte> Bytes = new List<byte>();
            public int MaxSize;
        }

        private readonly Buffer m_Buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            m_Buffer = new Buffer { MaxSize = maxSize < size ? size : maxSize };
        }

        public bool IsInitialized => m_Buffer != null;
        public int Length => m_Buffer.Bytes.Count;
        /// <summary>
        /// Always equal to Length, since this stub only appends and offers no Seek on the writer;
        /// the real writer keeps a separate position that can sit before the end of what was
        /// written.
        /// </summary>
        public int Position => m_Buffer.Bytes.Count;

        public byte[] ToArray() => m_Buffer.Bytes.ToArray();

        /// <summary>
        /// Frees nothing and leaves IsInitialized true, because the bytes live in a managed list;
        /// the real writer releases its native buffer here and may not be used afterward.
        /// </summary>
        public void Dispose() { }

        private void Put(byte[] bytes)
        {
            if (m_Buffer.MaxSize >= 0 && m_Buffer.Bytes.Count + bytes.Length > m_Buffer.MaxSize)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            m_Buffer.Bytes.AddRange(bytes);
        }

        public void WriteValueSafe(byte value) => Put(new[] { value });
        public void WriteValueSafe(sbyte value) => Put(new[] { unchecked((byte)value) });
        public void WriteValueSafe(bool value) => Put(new[] { value ? (byte)1 : (byte)0 });
        public void WriteValueSafe(short value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(ushort value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(int value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(uint value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(long value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(ulong value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(float value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(double value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(char value) => Put(BitConverter.GetBytes(value));

        public void WriteValueSafe(string value, bool oneByteChars = false)
        {
            // A null string is written as an empty one, a length of 0 and no characters; the real
            // writer reads the string's Length and throws on null.
            value ??= string.Empty;
            WriteValueSafe((uint)value.Length);
            if (oneByteChars)
            {
                var bytes = new byte[value.Length];
                for (int i = 0; i < value.Length; i++)
                {
                    bytes[i] = unchecked((byte)value[i]);
                }
                Put(bytes);
            }
            else
            {
                Put(Encoding.Unicode.GetBytes(value));
            }
        }

        public void WriteValueSafe(Vector2 value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
        }

        public void WriteValueSafe(Vector3 value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
        }

        public void WriteValueSafe(Vector4 value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
            WriteValueSafe(value.w);
        }

        public void WriteValueSafe(Quaternion value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
            WriteValueSafe(value.w);
        }

        public void WriteValueSafe(Color value)
        {
            WriteValueSafe(value.r);
            WriteValueSafe(value.g);
            WriteValueSafe(value.b);
            WriteValueSafe(value.a);
        }

        public void WriteNetworkSerializable<T>(in T value) where T : INetworkSerializable
        {
            T copy = value;
            copy.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private sealed class Buffer
        {
            public byte[] Bytes;
            public int Position;
            public int End;
        }

        private readonly Buffer m_Buffer;

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset)
        {
        }

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            buffer ??= Array.Empty<byte>();
            int end = length < 0 ? buffer.Length : Math.Min(buffer.Length, offset + length);
            // The array is kept as given, not copied, whatever the allocator, and Position and
            // Length count from the start of the array: offset 4 and length 10 give Position 4 and
            // Length 14. The real reader copies that range unless given Allocator.None and counts
            // from the start of the range.
            m_Buffer = new Buffer { Bytes = buffer, Position = offset, End = end };
        }

        public bool IsInitialized => m_Buffer != null;
        public int Length => m_Buffer.End;
        public int Position => m_Buffer.Position;

        public void Seek(int where) => m_Buffer.Position = Math.Max(0, Math.Min(where, m_Buffer.End));

        public byte[] ToArray()
        {
            var copy = new byte[m_Buffer.End];
            Array.Copy(m_Buffer.Bytes, copy, m_Buffer.End);
            return copy;
        }

        /// <summary>
        /// Does nothing, like the writer's Dispose; the real reader releases its buffer here.
        /// </summary>
        public void Dispose() { }

        private int Take(int count)
        {
            if (m_Buffer.Position + count > m_Buffer.End)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            int start = m_Buffer.Position;
            m_Buffer.Position += count;
            return start;
        }

        public void ReadValueSafe(out byte value) => value = m_Buffer.Bytes[Take(1)];
        public void ReadValueSafe(out sbyte value) => value = unchecked((sbyte)m_Buffer.Bytes[Take(1)]);
        public void ReadValueSafe(out bool value) => value = m_Buffer.Bytes[Take(1)] != 0;
        public void ReadValueSafe(out short value) => value = BitConverter.ToInt16(m_Buffer.Bytes, Take(2));
        public void ReadValueSafe(out ushort value) => value = BitConverter.ToUInt16(m_Buffer.Bytes, Take(2));
        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(m_Buffer.Bytes, Take(4));
        public void ReadValueSafe(out uint value) => value = BitConverter.ToUInt32(m_Buffer.Bytes, Take(4));
        public void ReadValueSafe(out long value) => value = BitConverter.ToInt64(m_Buffer.Bytes, Take(8));
        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(m_Buffer.Bytes, Take(8));
        public void ReadValueSafe(out float value) => value = BitConverter.ToSingle(m_Buffer.Bytes, Take(4));
        public void ReadValueSafe(out double value) => value = BitConverter.ToDouble(m_Buffer.Bytes, Take(8));
        public void ReadValueSafe(out char value) => value = BitConverter.ToChar(m_Buffer.Bytes, Take(2));

        public void ReadValueSafe(out string value, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            if (oneByteChars)
            {
                int start = Take((int)length);
                var chars = new char[length];
                for (int i = 0; i < chars.Length; i++)
                {
                    chars[i] = (char)m_Buffer.Bytes[start + i];
                }
                value = new string(chars);
            }
            else
            {
                int start = Take((int)length * 2);
                value = Encoding.Unicode.GetString(m_Buffer.Bytes, start, (int)length * 2);
            }
        }

        public void ReadValueSafe(out Vector2 value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            value = new Vector2(x, y);
        }

        public void ReadValueSafe(out Vector3 value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            ReadValueSafe(out float z);
            value = new Vector3(x, y, z);
        }

        public void ReadValueSafe(out Vector4 value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            ReadValueSafe(out float z);
            ReadValueSafe(out float w);
            value = new Vector4(x, y, z, w);
        }

        public void ReadValueSafe(out Quaternion value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            ReadValueSafe(out float z);
            ReadValueSafe(out float w);
            value = new Quaternion(x, y, z, w);
        }

        public void ReadValueSafe(out Color value)
        {
            ReadValueSafe(out float r);
            ReadValueSafe(out float g);
            ReadValueSafe(out float b);
            ReadValueSafe(out float a);
            value = new Color(r, g, b, a);
        }

        public void ReadNetworkSerializable<T>(out T value) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }
    }
}

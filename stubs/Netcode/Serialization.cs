// Stand-in for Netcode's serialization contract: INetworkSerializable, BufferSerializer<T> and
// IReaderWriter, writing values to and reading them back from a plain byte buffer.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
    }

    /// <summary>Writes to a growing buffer (IsWriter) or reads from given bytes (IsReader).</summary>
    public sealed class BufferReaderWriter : IReaderWriter
    {
        private readonly MemoryStream _stream;

        private BufferReaderWriter(MemoryStream stream, bool reader)
        {
            _stream = stream;
            IsReader = reader;
        }

        public bool IsReader { get; }
        public bool IsWriter => !IsReader;
        public byte[] ToArray() => _stream.ToArray();

        public static BufferSerializer<BufferReaderWriter> Writer() => new(new BufferReaderWriter(new MemoryStream(), false));
        public static BufferSerializer<BufferReaderWriter> Reader(byte[] bytes) => new(new BufferReaderWriter(new MemoryStream(bytes, false), true));

        internal void Bytes(Span<byte> bytes)
        {
            if (IsWriter) _stream.Write(bytes);
            else if (_stream.Read(bytes) != bytes.Length) throw new OverflowException("Reading past the end of the buffer");
        }
    }

    public struct FastBufferWriter
    {
        public struct ForPrimitives { }
        public struct ForEnums { }
        public struct ForNetworkSerializable { }
    }

    public sealed class BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter _impl;

        public BufferSerializer(TReaderWriter implementation) { _impl = implementation; }

        public TReaderWriter Implementation => _impl;
        public bool IsReader => _impl.IsReader;
        public bool IsWriter => _impl.IsWriter;

        private void Raw<T>(ref T value) where T : unmanaged
        {
            if (_impl is not BufferReaderWriter rw) throw new NotSupportedException($"{typeof(TReaderWriter).Name} cannot serialize values");
            rw.Bytes(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
        }

        private void Length(ref int length, bool present)
        {
            if (IsWriter) length = present ? length : -1;
            Raw(ref length);
        }

        public void SerializeValue<T>(ref T value, FastBufferWriter.ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => Raw(ref value);

        public void SerializeValue<T>(ref T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum => Raw(ref value);

        public void SerializeValue<T>(ref T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            if (IsReader) value = new T();
            value.NetworkSerialize(this);
        }

        public void SerializeValue<T>(ref T[] value, FastBufferWriter.ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            int n = value?.Length ?? 0;
            Length(ref n, value != null);
            if (IsReader) value = n < 0 ? null : new T[n];
            for (int i = 0; i < n; i++) Raw(ref value[i]);
        }

        /// <summary>
        /// oneByteChars is ignored in this stub, so every string is written as a length followed by
        /// its UTF-8 bytes, whereas Netcode's serializer writes one byte per character when it is
        /// true.
        /// </summary>
        public void SerializeValue(ref string s, bool oneByteChars = false)
        {
            var bytes = IsWriter && s != null ? Encoding.UTF8.GetBytes(s) : null;
            int n = bytes?.Length ?? 0;
            Length(ref n, s != null);
            if (n < 0) { s = null; return; }
            bytes ??= new byte[n];
            ((BufferReaderWriter)(object)_impl).Bytes(bytes);
            if (IsReader) s = Encoding.UTF8.GetString(bytes);
        }

        public void SerializeValue(ref Vector2 value) => Raw(ref value);
        public void SerializeValue(ref Vector3 value) => Raw(ref value);
        public void SerializeValue(ref Vector2Int value) => Raw(ref value);
        public void SerializeValue(ref Vector3Int value) => Raw(ref value);
        public void SerializeValue(ref Quaternion value) => Raw(ref value);
        public void SerializeValue(ref Color value) => Raw(ref value);
    }
}

// Stand-in for the Windows Runtime types of Windows.Foundation, Windows.Storage.Streams and
// Windows.Security.Cryptography that the program calls (see README.md): the real names and
// shapes, called members only.
using System;
using System.Collections.Generic;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public enum ByteOrder { LittleEndian, BigEndian }

    /// <summary>The bytes behind an IBuffer.</summary>
    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal ByteBuffer(byte[] bytes) { Bytes = bytes; }
        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataWriter
    {
        private List<byte> bytes = new List<byte>();

        /// <summary>Big-endian unless set, as on Windows.</summary>
        public ByteOrder ByteOrder { get; set; } = ByteOrder.BigEndian;

        public void WriteByte(byte value) => bytes.Add(value);

        public void WriteBoolean(bool value) => bytes.Add(value ? (byte)1 : (byte)0);

        public void WriteUInt16(ushort value)
        {
            byte high = (byte)(value >> 8), low = (byte)value;
            bytes.AddRange(ByteOrder == ByteOrder.BigEndian ? new[] { high, low } : new[] { low, high });
        }

        /// <summary>Hands the written bytes on; the writer starts empty again.</summary>
        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(bytes.ToArray());
            bytes = new List<byte>();
            return buffer;
        }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes) { this.bytes = bytes; }

        /// <summary>
        /// Only buffers made by these stubs can be read here, because any other IBuffer throws
        /// InvalidCastException at the cast. Windows reads any IBuffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((ByteBuffer)buffer).Bytes);

        public uint UnconsumedBufferLength => (uint)(bytes.Length - position);

        public byte ReadByte()
        {
            if (position >= bytes.Length)
                throw new InvalidOperationException("The buffer holds no more bytes.");
            return bytes[position++];
        }

        public void ReadBytes(byte[] value)
        {
            if (value.Length > UnconsumedBufferLength)
                throw new InvalidOperationException("The buffer holds fewer bytes than asked for.");
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }

        public void Dispose() { }
    }
}

namespace Windows.Security.Cryptography
{
    using Windows.Storage.Streams;

    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value) => new ByteBuffer((byte[])value.Clone());
    }
}

// Stand-in for the Carbon engine's binary streams: written from their callers.
using System.IO;
using System.Text;

namespace Carbon.Core.IO.Streams
{
    public sealed class BinaryStreamWriter
    {
        readonly Stream mStream;
        readonly bool mLittleEndian;
        readonly byte[] mScratch = new byte[8];

        public BinaryStreamWriter(Stream stream, bool littleEndian)
        {
            mStream = stream;
            mLittleEndian = littleEndian;
        }

        public int DataLength => (int)mStream.Position;

        public void Truncate()
        {
            mStream.Position = 0;
        }

        public void WriteByte(byte value)
        {
            mStream.WriteByte(value);
        }

        public void WriteUInt16(ushort value)
        {
            Put(value, 2);
        }

        public void WriteInt32(int value)
        {
            Put((uint)value, 4);
        }

        public void WriteUInt64(ulong value)
        {
            Put(value, 8);
        }

        // Length first (-1 for null), then UTF-8 bytes.
        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteInt32(-1);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteInt32(bytes.Length);
            mStream.Write(bytes, 0, bytes.Length);
        }

        void Put(ulong value, int size)
        {
            for (int i = 0; i < size; ++i)
                mScratch[mLittleEndian ? i : size - 1 - i] = (byte)(value >> (8 * i));
            mStream.Write(mScratch, 0, size);
        }
    }

    public sealed class BinaryStreamReader
    {
        Stream mStream;
        readonly bool mLittleEndian;
        readonly byte[] mScratch = new byte[8];

        public BinaryStreamReader(Stream stream, bool littleEndian)
        {
            mStream = stream;
            mLittleEndian = littleEndian;
        }

        public void ResetContents(byte[] data, int length)
        {
            mStream = new MemoryStream(data, 0, length, false);
        }

        public byte ReadByte()
        {
            return (byte)Get(1);
        }

        public ushort ReadUInt16()
        {
            return (ushort)Get(2);
        }

        public int ReadInt32()
        {
            return (int)(uint)Get(4);
        }

        public ulong ReadUInt64()
        {
            return Get(8);
        }

        public string ReadString()
        {
            int length = ReadInt32();
            if (length < 0)
                return null;
            if (length > mStream.Length - mStream.Position)
                throw new EndOfStreamException();
            byte[] bytes = new byte[length];
            mStream.ReadExactly(bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        ulong Get(int size)
        {
            mStream.ReadExactly(mScratch, 0, size);
            ulong value = 0;
            for (int i = 0; i < size; ++i)
                value |= (ulong)mScratch[mLittleEndian ? i : size - 1 - i] << (8 * i);
            return value;
        }
    }
}

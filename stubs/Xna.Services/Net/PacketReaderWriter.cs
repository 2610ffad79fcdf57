// Stand-in for XNA's PacketReader and PacketWriter (Microsoft.Xna.Framework.Net, not in MonoGame):
// a BinaryReader and a BinaryWriter over a reused memory buffer; a Color travels as its packed value.
using System.IO;

namespace Microsoft.Xna.Framework.Net
{
    public class PacketReader : BinaryReader
    {
        public PacketReader(int capacity)
            : base(new MemoryStream(capacity))
        {
        }

        public int Length
        {
            get { return (int)BaseStream.Length; }
        }

        public int Position
        {
            get { return (int)BaseStream.Position; }
        }

        public Color ReadColor()
        {
            return new Color(ReadUInt32());
        }

        /// <summary>
        /// Makes the packet the whole content of the reader, read from its start.
        /// </summary>
        internal void Reset(byte[] packet)
        {
            BaseStream.SetLength(0);
            BaseStream.Write(packet, 0, packet.Length);
            BaseStream.Position = 0;
        }
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter(int capacity)
            : base(new MemoryStream(capacity))
        {
        }

        public int Length
        {
            get { return (int)BaseStream.Length; }
        }

        public int Position
        {
            get { return (int)BaseStream.Position; }
            set { BaseStream.Position = value; }
        }

        public void Write(Color value)
        {
            Write(value.PackedValue);
        }

        /// <summary>
        /// Returns the written bytes and empties the writer, as XNA's SendData does.
        /// </summary>
        internal byte[] Take()
        {
            byte[] packet = ((MemoryStream)BaseStream).ToArray();
            BaseStream.SetLength(0);
            return packet;
        }
    }
}

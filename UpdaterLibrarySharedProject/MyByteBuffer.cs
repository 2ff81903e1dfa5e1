/*
 * Reads and writes a binary format over one caller-supplied stream, and both directions share the
 * stream's position. Multi-byte integers are BitConverter bytes reversed, which gives big-endian
 * order on a little-endian host. Tokens and ReadString carry a two-byte length and the string
 * writers a four-byte one, while the string readers take their count from the caller. ToString
 * formats the Buffer array, while ToArray and Save copy the live stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UpdaterLibrarySharedProject
{
    public class MyByteBuffer
    {
        /// <summary>
        /// Set only by the two-argument constructor; later writes change the stream, not this
        /// array.
        /// </summary>
        public byte[] Buffer { get; set; }
        public uint Length { get { return (uint)ms.Length; } }
        public uint Position { get { return (uint)ms.Position; } set { ms.Position = value; } }
        public uint Remaining { get { return this.Length - this.Position; } }
        public bool HasRemaining { get { return this.Position < this.Length; } }

        private Stream ms;
        private BinaryReader br;
        private BinaryWriter bw;

        /// <summary>
        /// Reads continue from where writes stopped, so Position must be reset to 0 before a frame
        /// that was just written can be read.
        /// </summary>
        public MyByteBuffer(Stream stream)
        {
            this.ms = stream;
            this.br = new BinaryReader(ms);
            this.bw = new BinaryWriter(ms);
        }
        public MyByteBuffer(Stream stream, byte[] buffer)
            : this(stream)
        {
            this.Buffer = buffer;
            ms.Write(buffer, 0, buffer.Length);
            // Rewinds after copying so the first read sees buffer[0].
            ms.Seek(0, SeekOrigin.Begin);
        }
        public byte[] ToArray()
        {
            return StreamToBytes(ms);
        }
        /// <summary>
        /// Copies from offset 0 and rewinds afterwards, so ToArray and Save leave Position at 0.
        /// </summary>
        public byte[] StreamToBytes(Stream stream)
        {
            byte[] bytes = new byte[stream.Length];
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(bytes, 0, bytes.Length);
            stream.Seek(0, SeekOrigin.Begin);
            return bytes;
        }
        public MyByteBuffer Write(byte value)
        {
            ms.WriteByte(value);
            return this;
        }
        public MyByteBuffer Write(Stream stream)
        {
            stream.CopyTo(ms);
            return this;
        }
        public MyByteBuffer Write(byte[] buffer, int offset, int count)
        {
            ms.Write(buffer, offset, count);
            return this;
        }
        public MyByteBuffer Write(byte[] buffer)
        {
            ms.Write(buffer, 0, buffer.Length);
            return this;
        }
        public MyByteBuffer wb(byte v)
        {
            return Write(v);
        }
        public MyByteBuffer wus(ushort v)
        {
            // Calls Write(UInt16), so two bytes are written.
            return Write(v);
        }
        public MyByteBuffer ReverseWrite(byte[] buffer)
        {
            // The argument array is reversed in place and stays that way after the call.
            Array.Reverse(buffer);
            this.Write(buffer);
            return this;
        }
        public MyByteBuffer Write(bool value)
        {
            // A bool converts to one byte, so true is written as 01.
            ReverseWrite(BitConverter.GetBytes(value));
            return this;
        }
        public MyByteBuffer Write(UInt16 value)
        {
            ReverseWrite(BitConverter.GetBytes(value));
            return this;
        }
        public MyByteBuffer Write(UInt32 value)
        {
            ReverseWrite(BitConverter.GetBytes(value));
            return this;
        }
        public MyByteBuffer Write(DateTime time)
        {
            // The epoch parses as unspecified kind and ToLocalTime treats it as UTC, so a local
            // time two hours after the epoch writes 7200.
            uint timeStamp = (uint)(time - DateTime.Parse("1970-1-1").ToLocalTime()).TotalSeconds;
            this.Write(timeStamp);
            return this;
        }
        public MyByteBuffer WriteToken(byte[] token)
        {
            // A null or zero-length token writes only 00 00.
            if (token != null && token.Length > 0)
            {
                this.Write((UInt16)token.Length);
                this.Write(token);
            }
            else
            {
                this.Write((ushort)0);
            }
            return this;
        }
        public MyByteBuffer WriteUTF8String(string str)
        {
            // Null, empty and whitespace-only text all write a zero length.
            if (string.IsNullOrWhiteSpace(str))
            {
                this.Write((uint)0);
                return this;
            }
            var bytes = Encoding.UTF8.GetBytes(str);
            int count = bytes.Length;
            this.Write((UInt32)count);
            this.Write(bytes);
            return this;
        }
        public MyByteBuffer WriteGB2312String(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                this.Write((uint)0);
                return this;
            }
            var bytes = Encoding.GetEncoding("GB2312").GetBytes(text);
            int count = bytes.Length;
            this.Write((uint)count);
            this.Write(bytes);
            return this;
        }
        public long ReadInt64()
        {
            // Reverses the eight bytes back to host order, so 00 00 00 00 00 00 00 05 reads as 5.
            byte[] bytes = br.ReadBytes(8);
            Array.Reverse(bytes);
            return BitConverter.ToInt64(bytes, 0);
        }
        public byte[] ReadKey(uint count = 16u)
        {
            return ReadBytes(count);
        }
        public byte ReadByte()
        {
            return br.ReadByte();
        }
        public byte[] ReadRemaining()
        {
            if (this.Remaining > 0)
            {
                return ReadBytes(this.Remaining);
            }
            else
            {
                return new byte[0];
            }
        }
        public byte[] ReadBytes(uint count)
        {
            // Only 0 reaches this branch because count is unsigned; near the end of the stream
            // BinaryReader may return fewer bytes.
            if (count <= 0)
            {
                return new byte[0];
            }
            return br.ReadBytes((int)count);
        }
        public bool ReadBool()
        {
            return ReadByte() != 0;
        }
        public UInt16 ReadUInt16()
        {
            // Unlike ReadUInt32 there is no empty check, so an exhausted stream makes ToUInt16
            // throw.
            byte[] bytes = br.ReadBytes(2);
            Array.Reverse(bytes);
            return BitConverter.ToUInt16(bytes, 0);
        }
        public UInt32 ReadUInt32()
        {
            byte[] bytes = br.ReadBytes(4);
            // Returns 0 when nothing is left to read.
            if (bytes.Length == 0) return 0;
            Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }
        public string ReadUTF8String(uint count)
        {
            if (count > 0)
            {
                byte[] bytes = ReadBytes(count);
                return Encoding.UTF8.GetString(bytes);
            }
            else
            {
                // A zero count yields null, which matches what the writers emit for blank text.
                return null;
            }
        }
        public string ReadGB2312String(uint count)
        {
            if (count > 0)
            {
                byte[] bytes = ReadBytes(count);
                return Encoding.GetEncoding("GB2312").GetString(bytes);
            }
            else
            {
                return null;
            }
        }
        public string ReadString()
        {
            // Reads a two-byte prefix, so it matches WriteToken-style framing, not the four-byte
            // prefix of WriteUTF8String.
            UInt16 count = ReadUInt16();
            byte[] bytes = ReadBytes(count);
            return Encoding.UTF8.GetString(bytes);
        }
        public byte[] ReadToken()
        {
            UInt16 count = ReadUInt16();
            if (count > 0)
            {
                return ReadBytes(count);
            }
            return new byte[0];
        }
        public DateTime ReadDateTime()
        {
            uint timeStamp = ReadUInt32();
            DateTime start = DateTime.Parse("1970-1-1");
            start = start.ToLocalTime();
            // Inverse of Write(DateTime): the seconds are added to the same local-time epoch.
            return start.AddSeconds(timeStamp);
        }
        public string ReadIP()
        {
            byte[] ips = br.ReadBytes(4);
            return String.Format("{0}.{1}.{2}.{3}", ips[0] & 0xff, ips[1] & 0xff, ips[2] & 0xff, ips[3] & 0xff);
        }
        public string ReadReverseIP()
        {
            byte[] ips = br.ReadBytes(4);
            return String.Format("{0}.{1}.{2}.{3}", ips[3] & 0xff, ips[2] & 0xff, ips[1] & 0xff, ips[0] & 0xff);
        }
        public byte[] Get(uint offset, uint count)
        {
            // Saves and restores the position so that a peek does not disturb sequential reads.
            long cPosition = ms.Position;
            ms.Position = offset;
            byte[] bytes = br.ReadBytes((int)count);
            ms.Position = cPosition;
            return bytes;
        }
        public byte Get(uint offset)
        {
            // Past the end the read is empty, and [0] throws IndexOutOfRangeException.
            return Get(offset, 1)[0];
        }

        public override string ToString()
        {
            // Formats the constructor's array, not the current stream contents; with no array it
            // returns an empty string.
            return this.Format(Buffer);
        }

        public void Save(string file)
        {
            System.IO.File.WriteAllBytes(file, this.ToArray());
        }

        public string ToHex(byte[] bs, string NewLine = "", string Format = "{0} ")
        {
            if (bs == null) return System.String.Empty;
            int i = 0;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (byte b in bs)
            {
                // A line break comes before bytes 0, 16, 32 and onward, and Trim strips the first
                // break and the last space, so 20 bytes print as 16 pairs and then 4.
                if (i++ % 16 == 0)
                {
                    sb.Append(NewLine);
                }
                sb.AppendFormat(Format, b.ToString("X2"));
            }
            return sb.ToString().Trim();
        }



        public string Format(byte[] bs)
        {
            return ToHex(bs, "\r\n", "{0} ");
        }
    }
}

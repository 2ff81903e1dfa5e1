/*
 * Reads and writes a binary format over one caller-supplied stream, and both directions share the
 * stream's position. Multi-byte integers are BitConverter bytes reversed, which on a little-endian
 * host gives big-endian order, and the multi-byte readers reverse them back. Tokens and ReadString
 * use a two-byte length prefix and the string writers a four-byte one, while the UTF-8 and GB2312
 * readers take their count from the caller. ToArray, Save and ToString copy the whole stream from
 * offset 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CyneVik
{
    public class MyByteBuffer
    {
        private Stream ms;
        private BinaryReader br;
        private BinaryWriter bw;

        public byte[] Buffer { get; set; }

        public uint Length => (uint)ms.Length;

        public uint Position
        {
            get { return (uint)ms.Position; }
            set { ms.Position = value; }
        }

        public uint Remaining => Length - Position;

        public bool HasRemaining => Position < Length;


        /// <summary>
        /// Reading and writing move the same position, so a frame that was just written must be
        /// rewound with Position = 0 before it can be read back.
        /// </summary>
        public MyByteBuffer(Stream stream)
        {
            ms = stream;
            br = new BinaryReader(ms);
            bw = new BinaryWriter(ms);
        }

        public MyByteBuffer(Stream stream, byte[] buffer) : this(stream)
        {
            Buffer = buffer;
            // Copies buffer into the stream at its current position, then rewinds so reads start
            // at offset 0.
            ms.Write(buffer, 0, buffer.Length);
            ms.Seek(0, SeekOrigin.Begin);
        }


        public byte[] ToArray()
        {
            return StreamToBytes(ms);
        }
        /// <summary>
        /// Reads from the start into an array sized by Length, then rewinds to 0, so callers lose
        /// their previous position.
        /// </summary>
        public byte[] StreamToBytes(Stream stream)
        {
            byte[] bytes = new byte[stream.Length];
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(bytes, 0, bytes.Length);
            stream.Seek(0, SeekOrigin.Begin);
            return bytes;
        }


        //写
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

        /// <summary>
        /// Resolves to Write(ushort), so two bytes are written, high byte first on a little-endian
        /// host.
        /// </summary>
        public MyByteBuffer wus(ushort v)
        {
            return Write(v);
        }


        /// <summary>
        /// 写入列表[先反转，再写入]
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public MyByteBuffer ReverseWrite(byte[] buffer)
        {
            // The caller's array is reversed in place and stays reversed after the call.
            Array.Reverse(buffer);
            Write(buffer);
            return this;
        }



        public MyByteBuffer Write(bool value)
        {
            // BitConverter gives one byte for a bool, so the reversal changes nothing and true is
            // written as 01.
            ReverseWrite(BitConverter.GetBytes(value));
            return this;
        }


        public MyByteBuffer Write(ushort value)
        {
            ReverseWrite(BitConverter.GetBytes(value));
            return this;
        }
        public MyByteBuffer Write(UInt32 value)
        {
            ReverseWrite(BitConverter.GetBytes(value));
            return this;
        }
        public MyByteBuffer Write(long value)
        {
            ReverseWrite(BitConverter.GetBytes(value));
            return this;
        }
        public MyByteBuffer Write(DateTime time)
        {
            // DateTime.Parse gives an unspecified-kind date that ToLocalTime treats as UTC, so the
            // difference is Unix seconds for a local-time argument; one minute past the epoch in
            // local time writes 60 as four bytes.
            var t = (uint)(time - DateTime.Parse("1970-1-1").ToLocalTime()).TotalSeconds;
            this.Write(t);
            return this;
        }

        /// <summary>
        /// Null and empty tokens both become a bare zero ushort, which ReadToken turns back into an
        /// empty array.
        /// </summary>
        public MyByteBuffer WriteToken(byte[] token)
        {
            if (token == null || token.Length == 0)
            {
                this.Write((ushort)0);
            }
            else
            {
                this.Write((ushort)token.Length);
                this.Write(token);
            }
            return this;
        }


        public MyByteBuffer WriteAndLeng(byte[] buffer)
        {
            this.Write((uint)buffer.Length);
            ms.Write(buffer, 0, buffer.Length);
            return this;
        }
        public MyByteBuffer WriteUTF8String(string str)
        {
            // Whitespace-only strings are written with length 0, so they read back as null from
            // ReadUTF8String(0).
            if (string.IsNullOrWhiteSpace(str))
            {
                this.Write(0u);
                return this;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            var length = (uint)bytes.Length;
            this.Write(length);
            this.Write(bytes);
            return this;
        }
        public MyByteBuffer WriteGB2312String(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                this.Write(0u);
                return this;
            }
            byte[] bytes = Encoding.GetEncoding("GB2312").GetBytes(text);
            var length = (uint)bytes.Length;
            this.Write(length);
            this.Write(bytes);
            return this;
        }
        public MyByteBuffer WriteGB2312StringAndLeng(string text)
        {
            return WriteGB2312String(text);
        }


        //读

        public long ReadInt64()
        {

            // Undoes the write-side reversal; the stream bytes 00 00 00 00 00 00 01 02 read as
            // 258.
            byte[] bytes = br.ReadBytes(8);
            Array.Reverse(bytes);
            return BitConverter.ToInt64(bytes, 0);
        }

        public byte[] ReadKey(uint count = 16)
        {
            return ReadBytes(count);
        }

        public byte ReadByte()
        {
            return br.ReadByte();
        }
        public byte[] ReadRemaining()
        {
            if (Remaining > 0)
            {
                return ReadBytes(Remaining);
            }
            else
            {
                return Array.Empty<byte>();
            }
        }
        public long ReadLong()
        {

            byte[] bytes = br.ReadBytes(8);
            Array.Reverse(bytes);
            return BitConverter.ToInt64(bytes, 0);
        }

        /// <summary>
        /// 读取指定数量 
        /// </summary>
        /// <param name="count">读取的数量，传0返回空列表</param>
        /// <returns></returns>
        public byte[] ReadBytes(uint count)
        {
            // count is unsigned, so only 0 takes this branch; near the end of the stream
            // BinaryReader may return fewer bytes than asked.
            if (count <= 0)
            {
                return Array.Empty<byte>();
            }
            return br.ReadBytes((int)count);
        }
        public bool ReadBool()
        {
            return ReadByte() != 0;
        }
        public UInt16 ReadUInt16()
        {
            // With no bytes left, ToUInt16 receives an empty array and throws; ReadUInt32 guards
            // against that case.
            byte[] bytes = br.ReadBytes(2);
            Array.Reverse(bytes);
            return BitConverter.ToUInt16(bytes, 0);
        }
        public UInt32 ReadUInt32()
        {
            byte[] bytes = br.ReadBytes(4);
            // An exhausted stream yields 0 instead of an exception.
            if (bytes.Length == 0)
            {
                return 0;
            }
            Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }
        /// <summary>
        /// 读取指定UTF8字符 
        /// </summary>
        public string ReadUTF8String(uint count)
        {

            if (count > 0)
            {
                return Encoding.UTF8.GetString(this.ReadBytes(count));
            }
            else
            {
                // A zero count returns null rather than an empty string.
                return default;
            }

        }
        public string ReadGB2312String(uint count)
        {
            if (count > 0)
            {
                return Encoding.GetEncoding("GB2312").GetString(this.ReadBytes(count));
            }
            else
            {
                return default;
            }

        }
        public string ReadString()
        {
            // Expects a two-byte length prefix, which matches WriteToken's framing rather than the
            // four-byte prefix of WriteUTF8String.
            ushort len = this.ReadUInt16();
            return Encoding.UTF8.GetString(this.ReadBytes(len));
        }
        /// <summary>
        /// 读取token
        /// </summary>
        /// <returns></returns>
        public byte[] ReadToken()
        {
            ushort len = this.ReadUInt16();
            if (len > 0)
            {
                return this.ReadBytes(len);
            }
            else
            {
                return Array.Empty<byte>();
            }
        }

        public DateTime ReadDateTime()
        {
            var time = this.ReadUInt32();
            // Mirrors Write(DateTime): the stored seconds are added to the local-time epoch, so
            // writing and then reading keeps whole seconds.
            var dt = DateTime.Parse("1970-1-1");
            dt = dt.ToLocalTime();
            return dt.AddSeconds(time);
        }

        /// <summary>
        /// 读取 ip
        /// </summary>
        /// <returns></returns>
        public string ReadIP()
        {
            byte[] bs = br.ReadBytes(4);
            return $"{bs[0] & 0xff}.{bs[1] & 0xff}.{bs[2] & 0xff}.{bs[3] & 0xff}";
        }
        /// <summary>
        /// 读取 反转 ip
        /// </summary>
        /// <returns></returns>
        public string ReadReverseIP()
        {
            byte[] bs = br.ReadBytes(4);
            return $"{bs[3] & 0xff}.{bs[2] & 0xff}.{bs[1] & 0xff}.{bs[0] & 0xff}";
        }

        public byte[] Get(uint offset, uint count)
        {
            // Random-access read: the current position is saved and restored, so sequential
            // reading is not disturbed.
            long pos = ms.Position;
            ms.Position = offset;
            byte[] bytes = br.ReadBytes((int)count);
            ms.Position = pos;
            return bytes;
        }
        public byte Get(uint offset)
        {
            // An offset at or past the end returns an empty array, so indexing it throws
            // IndexOutOfRangeException.
            return this.Get(offset, 1)[0];
        }



        public override string ToString()
        {
            var pos = ms.Position;
            var text = Format(ToArray());
            ms.Position = pos;
            return text;
        }
        public void Save(string file)
        {
            File.WriteAllBytes(file, ToArray());
        }
        public string ToHex(byte[] bs, string NewLine = "", string Format = "{0} ")
        {
            if (bs == null)
            {
                return string.Empty;
            }

            int i = 0;
            
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bs)
            {
                // NewLine is inserted before bytes 0, 16, 32 and so on; Trim then drops the
                // leading break and the trailing space, so 17 bytes give one row of 16 pairs and a
                // second row of one.
                if (i++ % 16 == 0)
                    sb.Append(NewLine);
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

using System.IO;
using System.Text;
using CyneVik;

namespace ERPC.ERPC.Helper
{
    /// <summary>
    /// rpc帧读写缓冲，长度由帧自己在字符串前写入
    /// </summary>
    public class ERPCByteBuffer : MyByteBuffer
    {
        public ERPCByteBuffer(Stream stream) : base(stream)
        {
        }

        /// <summary>
        /// 只写入字符串的UTF8字节
        /// </summary>
        public new ERPCByteBuffer WriteUTF8String(string str)
        {
            Write(Encoding.UTF8.GetBytes(str ?? ""));
            return this;
        }
    }
}

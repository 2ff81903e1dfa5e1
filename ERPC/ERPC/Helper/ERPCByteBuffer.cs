/*
 * Reuses MyByteBuffer's big-endian, length-prefixed reading and writing for RPC frames over a
 * stream.
 */
using System.IO;
using CyneVik;

namespace ERPC.ERPC.Helper
{
    /// <summary>
    /// rpc帧读写缓冲
    /// </summary>
    public class ERPCByteBuffer : MyByteBuffer
    {
        public ERPCByteBuffer(Stream stream) : base(stream)
        {
        }
    }
}

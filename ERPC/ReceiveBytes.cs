/*
 * Describes a received slice: Count bytes of Bytes starting at Offset.
 */
namespace ERPC
{
    /// <summary>
    /// 收到的字节
    /// </summary>
    public class ReceiveBytes
    {
        public byte[] Bytes { get; set; }

        public int Offset { get; set; }

        public int Count { get; set; }
    }
}

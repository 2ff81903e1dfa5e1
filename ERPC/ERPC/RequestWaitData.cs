/*
 * Groups a pending request with its eventual response or error text, a waiting flag, and start and
 * end times; RequestId is read from the request itself.
 */
using System;

namespace ERPC.ERPC
{
    /// <summary>
    /// 请求等待数据
    /// </summary>
    public class RequestWaitData
    {
        public RpcRequest Request { get; set; }

        public string RequestId => Request?.RequestId;

        public RpcResponse Result { get; set; }

        public string Error { get; set; }

        public bool IsWait { get; set; }

        public DateTime StartDateTime { get; set; }

        public DateTime EndDateTime { get; set; }
    }
}

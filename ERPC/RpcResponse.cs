/*
 * Models an RPC reply: a success flag with an error message, the echoed request and resource ids,
 * the elapsed seconds, and an ordered result list filled by AddDataByText.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ERPC
{
    /// <summary>
    /// rpc响应
    /// </summary>
    public class RpcResponse
    {
        public string RequestId { get; set; }

        public string ResourceId { get; set; }

        public bool IsSuccess { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string Message { get; set; }

        public UInt16 Version { get; set; }

        /// <summary>
        /// BasisRPCRealProxyV2 takes the first entry's text as a method's return value.
        /// </summary>
        public List<RpcResponseResult> Results { get; set; } = new List<RpcResponseResult>();

        /// <summary>
        /// 请求耗时（秒）
        /// </summary>
        public double Interval { get; set; }

        /// <summary>
        /// 添加一条文本结果
        /// </summary>
        public RpcResponse AddDataByText(UInt16 commandId, string text, string fag)
        {
            // Uses the same encoding as RpcRequest.AddDataByText, so null text becomes zero bytes.
            Results.Add(new RpcResponseResult { CommandId = commandId, Fag = fag, Bytes = Encoding.UTF8.GetBytes(text ?? "") });
            return this;
        }
    }

    /// <summary>
    /// rpc响应结果
    /// </summary>
    public class RpcResponseResult : RpcRequestData
    {
    }
}

/*
 * Models an RPC call as a resource id plus an ordered list of data items, each with a command id,
 * a Fag string and raw bytes; RpcResponse reuses the item type for its results.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ERPC
{
    /// <summary>
    /// rpc请求
    /// </summary>
    public class RpcRequest
    {
        public string RequestId { get; set; }

        /// <summary>
        /// 资源标识
        /// </summary>
        public string ResourceId { get; set; }

        /// <summary>
        /// 是否需要返回结果
        /// </summary>
        public bool IsReturnResult { get; set; }

        public UInt16 Version { get; set; }

        public List<RpcRequestData> Datas { get; set; } = new List<RpcRequestData>();

        public DateTime StartDateTime { get; set; }

        public DateTime EndDateTime { get; set; }

        /// <summary>
        /// 超时时间（毫秒），小于等于0时使用配置
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// 添加一条文本数据
        /// </summary>
        public RpcRequest AddDataByText(UInt16 commandId, string text, string fag)
        {
            // Null text is stored as an empty array, so GetText gives "" rather than null.
            Datas.Add(new RpcRequestData { CommandId = commandId, Fag = fag, Bytes = Encoding.UTF8.GetBytes(text ?? "") });
            return this;
        }
    }

    /// <summary>
    /// rpc请求数据
    /// </summary>
    public class RpcRequestData
    {
        public UInt16 CommandId { get; set; }

        public UInt16 Type { get; set; }

        public string Fag { get; set; }

        public byte[] Bytes { get; set; }

        /// <summary>
        /// 数据的UTF8文本
        /// </summary>
        public string GetText()
        {
            // Returns null only when Bytes was set to null; items built by AddDataByText always
            // decode to a string.
            return Bytes == null ? null : Encoding.UTF8.GetString(Bytes);
        }
    }
}

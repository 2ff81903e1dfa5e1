using System;

namespace ERPC
{
    /// <summary>
    /// rpc连接
    /// </summary>
    public interface IRpcConnection
    {
        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="bytes"></param>
        void Send(byte[] bytes);

        /// <summary>
        /// 连接唯一标识
        /// </summary>
        string ConnectionId { get; set; }

        /// <summary>
        /// 收到消息时的通知
        /// </summary>
        Action<ReceiveBytes> OnMessage { get; set; }

        /// <summary>
        /// RpcServer连接打开通知
        /// </summary>
        Action OnOpen { get; set; }

        /// <summary>
        /// RpcServer连接关闭通知
        /// </summary>
        Action OnClose { get; set; }

        /// <summary>
        /// 日志处理委托
        /// </summary>
        Action<string> OnLog { get; set; }
    }
}

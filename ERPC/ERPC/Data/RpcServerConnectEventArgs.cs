/*
 * Carries the connection id for open and close notifications; the open case also passes that
 * connection's server and an extra string.
 */
using System;

namespace ERPC.ERPC.Data
{
    /// <summary>
    /// 连接打开事件参数
    /// </summary>
    public class RpcServerConnectOpenEventArgs : EventArgs
    {
        public string Id { get; set; }

        public IERpcServer ERpcServer { get; set; }

        public string Extra { get; set; }
    }

    /// <summary>
    /// 连接关闭事件参数
    /// </summary>
    public class RpcServerConnectCloseEventArgs : EventArgs
    {
        public string Id { get; set; }
    }
}

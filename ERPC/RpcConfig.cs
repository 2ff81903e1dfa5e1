namespace ERPC
{
    /// <summary>
    /// RPC配置信息
    /// </summary>
    public class RpcConfig
    {
        /// <summary>
        /// 服务Id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 请求的超时时间（默认1分钟）
        /// </summary>
        public int Timeout { get; set; } = 60 * 1000;
    }
}

/*
 * Adapts a delegate into an execute service under a resource id; Execute only invokes it, so
 * exceptions and null results pass straight to the caller.
 */
using System;

namespace ERPC.ERPC.RpcFunctionExecuteServices
{
    /// <summary>
    /// 由委托执行的服务
    /// </summary>
    public class DefaultRpcFunctionExecuteService : IRpcFunctionExecuteService
    {
        private readonly Func<RpcRequest, RpcResponse> _func;

        public DefaultRpcFunctionExecuteService(string resourceId, Func<RpcRequest, RpcResponse> func)
        {
            ResourceId = resourceId;
            _func = func;
        }

        public string ResourceId { get; set; }

        public RpcResponse Execute(RpcRequest request)
        {
            return _func(request);
        }
    }
}

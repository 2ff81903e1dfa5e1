using System;
using System.Collections.Generic;

namespace ERPC
{
    /// <summary>
    /// rpc服务器-rpc服务端
    /// </summary>
    public interface IERpcServer : IDisposable
    {
		/// <summary>
		/// 连接唯一标识
		/// </summary>
		string Id { get; }

		/// <summary>
		/// 请求远程调用
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		RpcResponse Request(RpcRequest request);

		/// <summary>
		/// 添加执行服务
		/// </summary>
		/// <param name="service"></param>
		/// <returns></returns>
		IRpcFunctionExecuteService AddExecuteService(IRpcFunctionExecuteService service);

		/// <summary>
		/// 移除执行服务
		/// </summary>
		/// <param name="resourceId"></param>
		void RemoveExecuteService(string resourceId);

		/// <summary>
		/// 打开客户端连接回调
		/// </summary>
		Action OnOpen { get; set; }

		/// <summary>
		/// 客户端关闭连接回调
		/// </summary>
		Action OnClose { get; set; }

		/// <summary>
		/// 客户端连接状态
		/// </summary>
		bool IsConnect { get; }

        /// <summary>
        /// 上下文对象字典
        /// </summary>
        Dictionary<string, object> ContextDic { get; }
    }
}

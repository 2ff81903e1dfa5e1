using ERPC.ERPC.Data;
using System;

namespace ERPC
{
    /// <summary>
    /// 简易RPC-服务端
    /// </summary>
    public interface ISimpleRpcServer
    {
		/// <summary>
		/// 启动服务
		/// </summary>
		void Start();

		/// <summary>
		/// 停止服务
		/// </summary>
		void Stop();

		/// <summary>
		/// 连接打开事件
		/// </summary>
		event EventHandler<RpcServerConnectOpenEventArgs> Open;

		/// <summary>
		/// 连接预备初始化事件
		/// </summary>
		event EventHandler<RpcServerConnectOpenEventArgs> ConnectInitialize;

		/// <summary>
		/// 连接关闭事件
		/// </summary>
		event EventHandler<RpcServerConnectCloseEventArgs> Close;

		/// <summary>
		/// 通过连接唯一标识获取连接
		/// </summary>
		/// <param name="connId"></param>
		/// <returns></returns>
		IERpcServer GetERpcServer(string connId);

		/// <summary>
		/// 获取已打开的连接列表
		/// </summary>
		/// <returns></returns>
		IERpcServer[] GetERpcServers();
    }
}

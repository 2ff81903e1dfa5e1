using System;

namespace ERPC
{
    /// <summary>
    /// 简易RPC-客户端
    /// </summary>
    public interface ISimpleRpcClient
	{
		/// <summary>
		/// 是否自动重新连接
		/// </summary>
		bool IsAutoReconnection { get; set; }

		/// <summary>
		/// 启动服务
		/// </summary>
		void Start();

		/// <summary>
		/// 停止服务
		/// </summary>
		void Stop();

		/// <summary>
		/// 获取客户端一个连接对象
		/// </summary>
		/// <returns></returns>
		IERpcServer GetERpcServer();

		/// <summary>
		/// 客户端连接成功事件
		/// </summary>
		event EventHandler<EventArgs> ConnectSuccess;

		/// <summary>
		/// 客户端断开连接
		/// </summary>
		event EventHandler<EventArgs> DisconnectConnect;

		/// <summary>
		/// 预备好连接
		/// </summary>
		event EventHandler<EventArgs> ConnectPrepare;
	}
}

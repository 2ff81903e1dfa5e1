namespace ERPC
{
	/// <summary>
	/// rpc将要在该函数执行
	/// </summary>
	public interface IRpcFunctionExecuteService
    {
		/// <summary>
		/// 资源标识
		/// </summary>
		string ResourceId { get; set; }

		/// <summary>
		/// 执行一个远程调用
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		RpcResponse Execute(RpcRequest request);
	}
}

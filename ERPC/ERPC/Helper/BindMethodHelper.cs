/*
 * Exposes an object as RPC services: each method from typeof(T).GetMethods() is registered under
 * "prefix.Name", its arguments arrive as text items in parameter order, and its return value goes
 * back as one text result.
 */
using System.Reflection;

namespace ERPC.ERPC.Helper
{
    /// <summary>
    /// 把接口的方法绑定为执行服务
    /// </summary>
    public static class BindMethodHelper
    {
        /// <summary>
        /// 方法对应的资源标识
        /// </summary>
        public static string GetResourceId(string prefixId, MethodInfo method)
        {
            return prefixId + "." + method.Name;
        }

        /// <summary>
        /// 接口T的每个方法注册为一个执行服务，参数与结果按文本传递
        /// </summary>
        public static void InitBindMethod<T>(string prefixId, IERpcServer rpcServer, object obj)
        {
            foreach (var method in typeof(T).GetMethods())
            {
                rpcServer.AddExecuteService(GetResourceId(prefixId, method), request =>
                {
                    var parameters = method.GetParameters();
                    var args = new object[parameters.Length];
                    // Extra items are ignored and missing ones leave null in args, so a method
                    // with two parameters that receives one item gets null as its second argument.
                    for (int i = 0; i < parameters.Length && i < request.Datas.Count; i++)
                    {
                        args[i] = StringConvertValueHelper.To(parameters[i].ParameterType, request.Datas[i].GetText());
                    }

                    var result = method.Invoke(obj, args);
                    var response = new RpcResponse { IsSuccess = true };
                    // A void method answers with a success response that has no results.
                    return method.ReturnType == typeof(void) ? response : response.AddDataByText(0x01, StringConvertValueHelper.To(result), null);
                });
            }
        }
    }
}

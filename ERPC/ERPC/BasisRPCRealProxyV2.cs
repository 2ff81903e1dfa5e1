/*
 * Implements an interface at run time by turning each call into an RpcRequest, sending it through
 * the server the factory returns, and converting the first result's text back to the method's
 * return type. __Initialize must run on the created proxy before its first call.
 */
using System;
using System.Linq;
using System.Reflection;
using ERPC.ERPC.Helper;

namespace ERPC.ERPC
{
    /// <summary>
    /// 接口代理：每次调用转为对远程服务的请求
    /// </summary>
    public class BasisRPCRealProxyV2<T> : DispatchProxy
    {
        private string _prefixId;
        private Func<IERpcServer> _getRpcServer;

        public void __Initialize(string prefixId, Func<IERpcServer> getRpcServer)
        {
            _prefixId = prefixId;
            _getRpcServer = getRpcServer;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            // Only the method name goes into the id, so overloads share one resource.
            var request = new RpcRequest { IsReturnResult = true, ResourceId = BindMethodHelper.GetResourceId(_prefixId, targetMethod) };
            foreach (var arg in args ?? new object[0])
            {
                request.AddDataByText(0x01, StringConvertValueHelper.To(arg), null);
            }

            var response = _getRpcServer().Request(request);
            if (!response.IsSuccess)
            {
                throw new Exception(response.Message);
            }

            if (targetMethod.ReturnType == typeof(void))
            {
                return null;
            }

            var text = response.Results?.FirstOrDefault()?.GetText();
            // A missing result for a value-type return yields that type's default, so an int
            // method gets 0.
            if (string.IsNullOrEmpty(text) && targetMethod.ReturnType.IsValueType)
            {
                return Activator.CreateInstance(targetMethod.ReturnType);
            }

            return StringConvertValueHelper.To(targetMethod.ReturnType, text);
        }
    }
}

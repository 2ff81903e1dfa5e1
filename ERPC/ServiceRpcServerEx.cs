/*
 * Adds convenience calls on IERpcServer. They register a delegate as a service, make a JSON-in,
 * JSON-out request that throws on failure, and expose an object's methods for type T through
 * BindMethodHelper. They also return a cached DispatchProxy for T whose calls are routed through
 * the server.
 */
using System;
using System.Linq;
using System.Reflection;
using ERPC.ERPC;
using ERPC.ERPC.Helper;
using ERPC.ERPC.RpcFunctionExecuteServices;
using CyneVik;

namespace ERPC
{
   public static  class ServiceRpcServerEx
    {

       /// <summary>
       /// 添加一个执行服务
       /// </summary>
       /// <param name="rpcServer"></param>
       /// <param name="resourceId">服务ID</param>
       /// <param name="func">执行方法</param>
       /// <returns></returns>
       public static IRpcFunctionExecuteService AddExecuteService(this IERpcServer rpcServer,string resourceId,Func<RpcRequest, RpcResponse> func)
       {
           // The delegate is wrapped in DefaultRpcFunctionExecuteService and registered under
           // resourceId; with ERpcServer this replaces any service already registered under that
           // id.
           var defaultRpcFunctionExecuteService = new DefaultRpcFunctionExecuteService(resourceId, func);
           rpcServer.AddExecuteService(defaultRpcFunctionExecuteService);
           return defaultRpcFunctionExecuteService;
       }


       public static T Request<T>(this IERpcServer rpcServer, string resourceId, object datas)
       {
           var rpcRequest = new RpcRequest();
           // Request<T> always asks for a reply and sends datas as one JSON text entry with
           // command id 0x01 and version 10.
           rpcRequest.IsReturnResult = true;
           rpcRequest.ResourceId =resourceId;
           rpcRequest.Version = 10;
           rpcRequest.AddDataByText(0x01, JsonHelper.Serialize(datas), null);
           var response = rpcServer.Request(rpcRequest);
           // A null response, a failure or an empty Results list all throw; otherwise the first
           // result's text is deserialized as T.
           if (response == null)
           {
               throw new Exception("未返回任何数据");
           }

           if (response.IsSuccess == false)
           {
               throw new Exception("接口返回错误数据" + response.Message);
           }

           if (response.Results == null || response.Results.Count <= 0)
           {
               throw new Exception("接口返回错误数据" + response.Message + " 未返回任何数据");
           }

           return JsonHelper.Deserialize<T>(response.Results[0].GetText());
       }


        public static void AddProvideApi<T>(this IERpcServer rpcServer, string prefixId, object obj)
        {
            BindMethodHelper.InitBindMethod<T>(prefixId, rpcServer, obj);
        }

        public static void AddProvideApi<T>(this IERpcServer rpcServer, object obj)
        {
            // Without a prefix the type's short name is used, the same default UseApi applies, so
            // the default ids on both sides line up.
            BindMethodHelper.InitBindMethod<T>(typeof(T).Name, rpcServer, obj);
        }
        public static T UseApi<T>(this IERpcServer rpcServer, String prefixId = null) where T: class
        {
            if (string.IsNullOrWhiteSpace(prefixId)) prefixId = typeof(T).Name;
            // Proxies are cached in the server's ContextDic under serviceApi_ plus the prefix, so
            // repeated calls return the same instance.
            var contextKey = "serviceApi_" + prefixId;
            if (rpcServer.ContextDic.ContainsKey(contextKey))
            {
                return rpcServer.ContextDic[contextKey] as T;
            }

            var proxy = DispatchProxy.Create<T, BasisRPCRealProxyV2<T>>();
            if (proxy is BasisRPCRealProxyV2<T> realProxy)
            {
                // The proxy is given the prefix and a delegate that returns this server.
                realProxy.__Initialize(prefixId, () => rpcServer);
            }
            rpcServer.ContextDic[contextKey] = proxy;
            return proxy;
        }
    }
}

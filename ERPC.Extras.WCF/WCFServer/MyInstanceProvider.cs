/*
 * Creates WCF service instances through reflection and stamps each WCFService with the ServerId of
 * the host that installed this provider, so session objects can tag the events they raise. When
 * WCF releases an instance, any IDisposable one is disposed, which is what ends a WCFService
 * session.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace ERPC.Extras.WCF.WCFServer
{
   internal class MyInstanceProvider : IInstanceProvider
    {
        private readonly Type serviceType;
        public string ServerId { get; }
        public MyInstanceProvider(Type serviceType, string serverId)
        {
            ServerId = serverId;
            this.serviceType = serviceType;

        }

        public object GetInstance(InstanceContext instanceContext)
        {
            var o = Activator.CreateInstance(serviceType);
            // Other service types are returned as created; only WCFService has a ServerId to
            // receive.
            if (o is WCFService robotService)
            {
                robotService.ServerId = ServerId;
            }
            return o;
        }

        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            return GetInstance(instanceContext);
        }

        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
            if (instance is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }
}

/*
 * Host behavior that carries a ServerId into the dispatch runtime. When the host opens,
 * ApplyDispatchBehavior walks every channel dispatcher and endpoint and installs a
 * MyInstanceProvider, so each service instance created for those endpoints receives this host's
 * ServerId; Validate and AddBindingParameters do nothing.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace ERPC.Extras.WCF.WCFServer
{
   internal class MyServiceBehavior : IServiceBehavior
    {
        public string ServerId { get; }
        public MyServiceBehavior(string serverId)
        {
            ServerId = serverId;
        }
        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {

        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcherBase item in serviceHostBase.ChannelDispatchers)
            {
                ChannelDispatcher cd = (ChannelDispatcher)item;
                foreach (var endpoint in cd.Endpoints)
                {
                    // System endpoints are skipped and keep WCF's default instance provider; only
                    // the application's own endpoints get the ServerId-stamping provider.
                    if (!endpoint.IsSystemEndpoint)
                    {
                        endpoint.DispatchRuntime.InstanceProvider = new MyInstanceProvider(serviceDescription.ServiceType, ServerId);
                    }
                }
            }
        }
    }


}

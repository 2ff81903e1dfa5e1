/*
 * Installs one error handler on a WCF service. When the attribute is applied with a handler type,
 * ApplyDispatchBehavior creates that handler once and registers the same instance on every channel
 * dispatcher of the host. GlobalExceptionHandler is such a handler: it turns any exception into a
 * fault whose text names the failing method and carries the full exception.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace ERPC.Extras.WCF.WCFServer
{
    class GlobalExceptionBehaviourAttribute: Attribute,IServiceBehavior
    {
        readonly Type _errorHandlerType;

        public GlobalExceptionBehaviourAttribute(Type errorHandlerType)
        {
            _errorHandlerType = errorHandlerType;
        }
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {

        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // The type needs a public parameterless constructor and must implement IErrorHandler,
            // or this line throws while the host opens.
            var handler = (System.ServiceModel.Dispatcher.IErrorHandler)Activator.CreateInstance(_errorHandlerType);
            foreach (System.ServiceModel.Dispatcher.ChannelDispatcherBase item in serviceHostBase.ChannelDispatchers)
            {
                var dispatcher = item as System.ServiceModel.Dispatcher.ChannelDispatcher;
                if (dispatcher != null)
                {
                    dispatcher.ErrorHandlers.Add(handler);
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
    class GlobalExceptionHandler : System.ServiceModel.Dispatcher.IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            // Returning true tells WCF that the error was handled.
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            var msg = "调用'" + error.TargetSite.Name + "' 出错：" + error.ToString();
            FaultException fe = new FaultException(msg);
            MessageFault mff = fe.CreateMessageFault();
            // Replaces any fault built so far with one built from the exception text.
            fault = Message.CreateMessage(version, mff, fe.Action);
        }
    }
}

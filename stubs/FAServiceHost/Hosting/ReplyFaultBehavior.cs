// Stand-in for the FAService host: how its faults travel to the clients.
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace FAServiceHost.Hosting
{
    /// <summary>
    /// Sends every fault with the reply action of the operation that failed. Mono's duplex client
    /// takes a message for the reply to its call only when its action is one of the operation's
    /// message actions; a fault with the usual fault action never reaches the caller there.
    /// </summary>
    internal class ReplyFaultBehavior : IServiceBehavior, IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            FaultException faultException = error as FaultException ?? new FaultException(error.Message);
            object detail = faultException.GetType().IsGenericType ? faultException.GetType().GetProperty("Detail").GetValue(faultException) : null;
            MessageFault messageFault = detail == null
                ? MessageFault.CreateFault(new FaultCode("Receiver"), faultException.Reason)
                : MessageFault.CreateFault(new FaultCode("Sender"), faultException.Reason, detail, new DataContractSerializer(detail.GetType()));
            fault = Message.CreateMessage(version, messageFault, OperationContext.Current.IncomingMessageHeaders.Action + "Response");
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
            {
                dispatcher.ErrorHandlers.Add(this);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}

using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Logging;

namespace FA.CommonUtil
{
    /// <summary>
    /// Base of every client of the host service: keeps the endpoint address
    /// net.tcp://host:port/service name (net.pipe://host/host id/service name when the port is the
    /// host id of the plugin host), builds the binding without security and holds the client's
    /// channel. Derived clients create the factory and the channel and open their service. Under
    /// Mono the channel stands behind a OneCallAtATimeProxy, since Mono's duplex channel cannot
    /// pair overlapping calls with their replies; elsewhere WCF does that itself.
    /// </summary>
    public abstract class WCFClientBase : IDisposable
    {
        protected const string FunctionStartMessage = "Function started";
        protected const string FunctionEndMessage = "Function ended";
        protected const string FunctionExceptionMessage = "{0} on {1}:{2} -- {3}";
        protected const string BeginFunctionStartMessage = "Begin call started";
        protected const string BeginFunctionEndMessage = "Begin call ended";
        protected const string EndFunctionStartMessage = "End call started";
        protected const string EndFunctionEndMessage = "End call ended";

        /// <summary>
        /// The open channel to the service, or null before the first InitializeService.
        /// </summary>
        protected object mTcpProxy;

        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

        private string mEndPointAddress;
        private Binding mBinding;

        /// <summary>
        /// Keeps the endpoint address of the service on the given host and port and opens the
        /// service at once, so that callbacks reach the client from now on.
        /// </summary>
        public void Initialize(string hostAddress, string port)
        {
            int portNumber;
            if (int.TryParse(port, out portNumber))
            {
                mEndPointAddress = string.Format("net.tcp://{0}:{1}/{2}", hostAddress, port, GetServiceName());
                mBinding = new NetTcpBinding(SecurityMode.None);
            }
            else
            {
                mEndPointAddress = string.Format("net.pipe://{0}/{1}/{2}", hostAddress, port, GetServiceName());
                mBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            }
            InitializeService();
        }

        /// <summary>
        /// Name of the service, the last part of its endpoint address.
        /// </summary>
        protected abstract string GetServiceName();

        /// <summary>
        /// Returns the channel factory for the address, creating and registering it when needed.
        /// </summary>
        protected abstract object CreateBindingFactory(string endPointAddress, Binding binding);

        /// <summary>
        /// Creates the channel from the factory with the given callback instance context.
        /// </summary>
        protected abstract object CreateChannel(object tcpFactory, InstanceContext instanceContext);

        /// <summary>
        /// Opens the channel to the service when it is not open yet.
        /// </summary>
        protected abstract void InitializeService();

        /// <summary>
        /// Replaces the client's channel with a new open one built on the binding of the address.
        /// </summary>
        protected void CreateBindingProxy(InstanceContext instanceContext)
        {
            CloseProxy();
            object tcpFactory = CreateBindingFactory(mEndPointAddress, mBinding);
            object channel = CreateChannel(tcpFactory, instanceContext);
            ((ICommunicationObject)channel).Open();
            mTcpProxy = IsMono ? OneCallAtATimeProxy.Create(channel, ((ChannelFactory)tcpFactory).Endpoint.Contract.ContractType) : channel;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Ends the client's channel; the factory stays for the other clients of the address.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            CloseProxy();
        }

        /// <summary>
        /// Closes the channel and logs a failure to do so. The channel is never aborted: under
        /// Mono that would abort the factory shared with the other clients, and Mono's duplex
        /// channel reports a timeout on every close after the connection itself is closed.
        /// </summary>
        private void CloseProxy()
        {
            ICommunicationObject channel = mTcpProxy as ICommunicationObject;
            mTcpProxy = null;
            if (channel != null)
            {
                try
                {
                    channel.Close(TimeSpan.FromMilliseconds(500));
                }
                catch (Exception ex)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Error, String.Format(FunctionExceptionMessage,
                        ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, "CloseProxy");
                }
            }
        }
    }
}

// Stand-in for the FAService host: opens one endpoint per service class of this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using FAServiceHost.Hosting;
using FAServiceHost.Services;

namespace FAServiceHost
{
    /// <summary>
    /// Hosts every service class of this assembly (each marked [ServiceBehavior] with the Name the
    /// client's GetServiceName() returns) at net.tcp://host:port/name, one instance per service.
    /// Each service listens on a private loopback port behind a router on the public port.
    /// </summary>
    public class ServiceHostRunner
    {
        private readonly string mHost;
        private readonly int mPort;
        private readonly Dictionary<Type, object> mServices = new Dictionary<Type, object>();
        private readonly List<ServiceHost> mServiceHosts = new List<ServiceHost>();
        private PortRouter mRouter;

        public ServiceHostRunner(string host, int port)
        {
            mHost = host;
            mPort = port;
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsDefined(typeof(ServiceBehaviorAttribute), false)))
            {
                mServices[type] = Activator.CreateInstance(type, this);
            }
        }

        /// <summary>
        /// The devices the host knows, shared by its services.
        /// </summary>
        public HostDevices Devices { get; } = new HostDevices();

        /// <summary>
        /// Number of services open.
        /// </summary>
        public int ServiceCount
        {
            get { return mServiceHosts.Count; }
        }

        /// <summary>
        /// The instance of a service, for the other services and for the tests.
        /// </summary>
        public T Service<T>()
        {
            return (T)mServices[typeof(T)];
        }

        public void Open()
        {
            Dictionary<string, int> privatePorts = new Dictionary<string, int>();
            foreach (KeyValuePair<Type, object> service in mServices)
            {
                string name = service.Key.GetCustomAttribute<ServiceBehaviorAttribute>().Name;
                Type contract = service.Key.GetInterfaces().Single(i => i.IsDefined(typeof(ServiceContractAttribute), false));
                ServiceHost serviceHost;
                try
                {
                    serviceHost = new ServiceHost(service.Value);
                }
                catch (FileNotFoundException)
                {
                    // The contract uses an assembly this runtime lacks: WPF under Mono.
                    continue;
                }
                privatePorts[name] = PortRouter.FreePort();
                serviceHost.AddServiceEndpoint(contract, new NetTcpBinding(SecurityMode.None),
                    string.Format("net.tcp://{0}:{1}/{2}", mHost, mPort, name),
                    new Uri(string.Format("net.tcp://127.0.0.1:{0}/{1}", privatePorts[name], name)));
                serviceHost.Description.Behaviors.Add(new ReplyFaultBehavior());
                serviceHost.Open();
                mServiceHosts.Add(serviceHost);
            }
            mRouter = new PortRouter(Dns.GetHostAddresses(mHost).First(a => a.AddressFamily == AddressFamily.InterNetwork), mPort, privatePorts);
            mRouter.Start();
        }

        /// <summary>
        /// Tells every registered session that the host shuts down, then closes the endpoints.
        /// </summary>
        public void Close()
        {
            Service<FASessionService>().NotifyShutdown();
            foreach (ServiceHost serviceHost in mServiceHosts)
            {
                try
                {
                    serviceHost.Close(TimeSpan.FromSeconds(1));
                }
                catch (Exception)
                {
                    serviceHost.Abort();
                }
            }
            mServiceHosts.Clear();
            mRouter.Stop();
        }
    }
}

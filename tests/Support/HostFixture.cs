using System;
using System.Threading;
using FAServiceHost;
using FAServiceHost.Hosting;
using Xunit;

namespace FA.ServiceClients.Tests.Support
{
    /// <summary>
    /// Starts the host stand-in in this process on a free loopback port for the tests of the
    /// "Host" collection.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        public const string Address = "127.0.0.1";

        public HostFixture()
        {
            Host = Start(out int port);
            Port = port.ToString();
        }

        public ServiceHostRunner Host { get; private set; }

        public string Port { get; private set; }

        /// <summary>
        /// Starts a host of its own on a free port.
        /// </summary>
        public static ServiceHostRunner Start(out int port)
        {
            // Mono's WCF keeps a thread-pool thread busy for every open channel and pending call.
            ThreadPool.SetMinThreads(64, 64);
            port = PortRouter.FreePort();
            ServiceHostRunner host = new ServiceHostRunner(Address, port);
            host.Open();
            return host;
        }

        public void Dispose()
        {
            Host.Close();
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}

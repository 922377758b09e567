using System;
using System.Threading;

namespace FA.ServiceClients.Tests.Support
{
    /// <summary>
    /// A session registered with the host the way ServiceClientProvider registers one: a
    /// GeneralServerEventsListener as dispatcher, FrameSession initialized and registered, then
    /// each client built with the session id and initialized with the host and port.
    /// </summary>
    public sealed class ClientSession : IDisposable
    {
        private readonly HostFixture mHost;

        public ClientSession(HostFixture host)
        {
            mHost = host;
            Listener = new GeneralServerEventsListener();
            SyncContext = null;
            FrameSession = new FrameSession(Listener, SyncContext);
            FrameSession.Initialize(HostFixture.Address, host.Port);
            int interval = 60000;
            SessionId = FrameSession.Register(new FAUserInfo { UserName = "engineer" }, new FAClientAppInfo(), new AdditionalInfo(), ref interval);
        }

        internal GeneralServerEventsListener Listener { get; private set; }

        /// <summary>
        /// Always null, as for a provider built off a UI thread: the clients then raise each event
        /// on the thread that received it, in the order the host sent it. (Under xunit,
        /// SynchronizationContext.Current is xunit's own context, which posts each callback on a
        /// thread of its own and so reorders the events.)
        /// </summary>
        public SynchronizationContext SyncContext { get; private set; }

        private FrameSession FrameSession { get; set; }

        public Guid SessionId { get; private set; }

        /// <summary>
        /// Initializes a client built with this session's id, dispatcher and context.
        /// </summary>
        public T Open<T>(T client) where T : FAServiceClient
        {
            client.Initialize(HostFixture.Address, mHost.Port);
            return client;
        }

        public void Dispose()
        {
            FrameSession.Unregister(SessionId);
            FrameSession.Dispose();
        }
    }
}

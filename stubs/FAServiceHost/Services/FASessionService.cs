// Stand-in for the FAService host: the session service.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using FA;
using FAService;
using FAServiceHost.Hosting;

namespace FAServiceHost.Services
{
    /// <summary>
    /// A registered client session as the host keeps it.
    /// </summary>
    public class HostSession
    {
        public Guid SessionId { get; set; }

        public FAUserInfo UserInfo { get; set; }

        public FAClientAppInfo ClientAppInfo { get; set; }

        public AdditionalInfo AdditionalInfo { get; set; }

        /// <summary>
        /// Times of the keep-alive signals received.
        /// </summary>
        internal List<DateTime> Pings { get; } = new List<DateTime>();
    }

    /// <summary>
    /// Registers client sessions, records their keep-alive signals and tells them when the host
    /// shuts down. The host sets the keep-alive interval of every session.
    /// </summary>
    [ServiceBehavior(Name = "FASession", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FASessionService : IFASession
    {
        private readonly Dictionary<Guid, HostSession> mSessions = new Dictionary<Guid, HostSession>();
        private readonly SessionCallbacks<IFASessionCallback> mCallbacks = new SessionCallbacks<IFASessionCallback>();

        public FASessionService(ServiceHostRunner host)
        {
            KeepAliveInterval = 30000;
        }

        /// <summary>
        /// Keep-alive interval in milliseconds that the host gives every session.
        /// </summary>
        public int KeepAliveInterval { get; set; }

        public Guid Register(FAUserInfo userInfo, FAClientAppInfo clientAppInfo, AdditionalInfo additionalInfo, ref int activeSignalInterval)
        {
            if (userInfo == null || string.IsNullOrEmpty(userInfo.UserName))
            {
                throw HostFaults.ClientRegistration("Registration refused: no user name was given", "The user is unknown");
            }
            HostSession session = new HostSession
            {
                SessionId = Guid.NewGuid(),
                UserInfo = userInfo,
                ClientAppInfo = clientAppInfo,
                AdditionalInfo = additionalInfo
            };
            mCallbacks.Register(session.SessionId);
            lock (mSessions)
            {
                mSessions.Add(session.SessionId, session);
            }
            activeSignalInterval = KeepAliveInterval;
            return session.SessionId;
        }

        public void SignalActiveSession(Guid sessionId)
        {
            lock (mSessions)
            {
                GetSession(sessionId).Pings.Add(DateTime.UtcNow);
            }
        }

        public void Unregister(Guid sessionId)
        {
            lock (mSessions)
            {
                mSessions.Remove(sessionId);
            }
            mCallbacks.Forget(sessionId);
        }

        /// <summary>
        /// The registered session, or null.
        /// </summary>
        public HostSession FindSession(Guid sessionId)
        {
            lock (mSessions)
            {
                HostSession session;
                mSessions.TryGetValue(sessionId, out session);
                return session;
            }
        }

        /// <summary>
        /// Times of the keep-alive signals the session sent.
        /// </summary>
        public DateTime[] GetPings(Guid sessionId)
        {
            lock (mSessions)
            {
                return GetSession(sessionId).Pings.ToArray();
            }
        }

        /// <summary>
        /// Tells every registered session that the host shuts down.
        /// </summary>
        public void NotifyShutdown()
        {
            mCallbacks.NotifyAll(cb => cb.OnServiceShutdown());
        }

        private HostSession GetSession(Guid sessionId)
        {
            HostSession session;
            if (!mSessions.TryGetValue(sessionId, out session))
            {
                throw HostFaults.Operation("Unknown session", "The session " + sessionId + " is not registered");
            }
            return session;
        }
    }
}

// Stand-in for the FAService host: the logger service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FA;
using FAService;
using FAServiceHost.Hosting;

namespace FAServiceHost.Services
{
    /// <summary>
    /// Where a log entry kept by the host came from.
    /// </summary>
    public enum LogKind
    {
        UiAudit,
        UiInternal,
        UiTrace,
        BLAudit,
        BLTrace
    }

    /// <summary>
    /// A log entry as the host keeps it: the session it concerns, its kind, the database key of
    /// an audit entry and the message.
    /// </summary>
    public class LoggedEntry
    {
        public Guid SessionId { get; set; }

        public LogKind Kind { get; set; }

        public string DBKey { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Keeps the log entries the sessions write, and the entries of the host's business logic,
    /// which it sends, addressed to the session they concern, on the callback channel of every
    /// session (one channel may carry entries meant for other sessions; the clients drop those).
    /// An audit entry needs a database key.
    /// </summary>
    [ServiceBehavior(Name = "FALoggerServices", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FALoggerServicesService : IFALoggerServices
    {
        private readonly List<LoggedEntry> mEntries = new List<LoggedEntry>();
        private readonly SessionCallbacks<IFALoggerServiceCallback> mCallbacks = new SessionCallbacks<IFALoggerServiceCallback>();

        public FALoggerServicesService(ServiceHostRunner host)
        {
        }

        public void Initialize(Guid sessionId)
        {
            mCallbacks.Register(sessionId);
        }

        public void WriteUiAuditLog(Guid sessionId, string DBKey, AuditTrailLoggerInfo auditTrailLoggerInfo)
        {
            if (string.IsNullOrEmpty(DBKey))
            {
                throw HostFaults.Operation("Audit entry refused: no database key was given", "An audit entry belongs to a database");
            }
            Keep(sessionId, LogKind.UiAudit, DBKey, auditTrailLoggerInfo.Message);
        }

        public void WriteUiInternalLog(Guid sessionId, InternalLoggerInfo internalLoggerInfo)
        {
            Keep(sessionId, LogKind.UiInternal, null, internalLoggerInfo.Message);
        }

        public void WriteUiTraceLog(Guid sessionId, TraceLoggerInfo traceLoggerInfo)
        {
            Keep(sessionId, LogKind.UiTrace, null, traceLoggerInfo.Message);
        }

        /// <summary>
        /// The business logic writes an audit entry for the session: kept, and sent to every session
        /// addressed to it.
        /// </summary>
        public void LogBusinessAudit(Guid sessionId, string message)
        {
            Keep(sessionId, LogKind.BLAudit, null, message);
            mCallbacks.NotifyAll(cb => cb.BLAuditTrailLogReceived(sessionId, new AuditTrailLoggerInfo { Message = message }));
        }

        /// <summary>
        /// The business logic writes a trace entry for the session: kept, and sent to every session
        /// addressed to it.
        /// </summary>
        public void LogBusinessTrace(Guid sessionId, string message)
        {
            Keep(sessionId, LogKind.BLTrace, null, message);
            mCallbacks.NotifyAll(cb => cb.BLTraceLogReceived(sessionId, new TraceLoggerInfo { Message = message }));
        }

        /// <summary>
        /// The entries kept for the session, in the order they came.
        /// </summary>
        public List<LoggedEntry> Entries(Guid sessionId)
        {
            lock (mEntries)
            {
                return mEntries.Where(e => e.SessionId == sessionId).ToList();
            }
        }

        private void Keep(Guid sessionId, LogKind kind, string dbKey, string message)
        {
            lock (mEntries)
            {
                mEntries.Add(new LoggedEntry { SessionId = sessionId, Kind = kind, DBKey = dbKey, Message = message });
            }
        }
    }
}

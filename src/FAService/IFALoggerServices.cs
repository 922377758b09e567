/*
 * Lets a client session write its audit, internal and trace log entries to the host after
 * Initialize. The session also receives the audit and trace entries of the host's business logic
 * through one-way callbacks. Audit entries are written under a database key (DBKey); the other
 * kinds take only the session id.
 */
using System;
using System.ServiceModel;
using FA;
using FAService.FaultContracts;

namespace FAService
{
    /// <summary>
    /// Log entries the user interface writes to the host.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFALoggerServiceCallback))]
    public interface IFALoggerServices
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void WriteUiAuditLog(Guid sessionId, string DBKey, AuditTrailLoggerInfo auditTrailLoggerInfo);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void WriteUiInternalLog(Guid sessionId, InternalLoggerInfo internalLoggerInfo);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void WriteUiTraceLog(Guid sessionId, TraceLoggerInfo traceLoggerInfo);
    }

    /// <summary>
    /// Log entries of the host's business logic sent to a session.
    /// </summary>
    public interface IFALoggerServiceCallback
    {
        /// <summary>
        /// Internal entries flow only from client to host; the callbacks carry audit and trace
        /// entries only.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void BLAuditTrailLogReceived(Guid sessionId, AuditTrailLoggerInfo auditTrailLoggerInfo);

        [OperationContract(IsOneWay = true)]
        void BLTraceLogReceived(Guid sessionId, TraceLoggerInfo traceLoggerInfo);
    }
}

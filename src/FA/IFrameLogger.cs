namespace FA
{
    /// <summary>
    /// Raised with an audit trail entry of the host's business logic.
    /// </summary>
    public delegate void BLAuditLogReceivedHandler(AuditTrailLoggerInfo auditTrailLoggerInfo);

    /// <summary>
    /// Raised with a trace entry of the host's business logic.
    /// </summary>
    public delegate void BLTraceLogReceivedHandler(TraceLoggerInfo traceLoggerInfo);

    /// <summary>
    /// Logging of the user interface through the host, and the host's own log entries.
    /// </summary>
    public interface IFrameLogger
    {
        event BLAuditLogReceivedHandler BLAuditLogReceivedHandlerEvent;

        event BLTraceLogReceivedHandler BLTraceLogReceivedHandlerEvent;

        void WriteUiAuditLog(string DBKey, AuditTrailLoggerInfo auditTrailLoggerInfo);

        void WriteUiInternalLog(InternalLoggerInfo internalLoggerInfo);

        void WriteUiTraceLog(TraceLoggerInfo traceLoggerInfo);
    }
}

using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// An audit trail entry.
    /// </summary>
    [DataContract]
    public class AuditTrailLoggerInfo
    {
        [DataMember]
        public string Message { get; set; }
    }

    /// <summary>
    /// An internal log entry.
    /// </summary>
    [DataContract]
    public class InternalLoggerInfo
    {
        [DataMember]
        public string Message { get; set; }
    }

    /// <summary>
    /// A trace log entry.
    /// </summary>
    [DataContract]
    public class TraceLoggerInfo
    {
        [DataMember]
        public string Message { get; set; }
    }
}

using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// Outcome of an operation. Spellings of one outcome share one value: SUCCEEDED, Successful and
    /// SUCCESSFUL; FAILED, Failed and Failure; CANCELLED and Cancelled.
    /// </summary>
    [DataContract]
    public enum OperationStatus
    {
        [EnumMember] Successful,
        SUCCEEDED = Successful,
        SUCCESSFUL = Successful,
        [EnumMember] Failed,
        FAILED = Failed,
        Failure = Failed,
        [EnumMember] Cancelled,
        CANCELLED = Cancelled,
        [EnumMember] ERROR,
        [EnumMember] InternalServerError,
        [EnumMember] UnhandledError,
        [EnumMember] Undefined
    }

    /// <summary>
    /// Status of a finished operation with the error that made it fail, if any. A status built
    /// without arguments is a success.
    /// </summary>
    [DataContract]
    public class FAOperationStatusInfo
    {
        public FAOperationStatusInfo()
            : this(OperationStatus.Successful, null)
        {
        }

        public FAOperationStatusInfo(OperationStatus status)
            : this(status, null)
        {
        }

        public FAOperationStatusInfo(OperationStatus status, ErrorInfo error)
        {
            Status = status;
            Error = error;
        }

        [DataMember]
        public OperationStatus Status { get; private set; }

        [DataMember]
        public ErrorInfo Error { get; private set; }
    }
}

using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// Kind of an error. COMMUNICATION and CommunicationError are one kind.
    /// </summary>
    [DataContract]
    public enum ErrorType
    {
        [EnumMember] General,
        [EnumMember] Operation,
        [EnumMember] CommunicationError,
        COMMUNICATION = CommunicationError,
        [EnumMember] CriticalError,
        [EnumMember] InternalError,
        [EnumMember] ServerError,
        [EnumMember] SystemInteralError
    }

    /// <summary>
    /// How serious an error is.
    /// </summary>
    [DataContract]
    public enum ErrorCriticality
    {
        [EnumMember] INFORMATION,
        [EnumMember] Low,
        [EnumMember] Medium,
        [EnumMember] Warning,
        [EnumMember] Severe,
        [EnumMember] Critical
    }

    /// <summary>
    /// An error reported by the host or by a client: what happened, why, and what to do about it.
    /// </summary>
    [DataContract]
    public class ErrorInfo
    {
        public ErrorInfo(ErrorType errorType, string description, string reason, string remedy, string stackTraceMessage, ErrorCriticality criticality)
        {
            ErrorType = errorType;
            Description = description;
            Reason = reason;
            Remedy = remedy;
            StackTraceMessage = stackTraceMessage;
            Criticality = criticality;
        }

        [DataMember]
        public ErrorType ErrorType { get; private set; }

        [DataMember]
        public string Description { get; private set; }

        [DataMember]
        public string Reason { get; private set; }

        [DataMember]
        public string Remedy { get; private set; }

        [DataMember]
        public string StackTraceMessage { get; private set; }

        [DataMember]
        public ErrorCriticality Criticality { get; private set; }
    }
}

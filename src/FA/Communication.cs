using System;
using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// The request an error response concerns.
    /// </summary>
    public enum ErrorReceivedFrom
    {
        ConnectRequest,
        DisconnectRequest,
        Transaction
    }

    /// <summary>
    /// Tells that a connection was aborted.
    /// </summary>
    [DataContract]
    public class FAAbortMessage
    {
        public FAAbortMessage(Guid communicationReference)
        {
            CommunicationReference = communicationReference;
        }

        [DataMember]
        public Guid CommunicationReference { get; private set; }
    }

    /// <summary>
    /// Asks to abort a connection.
    /// </summary>
    [DataContract]
    public class FAAbortRequest
    {
        [DataMember]
        public Guid CommunicationReference { get; set; }
    }

    /// <summary>
    /// A bus protocol.
    /// </summary>
    [DataContract]
    public class FABusCategory
    {
        [DataMember]
        public string Name { get; set; }
    }
}

// Stand-in for part of the FDT .NET common components (outside code, not served by any registry):
// only the members the service clients, the host stand-in and the tests use.
using System;
using System.Runtime.Serialization;

namespace Fdt.Communication
{
    /// <summary>
    /// Request to connect to a device.
    /// </summary>
    [DataContract]
    public class ConnectRequest
    {
        [DataMember]
        public string Address { get; set; }
    }

    /// <summary>
    /// Answer to a connect request: the reference of the new connection.
    /// </summary>
    [DataContract]
    public class ConnectResponse
    {
        [DataMember]
        public Guid CommunicationReference { get; set; }
    }

    /// <summary>
    /// Request to end a connection.
    /// </summary>
    [DataContract]
    public class DisconnectRequest
    {
        [DataMember]
        public Guid CommunicationReference { get; set; }
    }

    /// <summary>
    /// Answer to a disconnect request.
    /// </summary>
    [DataContract]
    public class DisconnectResponse
    {
        [DataMember]
        public Guid CommunicationReference { get; set; }
    }

    /// <summary>
    /// Data to send to a device over a connection.
    /// </summary>
    [DataContract]
    public class TransactionRequest
    {
        [DataMember]
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Data a device answered.
    /// </summary>
    [DataContract]
    public class TransactionResponse
    {
        [DataMember]
        public byte[] Data { get; set; }
    }
}

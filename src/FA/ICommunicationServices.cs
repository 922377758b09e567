using System;
using System.Collections.Generic;
using Fdt.Communication;

namespace FA
{
    /// <summary>
    /// Raised with the answer to a connect request.
    /// </summary>
    public delegate void ConnectResponseEvent(string uniqueDeviceTag, string invokeId, ConnectResponse response);

    /// <summary>
    /// Raised with the answer to a disconnect request.
    /// </summary>
    public delegate void DisconnectResponseEvent(string uniqueDeviceTag, string invokeId, DisconnectResponse response);

    /// <summary>
    /// Raised with the answers to a transaction request.
    /// </summary>
    public delegate void TransactionResponseEvent(string uniqueDeviceTag, string invokeId, List<TransactionResponse> response);

    /// <summary>
    /// Raised when a request failed, with the request it concerns.
    /// </summary>
    public delegate void ErrorResponseEvent(string uniqueDeviceTag, string invokeId, FAOperationStatusInfo statusInfo, ErrorReceivedFrom receivedFrom);

    /// <summary>
    /// Called when a connection was aborted.
    /// </summary>
    public delegate void FAAbortCallback(FAAbortMessage abortMessage);

    /// <summary>
    /// Connections to field devices and the transactions sent over them; the answers are raised as
    /// events with the invoke id of the request.
    /// </summary>
    public interface ICommunicationServices
    {
        event ConnectResponseEvent ConnectResponseReceived;

        event DisconnectResponseEvent DisconnectResponseReceived;

        event TransactionResponseEvent TransactionResponseReceived;

        event ErrorResponseEvent ErrorResponseReceived;

        bool ConnectRequest(string uniqueDeviceTag, string invokeId, ConnectRequest request, FAAbortCallback abortCallback);

        bool DisconnectRequest(string uniqueDeviceTag, string invokeId, DisconnectRequest request);

        bool TransactionRequest(string uniqueDeviceTag, string invokeId, List<TransactionRequest> request, Guid communicationReference);

        List<FABusCategory> GetSupportedProtocols(string uniqueDeviceTag);

        void Abort(string uniqueDeviceTag, FAAbortRequest abortRequest);

        bool CancelTransaction(string invokeId);
    }
}

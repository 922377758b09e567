using System;
using System.Collections.Generic;
using System.ServiceModel;
using FA;
using FAService.FaultContracts;
using Fdt.Communication;

namespace FAService
{
    /// <summary>
    /// Connections to field devices and the transactions sent over them. channelPath names the
    /// channel to use; null lets the host use the channel the device is placed under.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFACommunicationServicesCallback))]
    public interface IFACommunicationServices
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginConnect(Guid sessionId, string uniqueDeviceTag, string invokeId, ConnectRequest request, string channelPath,
            AsyncCallback callback, object asyncState);

        ConnectResponse EndConnect(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginDisconnect(Guid sessionId, string uniqueDeviceTag, DisconnectRequest request, string channelPath,
            AsyncCallback callback, object asyncState);

        DisconnectResponse EndDisconnect(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginCommunicationRequest(Guid sessionId, string uniqueDeviceTag, string invokeId, List<TransactionRequest> request,
            Guid communicationReference, string channelPath, AsyncCallback callback, object asyncState);

        List<TransactionResponse> EndCommunicationRequest(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        List<FABusCategory> GetSupportedProtocols(Guid sessionId, string uniqueDeviceTag);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void Abort(Guid sessionId, string uniqueDeviceTag, FAAbortRequest abortRequest);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void CancelRequest(string invokeId);
    }

    /// <summary>
    /// Notices of the host about the connections of a session.
    /// </summary>
    public interface IFACommunicationServicesCallback
    {
        /// <summary>
        /// A connection of the device was aborted.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnAbort(string uniqueDeviceTag, FAAbortMessage abortMessage);
    }
}

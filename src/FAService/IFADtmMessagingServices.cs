/*
 * Carries messages between a client session and device DTMs over a duplex channel. The client
 * calls Initialize with its session id, then sends message streams to a device named by its unique
 * tag, and can cancel a send by the transaction id it supplied with it. The host reports DTM
 * events, the start, commit and close of transactions, and UI message progress back through the
 * callback interface, each as a one-way call.
 */
using System;
using System.IO;
using System.ServiceModel;
using FA;
using FAService.FaultContracts;
using Fdt;
using Fdt.Frame.Storage;

namespace FAService
{
    /// <summary>
    /// Messages exchanged with the DTM of a device.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFADtmMessagingServicesCallback))]
    public interface IFADtmMessagingServices
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        /// <summary>
        /// Sends a stream of messages to the device's DTM and returns its answer.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        [FaultContract(typeof(FAOperationCancelledFault))]
        IAsyncResult BeginSendMessages(Guid sessionId, string uniqueDeviceTag, MemoryStream request, Guid transactionId,
            AsyncCallback callback, object asyncState);

        /// <summary>
        /// Completes BeginSendMessages as one service operation. A cancelled send ends here in
        /// FAOperationCancelledFault.
        /// </summary>
        MemoryStream EndSendMessages(IAsyncResult asyncResult);

        /// <summary>
        /// Takes the transactionId given to BeginSendMessages. It fails with
        /// FAOperationCancelFailedFault when no such send is running.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationCancelFailedFault))]
        void CancelSendMessages(Guid transactionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FADtmMessageTypes GetDtmMessageTypes(Guid sessionId, string uniqueDeviceTag);
    }

    /// <summary>
    /// Notices of the host about the DTMs of a session.
    /// </summary>
    public interface IFADtmMessagingServicesCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnDtmEventOccured(Guid sessionId, string uniqueDeviceTag, MemoryStream eventMessages);

        [OperationContract(IsOneWay = true)]
        void OnTransactionStarted(Guid sessionId, string uniqueDeviceTag);

        [OperationContract(IsOneWay = true)]
        void OnTransactionCommitted(Guid sessionId, string uniqueDeviceTag, FdtList<DataSubsetInfo> changedDataSubsetsInfo);

        [OperationContract(IsOneWay = true)]
        void OnTransactionClosed(Guid sessionId, string uniqueDeviceTag);

        [OperationContract(IsOneWay = true)]
        void OnUiMessageProgress(FAProgressInfo<MemoryStream> progressInfo);
    }
}

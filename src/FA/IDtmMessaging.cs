using System;
using System.IO;
using Fdt;
using Fdt.Frame.Storage;

namespace FA
{
    /// <summary>
    /// Raised with the event messages a device's DTM sent.
    /// </summary>
    public delegate void DtmEventOccuredDelegate(string uniqueDeviceTag, MemoryStream eventMessages);

    /// <summary>
    /// Raised with the progress of a message exchange.
    /// </summary>
    public delegate void DtmMessageProgressDelegate(FAProgressInfo<MemoryStream> progressInfo);

    /// <summary>
    /// Raised when a DTM transaction has started.
    /// </summary>
    public delegate void TransactionStartedDelegate(string uniqueDeviceTag);

    /// <summary>
    /// Raised when a DTM transaction was committed, with the data it changed.
    /// </summary>
    public delegate void TransactionCommittedDelegate(string uniqueDeviceTag, FdtList<DataSubsetInfo> changedDataSubsetsInfo);

    /// <summary>
    /// Raised when a DTM transaction was closed.
    /// </summary>
    public delegate void TransactionClosedDelegate(string uniqueDeviceTag);

    /// <summary>
    /// Message exchange with the DTM of a device.
    /// </summary>
    public interface IDtmMessaging
    {
        event DtmEventOccuredDelegate DtmEventOccuredEvent;

        event DtmMessageProgressDelegate DtmMessageProgressEvent;

        event TransactionCommittedDelegate TransactionCommittedEvent;

        event TransactionStartedDelegate TransactionStartedEvent;

        event TransactionClosedDelegate TransactionClosedEvent;

        IAsyncResult BeginSendMessages(string uniqueDeviceTag, MemoryStream request, Guid transactionId, AsyncCallback callback, object asyncState);

        /// <summary>
        /// Returns the DTM's answer, or null when the exchange was cancelled.
        /// </summary>
        MemoryStream EndSendMessages(IAsyncResult asyncResult);

        void CancelSendMessages(Guid transactionId);

        FADtmMessageTypes GetDtmMessageTypes(string uniqueDeviceTag);
    }
}

/*
 * Defines a duplex WCF contract for online work on a loaded device: listing and executing
 * functions, listing and generating reports, uploading and downloading, reading status and
 * supported transfers, and comparing data offline or online. Every Begin method takes a
 * transaction id. Five of them, execute, report, upload, download and offline compare, also
 * declare FAOperationCancelledFault and have a Cancel method keyed by that id alone. A cancel that
 * fails faults with FAOperationCancelFailedFault, and other failures fault with FAOperationFault.
 * The callback pushes one-way notices of printing, status, functions, instance data state,
 * progress and parameter changes.
 */
using System;
using System.ServiceModel;
using FA;
using FA.Interfaces.GenericDataTypes;
using FAService.FaultContracts;
using Fdt.Dtm;
using Fdt.Dtm.Comparison;
using Fdt.Dtm.Functions;
using Fdt.Dtm.Reporting;

namespace FAService
{
    /// <summary>
    /// Online services of a loaded device: functions, reports, transfers, status and comparison.
    /// Operations that start work on the device take the transaction id that cancels it.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFADeviceServicesCallback))]
    [ServiceKnownType(typeof(FunctionItem))]
    public interface IFADeviceServices
    {
        /// <summary>
        /// Declares no fault contract, so failures here are not typed faults.
        /// </summary>
        [OperationContract]
        void Initialize(Guid sessionId);

        /// <summary>
        /// Returns the same FunctionInfo type that OnFunctionChanged pushes later.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FunctionInfo GetFunctionInfos(Guid sessionId, string uniqueDeviceTag);

        /// <summary>
        /// inputParameters is typed object; FunctionItem is declared as a known type on this
        /// contract, and any other runtime type passed here must be known to the serializer too.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        [FaultContract(typeof(FAOperationCancelledFault))]
        IAsyncResult BeginExecuteCommand(Guid sessionId, string uniqueDeviceTag, int functionId, object inputParameters,
            Guid transactionId, AsyncCallback callback, object asyncState);

        /// <summary>
        /// FAOperationFault or FAOperationCancelledFault from the Begin declaration is raised here
        /// when End is called.
        /// </summary>
        FunctionResult EndExecuteCommand(IAsyncResult asyncResult);

        /// <summary>
        /// Only FAOperationCancelFailedFault is declared: this call reports only a failed cancel,
        /// while the cancelled operation reports its end from its own End call.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationCancelFailedFault))]
        void CancelExecuteCommand(Guid transactionId);

        /// <summary>
        /// functionItem is typed object as well, so it relies on the same known-type rule as
        /// inputParameters.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        [FaultContract(typeof(FAOperationCancelledFault))]
        IAsyncResult BeginGenerateReport(Guid sessionId, string uniqueDeviceTag, object functionItem, Guid transactionId,
            AsyncCallback callback, object asyncState);

        /// <summary>
        /// Returns an untyped object; the caller must know what report type to expect.
        /// </summary>
        object EndGenerateReport(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationCancelFailedFault))]
        void CancelGenerateReport(Guid transactionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        ReportInfo GetAvailableReportInfos(Guid sessionId, string uniqueDeviceTag);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        [FaultContract(typeof(FAOperationCancelledFault))]
        IAsyncResult BeginUpload(Guid sessionId, string uniqueDeviceTag, Guid transactionId, AsyncCallback callback, object asyncState);

        /// <summary>
        /// Upload and download return nothing, so success is an End call that completes without a
        /// fault.
        /// </summary>
        void EndUpload(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationCancelFailedFault))]
        void CancelUpload(Guid transactionId);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        [FaultContract(typeof(FAOperationCancelledFault))]
        IAsyncResult BeginDownload(Guid sessionId, string uniqueDeviceTag, Guid transactionId, AsyncCallback callback, object asyncState);

        void EndDownload(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationCancelFailedFault))]
        void CancelDownload(Guid transactionId);

        /// <summary>
        /// Takes a transaction id but has no Cancel method and no cancelled fault, unlike upload
        /// and download.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginReadDeviceStatus(Guid sessionId, string uniqueDeviceTag, Guid transactionId, AsyncCallback callback, object asyncState);

        /// <summary>
        /// Returns the same DeviceStatus type that OnDeviceStatusChanged pushes.
        /// </summary>
        DeviceStatus EndReadDeviceStatus(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        SupportedTransfer GetSupportedTransfer(Guid sessionId, string uniqueDeviceTag);

        /// <summary>
        /// Compares the given data with the data the host holds for the device (under dbKey when
        /// one is given).
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        [FaultContract(typeof(FAOperationCancelledFault))]
        IAsyncResult BeginCompareOfflineData(Guid sessionId, string uniqueDeviceTag, string dbKey, FAInstanceDataInfo dataToBeCompared,
            Guid transactionId, AsyncCallback callback, object asyncState);

        /// <summary>
        /// Offline and online compares return the same ComparisonResult type.
        /// </summary>
        ComparisonResult EndCompareOfflineData(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationCancelFailedFault))]
        void CancelCompareOfflineData(Guid transactionId);

        /// <summary>
        /// Compares the data the host holds for the device with the data in the device.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginCompareOnlineData(Guid sessionId, string uniqueDeviceTag, Guid transactionId, AsyncCallback callback, object asyncState);

        /// <summary>
        /// Like BeginReadDeviceStatus, this online compare takes a transaction id but has no Cancel
        /// method or cancelled fault.
        /// </summary>
        ComparisonResult EndCompareOnlineData(IAsyncResult asyncResult);
    }

    /// <summary>
    /// Notices of the host about the devices of a session.
    /// </summary>
    public interface IFADeviceServicesCallback
    {
        /// <summary>
        /// A report the host printed.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnPrint(Guid sessionId, string uniqueDeviceTag, string report);

        [OperationContract(IsOneWay = true)]
        void OnDeviceStatusChanged(Guid sessionId, string uniqueDeviceTag, DeviceStatus deviceStatus);

        [OperationContract(IsOneWay = true)]
        void OnFunctionChanged(Guid sessionId, string uniqueDeviceTag, FunctionInfo functions);

        [OperationContract(IsOneWay = true)]
        void OnInstanceDataStateChanged(Guid sessionId, string uniqueDeviceTag, InstanceDataState instanceDataState);

        /// <summary>
        /// Unlike the other notices here, it carries no session id, only the device tag.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnProgress(string uniqueDeviceTag, FAProgressInfo progressInfo);

        /// <summary>
        /// The parameter is passed as a plain string.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnParameterChanged(Guid sessionId, string uniqueDeviceTag, string parameter);
    }
}

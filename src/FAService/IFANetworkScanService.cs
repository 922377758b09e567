using System;
using System.Collections.Generic;
using System.ServiceModel;
using FA;
using FAService.DataContracts;
using FAService.FaultContracts;

namespace FAService
{
    /// <summary>
    /// Scans of the network channels of a device for the devices connected to them.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFANetworkScanServiceCallback))]
    public interface IFANetworkScanService
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        /// <summary>
        /// Returns the devices found on the channels (only those of the project when asked so).
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        [FaultContract(typeof(FAOperationCancelledFault))]
        IAsyncResult BeginScan(Guid sessionId, Guid transactionId, Guid projectId, List<string> channelIds, string uniqueDeviceTag,
            bool showOnlyProjectDevices, AsyncCallback callback, object asyncState);

        List<FADeviceScanInfo> EndScan(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationCancelFailedFault))]
        void CancelScan(Guid transactionId);

        /// <summary>
        /// Returns the devices found on the device's channels by earlier scans.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginStatusUpdate(Guid sessionId, Guid transactionId, Guid projectId, string uniqueDeviceTag,
            AsyncCallback callback, object asyncState);

        List<FADeviceScanInfo> EndStatusUpdate(IAsyncResult asyncResult);
    }

    /// <summary>
    /// Notices of the host about running scans.
    /// </summary>
    public interface IFANetworkScanServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnProgress(string uniqueDeviceTag, FAProgressInfo progressInfo);
    }
}

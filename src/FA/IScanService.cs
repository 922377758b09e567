using System;
using System.Collections.Generic;
using FAService.DataContracts;

namespace FA
{
    /// <summary>
    /// Raised with the devices a scan or status update found.
    /// </summary>
    public delegate void ScanResponseEvent(Guid projectId, string uniqueDeviceTag, string invokeId, List<FADeviceScanInfo> scanData,
        FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Scans of the network channels of a device.
    /// </summary>
    public interface IScanService
    {
        event ScanResponseEvent ScanResponseReceived;

        event ScanResponseEvent StatusResponseReceived;

        event ProgressCallbackHandler ProgressCallbackReceived;

        bool ScanRequest(Guid transactionId, Guid projectId, List<string> channelIds, string uniqueDeviceTag, bool showOnlyProjectDevices);

        bool StatusUpdateRequest(Guid transactionId, Guid projectId, string uniqueDeviceTag);

        void CancelScan(Guid transactionId);
    }
}

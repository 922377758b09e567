using System;
using Fdt.Dtm.Comparison;

namespace FA
{
    /// <summary>
    /// Raised with the result of a comparison.
    /// </summary>
    public delegate void CompareResponseEvent(string dbKey, string uniqueDeviceTag, Guid transactionId, ComparisonResult comparisonResult,
        FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Comparison of a device's data: given data against the stored data, or stored data against
    /// the device.
    /// </summary>
    public interface IDtmCompare
    {
        event CompareResponseEvent CompareResponseReceived;

        Guid CompareOfflineData(string uniqueDeviceTag, FAInstanceDataInfo dataToBeCompared, string dbKey);

        Guid CompareOfflineData(string uniqueDeviceTag, FAInstanceDataInfo dataToBeCompared);

        Guid CompareOnlineData(string uniqueDeviceTag);

        void CancelCompare(Guid transactionId);
    }
}

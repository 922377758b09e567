using System;
using FA.Interfaces.GenericDataTypes;
using Fdt.Dtm;

namespace FA
{
    /// <summary>
    /// Raised when an upload from a device has finished.
    /// </summary>
    public delegate void UploadNotificationDelegate(string uniqueDeviceTag, Guid transactionId, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Raised when a download to a device has finished.
    /// </summary>
    public delegate void DownloadNotificationDelegate(string uniqueDeviceTag, Guid transactionId, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Raised with the status read from a device.
    /// </summary>
    public delegate void DeviceStatusNotificationDelegate(string uniqueDeviceTag, Guid transactionId, DeviceStatus deviceStatus,
        FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Transfers between a DTM and its device, and the reading of the device's status.
    /// </summary>
    public interface IDtmOnlineOperations
    {
        event UploadNotificationDelegate UploadNotificationEvent;

        event DownloadNotificationDelegate DownloadNotificationEvent;

        event DeviceStatusNotificationDelegate DeviceStatusNotificationEvent;

        Guid Upload(string uniqueDeviceTag);

        void CancelUpload(Guid transactionId);

        Guid Download(string uniqueDeviceTag);

        void CancelDownload(Guid transactionId);

        SupportedTransfer GetSupportedTransfer(string uniqueDeviceTag);

        Guid GetDeviceStatus(string uniqueDeviceTag);
    }
}

using FA.Interfaces.GenericDataTypes;
using Fdt.Dtm;

namespace FA
{
    /// <summary>
    /// Raised when the state of a device's instance data has changed.
    /// </summary>
    public delegate void InstanceDataStateNotificationHandler(string uniqueDeviceTag, InstanceDataState instanceDataState);

    /// <summary>
    /// Raised when the status of a device has changed.
    /// </summary>
    public delegate void DeviceStatusChangedHandler(string uniqueDeviceTag, DeviceStatus deviceStatus);

    /// <summary>
    /// Notices of the host about the devices.
    /// </summary>
    public interface IDtmGeneralEvents
    {
        event InstanceDataStateNotificationHandler InstanceDataStateChangedEvent;

        event DeviceStatusChangedHandler DeviceStatusChangedEvent;
    }
}

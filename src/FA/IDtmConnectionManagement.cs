using FA.DataTypes;

namespace FA
{
    /// <summary>
    /// Raised when the presentation of a device turns online or offline.
    /// </summary>
    public delegate void PresentationStateChangedHandler(string uniqueDeviceTag, OnlineState onlineState);

    /// <summary>
    /// Raised when communication with a device starts or stops.
    /// </summary>
    public delegate void CommunicationInProgressHandler(string uniqueDeviceTag, bool isCommunicating);

    /// <summary>
    /// Raised when setting or unsetting a communication link has finished; for a set link, a
    /// handler that returns true asks for the error to be reported as well.
    /// </summary>
    public delegate bool CommunicationCompleted(string uniqueDeviceTag, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Raised when the communication link of a device is set or unset.
    /// </summary>
    public delegate void CommunicationSetHandler(string uniqueDeviceTag, bool isCommunicationSet);

    /// <summary>
    /// Communication link of the devices and the host's notices about it.
    /// </summary>
    public interface IDtmConnectionManagement
    {
        event CommunicationCompleted SetCommunicationCompletedEvent;

        event CommunicationCompleted UnsetCommunicationCompletedEvent;

        event CommunicationSetHandler CommunicationSetEvent;

        event CommunicationInProgressHandler CommunicationInProgressEvent;

        event PresentationStateChangedHandler PresentationStateChangedEvent;

        void SetCommunicationLink(string uniqueDeviceTag);

        void UnsetCommunicationLink(string uniqueDeviceTag);
    }
}

namespace FA
{
    /// <summary>
    /// Raised with the device an error concerns (empty when none) and the failed status.
    /// </summary>
    public delegate void ErrorHandler(string uniqueDeviceTag, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Raised with the device a progress concerns and the progress.
    /// </summary>
    public delegate void ProgressCallbackHandler(string uniqueDeviceTag, FAProgressInfo progressInfo);

    /// <summary>
    /// Errors and progress that the host reports, whichever client received them.
    /// </summary>
    public interface IFAServiceEvents
    {
        event ErrorHandler ErrorEvent;

        event ProgressCallbackHandler ProgressCallbackEvent;
    }
}

namespace FA
{
    /// <summary>
    /// Raised when a parameter of a device has changed.
    /// </summary>
    public delegate void OnparameterChangeDelegate(string uniqueDeviceTag, string parameter);

    /// <summary>
    /// Parameter changes of the devices.
    /// </summary>
    public interface IDtmOnparameterChanged
    {
        event OnparameterChangeDelegate OnParameterChangeEvent;
    }
}

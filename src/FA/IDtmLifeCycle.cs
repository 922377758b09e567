using FA.DataTypes;
using FA.FdtFacilitation;
using Fdt.Dtm;

namespace FA
{
    /// <summary>
    /// Raised when an operation on a device has finished: whether it succeeded, and its status.
    /// </summary>
    public delegate void FunctionCompletedHandler(string uniqueDeviceTag, bool isSuccess, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Life cycle of the device (DTM) instances: prepare, load, reload and unload, with their
    /// results raised as events.
    /// </summary>
    public interface IDtmLifeCycle
    {
        event FunctionCompletedHandler CheckAndPrepareLoadCompletedEvent;

        event FunctionCompletedHandler DtmLoadedEvent;

        event FunctionCompletedHandler DtmReLoadedEvent;

        event FunctionCompletedHandler DtmUnLoadedEvent;

        void CheckAndPrepareLoad(string uniqueDeviceTag, string deviceDisplayLabel, FADevicePathInfo devicePathInfo,
            FADeviceTypeInfo typeInfo, FADtmInfo dtmInfo, FAInstanceConfig instanceConfig, FAInstanceDataInfo instanceDataInfo);

        void Load(string uniqueDeviceTag);

        void Reload(string uniqueDeviceTag, FAInstanceDataInfo instanceDataInfo, FADtmInfo dtmInfo);

        void Unload(string uniqueDeviceTag);

        TypeInfo GetTypeInfo(string uniqueDeviceTag);

        DtmContextInfo GetDtmContextInfo(string uniqueDeviceTag, FADeviceTypeInfo typeInfo);

        void AddBLInstanceInfo(BLInstanceInfo instanceInfo);

        void RemoveBLInstanceInfo(string BLKey);
    }
}

using System;

namespace FA
{
    /// <summary>
    /// Raised with the record infos asked for, newest first.
    /// </summary>
    public delegate void RecordInfosRetrievedDelegate(PersistentDataRecords persistentDataRecords, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Raised when saving the data of a device has finished.
    /// </summary>
    public delegate void DataSavedDelegate(string uniqueDeviceTag, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Records of device data kept by the host.
    /// </summary>
    public interface IDtmDataPersistency
    {
        event RecordInfosRetrievedDelegate RecordInfosRetrievedEvent;

        event DataSavedDelegate DataSavedEvent;

        void SaveData(string uniqueDeviceTag, string newRecordLabel, FAPersistentData persistentData, InstanceDataType persistencyType,
            string recordIdToOverwrite = "");

        FAPersistentData ReadData(string uniqueDeviceTag, string dbKey, string dataRecordId, InstanceDataType instanceDataType,
            FAFdtVersion fdtVersion);

        byte[] GetPersistentData(string uniqueDeviceTag);

        /// <summary>
        /// Starts reading the record infos kept under the key and returns the tracking id.
        /// </summary>
        Guid GetRecordInfosForDevice(string uniqueDeviceTag, string dbKey);

        /// <summary>
        /// Starts reading the record infos of the devices of the type and returns the tracking id.
        /// </summary>
        Guid GetRecordInfosForDeviceType(FADeviceTypeInfo deviceTypeInfo);

        PersistentDataRecord GetDataRecordByRecordId(string uniqueDeviceTag, string dbKey, string recordId);

        PersistentDataState GetPersistentDataState(string uniqueDeviceTag);
    }
}

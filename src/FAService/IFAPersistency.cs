/*
 * Stores and reads device data records on the host for a client session. After Initialize, data is
 * saved per device tag, records are read by database key and record id, and record lists are
 * fetched for one device or for a device type. The saves and the record-list queries use the
 * Begin/End asynchronous pattern, and progress is reported through the one-way OnProgress
 * callback.
 */
using System;
using System.ServiceModel;
using FA;
using FAService.FaultContracts;

namespace FAService
{
    /// <summary>
    /// Records of device data kept by the host, per device and database key.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFAPersistencyCallback))]
    public interface IFAPersistency
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        /// <summary>
        /// Saves the data as a new record, or over the record recordIdToOverwrite when it is not
        /// empty.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginSaveData(Guid sessionId, string uniqueDeviceTag, string newRecordLabel, FAPersistentData persistentData,
            InstanceDataType persistencyType, string recordIdToOverwrite, AsyncCallback callback, object asyncState);

        void EndSaveData(IAsyncResult asyncResult);

        /// <summary>
        /// Reads name the record by dbKey and dataRecordId, the same key and id that
        /// GetDataRecordByRecordId takes.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FAPersistentData ReadData(Guid sessionId, string uniqueDeviceTag, string dbKey, string dataRecordId,
            InstanceDataType instanceDataType, FAFdtVersion fdtVersion);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        byte[] GetPersistentData(Guid sessionId, string uniqueDeviceTag);

        /// <summary>
        /// Begin and End form one operation; End returns the records found for dbKey, and
        /// trackingId travels with the request.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginGetRecordInfosForDevice(Guid sessionId, string dbKey, Guid trackingId, AsyncCallback callback, object asyncState);

        PersistentDataRecords EndGetRecordInfosForDevice(IAsyncResult asyncResult);

        /// <summary>
        /// Works like the device query but is keyed by device type information instead of one
        /// device's dbKey.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginGetRecordInfosForDeviceType(Guid sessionId, FADeviceTypeInfo deviceTypeInfo, Guid trackingId,
            AsyncCallback callback, object asyncState);

        PersistentDataRecords EndGetRecordInfosForDeviceType(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        PersistentDataRecord GetDataRecordByRecordId(Guid sessionId, string dbKey, string recordId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        PersistentDataState GetPersistentDataState(Guid sessionId, string uniqueDeviceTag);
    }

    /// <summary>
    /// Notices of the host about persisting.
    /// </summary>
    public interface IFAPersistencyCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnProgress(FAProgressInfo progressInfo);
    }
}

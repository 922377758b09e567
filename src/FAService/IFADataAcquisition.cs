/*
 * Defines a duplex WCF contract for asynchronously getting the data description of a device,
 * reading values and writing values. Each is a Begin/End pair keyed by session, device tag,
 * acquisition type and an operation id. The callback pushes one-way notices of changed
 * descriptions and values, of changes in the device or DTM, and of progress.
 */
using System;
using System.ServiceModel;
using FA;
using FA.DataTypes;
using FAService.FaultContracts;
using Fdt;
using Fdt.Dtm.DataAccess;

namespace FAService
{
    /// <summary>
    /// Reading and writing the data of a device.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFADataAcquisitionCallback))]
    public interface IFADataAcquisition
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginGetDataInfo(Guid sessionId, string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType,
            Guid operationId, AsyncCallback callback, object asyncState);

        /// <summary>
        /// Has no OperationContract: WCF binds each End method to its Begin method, and a fault
        /// declared there is raised when End is called.
        /// </summary>
        DataInfo EndGetDataInfo(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginReadData(Guid sessionId, string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType,
            FdtList<ReadRequest> request, Guid operationId, AsyncCallback callback, object asyncState);

        /// <summary>
        /// Read and write both return lists of ResponseInfo, one FdtList per request list.
        /// </summary>
        FdtList<ResponseInfo> EndReadData(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginWriteData(Guid sessionId, string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType,
            FdtList<WriteRequest> request, Guid operationId, AsyncCallback callback, object asyncState);

        FdtList<ResponseInfo> EndWriteData(IAsyncResult asyncResult);
    }

    /// <summary>
    /// Notices of the host about the data of the devices of a session.
    /// </summary>
    public interface IFADataAcquisitionCallback
    {
        /// <summary>
        /// The two change notices carry only id references, not the changed data itself.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnDataInfoChanged(Guid sessionId, string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType, FdtList<IdReference> idRef);

        [OperationContract(IsOneWay = true)]
        void OnDataValueChanged(Guid sessionId, string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType, FdtList<IdReference> idRef);

        [OperationContract(IsOneWay = true)]
        void OnModifiedInDevice(Guid sessionId, string uniqueDeviceTag, bool isModifiedOnline);

        [OperationContract(IsOneWay = true)]
        void OnModifiedInDtm(Guid sessionId, string uniqueDeviceTag, bool isModifiedInDtm);

        [OperationContract(IsOneWay = true)]
        void OnProgress(FAProgressInfo progressInfo);

        /// <summary>
        /// Unlike OnProgress, its progress info carries an array of ResponseInfo, the element type
        /// EndReadData and EndWriteData return.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnReadWriteDataProgress(FAProgressInfo<ResponseInfo[]> progressInfo);
    }
}

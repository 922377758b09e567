/*
 * Defines a duplex WCF contract for the life of device instances in a session: preparing one,
 * loading, reloading and unloading it, and setting or unsetting its communication link. Each
 * life-cycle step is an asynchronous Begin/End pair whose End returns nothing, so a step succeeds
 * when End completes without a fault. BeginLoadInstance takes only the tag; the description of the
 * device arrives through BeginCheckAndPrepareLoad, since the contract gives loading no other
 * input. The interface also offers type and context queries and adding or removing BL instance
 * info. The callback reports presentation state, communication activity and link status one-way.
 */
using System;
using System.ServiceModel;
using FA;
using FA.DataTypes;
using FA.FdtFacilitation;
using FAService.FaultContracts;
using Fdt.Dtm;

namespace FAService
{
    /// <summary>
    /// Life cycle of the device (DTM) instances of a session and their communication link.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFADevInstanceMgmtCallback))]
    public interface IFADevInstanceMgmt
    {
        /// <summary>
        /// Declares no fault contract, unlike the operations below.
        /// </summary>
        [OperationContract]
        void Initialize(Guid sessionId);

        /// <summary>
        /// Describes a device to the host and prepares its DTM instance for loading.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginCheckAndPrepareLoad(Guid sessionId, string uniqueDeviceTag, string deviceDisplayLabel,
            FADevicePathInfo devicePathInfo, FADeviceTypeInfo typeInfo, FADtmInfo dtmInfo,
            FAInstanceConfig instanceConfig, FAInstanceDataInfo instanceDataInfo, AsyncCallback callback, object asyncState);

        /// <summary>
        /// A failure of the asynchronous step is raised here, when End is called, as the
        /// FAOperationFault declared on the Begin method.
        /// </summary>
        void EndCheckAndPrepareLoad(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginLoadInstance(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState);

        void EndLoadInstance(IAsyncResult asyncResult);

        /// <summary>
        /// Takes instance data and DTM info again, which BeginLoadInstance does not.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginReloadInstance(Guid sessionId, string uniqueDeviceTag, FAInstanceDataInfo instanceDataInfo,
            FADtmInfo dtmInfo, AsyncCallback callback, object asyncState);

        void EndReloadInstance(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginUnloadInstance(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState);

        void EndUnloadInstance(IAsyncResult asyncResult);

        /// <summary>
        /// Sets the communication link of a loaded device.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginConnect(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState);

        /// <summary>
        /// Differs from IFACommunicationServices.BeginConnect, which takes a ConnectRequest and a
        /// channel path; here only the tag is given.
        /// </summary>
        void EndConnect(IAsyncResult asyncResult);

        /// <summary>
        /// Unsets the communication link of a device.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginDisconnect(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState);

        void EndDisconnect(IAsyncResult asyncResult);

        /// <summary>
        /// Synchronous, unlike the life-cycle calls around it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        TypeInfo GetTypeInfo(Guid sessionId, string uniqueDeviceTag);

        /// <summary>
        /// Takes the same FADeviceTypeInfo type that BeginCheckAndPrepareLoad receives.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginGetDtmContextInfo(Guid sessionId, string uniqueDeviceTag, FADeviceTypeInfo typeInfo,
            AsyncCallback callback, object asyncState);

        DtmContextInfo EndGetDtmContextInfo(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void AddBLInstanceInfo(Guid sessionId, BLInstanceInfo instanceInfo);

        /// <summary>
        /// Removal takes only a key string, while AddBLInstanceInfo takes the whole info object.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void RemoveBLInstanceInfo(Guid sessionId, string BLKey);
    }

    /// <summary>
    /// Notices of the host about the devices of a session.
    /// </summary>
    public interface IFADevInstanceMgmtCallback
    {
        /// <summary>
        /// Uses the OnlineState type, not the FAPresentationOnlineState enum.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnPresentationStateChanged(Guid sessionId, string uniqueDeviceTag, OnlineState onlineState);

        [OperationContract(IsOneWay = true)]
        void OnCommunicationInProgress(Guid sessionId, string uniqueDeviceTag, bool isCommunicating);

        /// <summary>
        /// Reports the link that BeginConnect and BeginDisconnect above set and unset.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnCommunicationLinkStatusChanged(Guid sessionId, string uniqueDeviceTag, bool isCommunicationSet);
    }
}

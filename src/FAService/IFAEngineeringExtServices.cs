/*
 * Handles FDT projects named by their database id (dbProjectId), not by the project Guid used in
 * IFAEngineeringServices: loading, duplicating, creating, upgrading and unloading them, adding
 * child items, and converting project XML to ProjectData. The device-level calls
 * (CheckDevicePathInUse, OfflineSegmentPath) take only the unique device tag and no session id.
 * Progress of long work reaches the client through the one-way OnProgress callback.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using FA;
using FAService.FaultContracts;

namespace FAService
{
    /// <summary>
    /// FDT projects kept in the project database, by database id.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFAEngineeringExtServicesCallback))]
    public interface IFAEngineeringExtServices
    {
        /// <summary>
        /// True when a loaded project holds the device.
        /// </summary>
        [OperationContract]
        bool CheckDevicePathInUse(string uniqueDeviceTag);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        ProjectData ConvertProjectDataXML(string projectDataXML);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void OfflineSegmentPath(string uniqueDeviceTag);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        bool DuplicateFdtProject(Guid sessionId, string dbProjectId, string fdtProjectName);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        ProjectData LoadFdtProject(Guid sessionId, string dbProjectId);

        /// <summary>
        /// Unloading is the only asynchronous call in this contract. Begin and End form one
        /// operation, and Begin takes a transactionId besides the dbProjectId.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginUnloadFdtProject(Guid sessionId, string dbProjectId, Guid transactionId, AsyncCallback callback, object asyncState);

        void EndUnloadFdtProject(IAsyncResult asyncResult);

        /// <summary>
        /// The child items in childInfos go under the channel parentChannelId of the device
        /// parentUniqueDeviceTag, in the project dbProjectId.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        bool AddFdtProjectItems(Guid sessionId, string dbProjectId, string parentUniqueDeviceTag, string parentChannelId,
            List<ChildProjectItemInfo> childInfos);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void CreateFDTProject(Guid sessionId, string projectId, string projectName, string projectDataXML);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void UpgradeFDTProject(Guid sessionId, string projectId, string projectName, string projectDataXML);
    }

    /// <summary>
    /// Notices of the host about the FDT projects.
    /// </summary>
    public interface IFAEngineeringExtServicesCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnProgress(FAProgressInfo progressInfo);
    }
}

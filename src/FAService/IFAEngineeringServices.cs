/*
 * Engineers projects in a client session. After Initialize, a client creates, saves, renames and
 * unloads projects keyed by a project Guid. It also adds, removes, renames and readdresses the
 * devices in them; each device is named by its unique device tag and placed under a parent's
 * communication channel. The slower steps (saving, adding and removing items, setting addresses)
 * use the Begin/End asynchronous pattern, and the item changes carry a transactionId. The host
 * reports added, modified and removed items through one-way callbacks that name the session, the
 * project and the parent tag.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using FA;
using FAService.FaultContracts;
using Fdt.Dtm.Channels;
using Fdt.Dtm.Network;

namespace FAService
{
    /// <summary>
    /// Engineering of projects: their life cycle and the devices (items) placed in them.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFAEngineeringServicesCallback))]
    public interface IFAEngineeringServices
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        ProjectData CreateNewProject(Guid sessionId);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginSaveProject(Guid sessionId, Guid projectId, AsyncCallback callback, object asyncState);

        /// <summary>
        /// With AsyncPattern, Begin and End form one operation. End carries no OperationContract of
        /// its own and gives the operation's bool result.
        /// </summary>
        bool EndSaveProject(IAsyncResult asyncResult);

        /// <summary>
        /// Saves a copy of the project under a new label and returns the copy's id.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        [FaultContract(typeof(FASaveProjectFault))]
        IAsyncResult BeginSaveProjectAs(Guid sessionId, Guid projectId, string projectLabel, AsyncCallback callback, object asyncState);

        /// <summary>
        /// A failed save-as may also end in FASaveProjectFault. It is the only operation in this
        /// contract that declares that fault.
        /// </summary>
        Guid EndSaveProjectAs(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        bool UnloadProject(Guid sessionId, Guid projectId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        bool RenameProject(Guid sessionId, Guid projectId, string newLabel);

        /// <summary>
        /// The child goes under channel parentChannelId of the device parentUniqueDeviceTag. End
        /// returns the resulting ProjectItem, and addressInfo can later be replaced through
        /// UpdateAddressInfo.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginAddProjectItem(Guid sessionId, Guid projectId, string parentUniqueDeviceTag, string parentChannelId,
            string childUniqueDeviceTag, string childDeviceLabel, ProtocolInfo protocol, Guid transactionId,
            bool isValidateAddChildRequired, bool isValidateRemoteTopology, AddressInfo addressInfo,
            AsyncCallback callback, object asyncState);

        ProjectItem EndAddProjectItem(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginRemoveProjectItem(Guid sessionId, Guid projectId, string uniqueDeviceTag, Guid transactionId,
            AsyncCallback callback, object asyncState);

        void EndRemoveProjectItem(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        CommunicationChannelInfo GetChannelInfos(Guid sessionId, string uniqueDeviceTag);

        /// <summary>
        /// Gives the child devices under the parent's channel their bus addresses.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginSetAddress(Guid sessionId, string parentDeviceTag, string parentChannelId, List<string> childDeviceTags,
            Guid transactionId, AsyncCallback callback, object asyncState);

        void EndSetAddress(IAsyncResult asyncResult);

        /// <summary>
        /// Renames the DTM of one device by its tag. RenameProject, by contrast, changes the label
        /// of a whole project.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void RenameDtm(Guid sessionId, Guid projectId, string uniqueDeviceTag, string newName);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        ProjectItem GetProjectItem(Guid sessionId, string uniqueDeviceTag);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void UpdateAddressInfo(Guid sessionId, string uniqueDeviceTag, AddressInfo addressInfo);
    }

    /// <summary>
    /// Notices of the host about the items of the projects.
    /// </summary>
    public interface IFAEngineeringServicesCallback
    {
        /// <summary>
        /// One-way: the host does not wait for a reply, and an exception in the client's handler is
        /// not returned to it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnProjectItemAdded(Guid sessionId, Guid projectId, string parentTag, ProjectItem addedItem);

        [OperationContract(IsOneWay = true)]
        void OnProjectItemModified(Guid sessionId, Guid projectId, string parentTag, ProjectItem modifiedItem);

        [OperationContract(IsOneWay = true)]
        void OnProjectItemRemoved(Guid sessionId, Guid projectId, string parentTag, string removedTag);
    }
}

using System;
using System.Collections.Generic;
using Fdt.Dtm.Channels;
using Fdt.Dtm.Network;

namespace FA
{
    /// <summary>
    /// Raised when an item was added to a project under the parent.
    /// </summary>
    public delegate void ProjectItemAddedDelegate(Guid projectId, string parentTag, ProjectItem projectItem, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Raised when an item of a project was modified.
    /// </summary>
    public delegate void ProjectItemModifiedDelegate(Guid projectId, string parentTag, ProjectItem projectItem, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Raised when an item was removed from a project.
    /// </summary>
    public delegate void ProjectItemRemovedDelegate(Guid projectId, string uniqueDeviceTag, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Life cycle of projects and the devices placed in them.
    /// </summary>
    public interface IProjectEngineering
    {
        event ProjectItemAddedDelegate ProjectItemAddedEvent;

        event ProjectItemRemovedDelegate ProjectItemRemovedEvent;

        event ProjectItemModifiedDelegate ProjectItemModifiedEvent;

        ProjectData CreateNewProject();

        bool SaveProject(Guid projectId);

        Guid SaveProjectAs(Guid projectId, string projectLabel);

        bool UnloadProject(Guid projectId);

        bool RenameProject(Guid projectId, string strNewLabel);

        /// <summary>
        /// Starts adding a device under the parent's channel and returns the transaction id.
        /// </summary>
        Guid AddProjectItem(Guid projectId, string parentUniqueDeviceTag, string parentChannelId, string childUniqueDeviceTag,
            string childDeviceLabel, ProtocolInfo protocol, bool isValidateAddChildRequired = false, bool isValidateRemoteTopology = true,
            AddressInfo addressInfo = null);

        /// <summary>
        /// Starts removing a device and returns the transaction id.
        /// </summary>
        Guid RemoveProjectItem(Guid projectId, string uniqueDeviceTag);

        ProjectItem GetProjectItem(string uniqueDeviceTag);

        CommunicationChannelInfo GetChannelInfos(string uniqueDeviceTag);

        void SetAddress(string parentDeviceTag, string parentChannelId, List<string> childDeviceTags);

        void RenameDtm(Guid projectId, string uniqueDeviceTag, string newName);

        void UpdateAddressInfo(string uniqueDeviceTag, AddressInfo addressInfo);
    }
}

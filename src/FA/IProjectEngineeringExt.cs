using System;
using System.Collections.Generic;

namespace FA
{
    /// <summary>
    /// Raised when unloading an FDT project has finished.
    /// </summary>
    public delegate void FdtProjectUnloadedDelegate(string dbProjectId, bool isSuccess, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// FDT projects of the project database.
    /// </summary>
    public interface IProjectEngineeringExt
    {
        event FdtProjectUnloadedDelegate FdtProjectUnloadedEvent;

        bool CheckDevicePathInUse(string uniqueDeviceTag);

        ProjectData ConvertProjectDataXML(string projectDataXML);

        void OfflineSegmentPath(string uniqueDeviceTag);

        bool DuplicateFdtProject(string dbProjectId, string fdtProjectName);

        ProjectData LoadFdtProject(string dbProjectId);

        /// <summary>
        /// Starts unloading the project and returns the transaction id.
        /// </summary>
        Guid UnloadFdtProject(string dbProjectId);

        bool AddFdtProjectItems(string dbProjectId, string parentUniqueDeviceTag, string parentChannelId, List<ChildProjectItemInfo> childInfos);

        void CreateFDTProject(string projectName, string projectId, string projectDataXML);

        void UpgradeFDTProject(string projectID, string projectName, string projectDataXML);
    }
}

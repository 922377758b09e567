// Stand-in for the FAService host: the project engineering service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FA;
using FAService;
using FAServiceHost.Hosting;
using Fdt.Dtm.Channels;
using Fdt.Dtm.Network;

namespace FAServiceHost.Services
{
    /// <summary>
    /// Keeps the loaded projects with their items and the saved copies of projects. An item sits
    /// under a channel of its parent item, or at the top of the project under an empty parent tag.
    /// A change to an item is told to the session that made it (OnProjectItemModified,
    /// OnProjectItemRemoved).
    /// </summary>
    [ServiceBehavior(Name = "FAEngineeringServices", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FAEngineeringServicesService : IFAEngineeringServices
    {
        private readonly object mLock = new object();
        private readonly Dictionary<Guid, ProjectData> mProjects = new Dictionary<Guid, ProjectData>();
        private readonly Dictionary<Guid, ProjectData> mSavedProjects = new Dictionary<Guid, ProjectData>();
        private readonly SessionCallbacks<IFAEngineeringServicesCallback> mCallbacks = new SessionCallbacks<IFAEngineeringServicesCallback>();
        private int mCreatedCount;

        public FAEngineeringServicesService(ServiceHostRunner host)
        {
        }

        public void Initialize(Guid sessionId)
        {
            mCallbacks.Register(sessionId);
        }

        /// <summary>
        /// A new empty project, named after the number of projects created so far.
        /// </summary>
        public ProjectData CreateNewProject(Guid sessionId)
        {
            lock (mLock)
            {
                mCreatedCount++;
                ProjectData project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "Project " + mCreatedCount, Items = new List<ProjectItem>() };
                mProjects.Add(project.ProjectId, project);
                return Copy(project, project.ProjectId, project.Name);
            }
        }

        /// <summary>
        /// Keeps a copy of the loaded project under its own id.
        /// </summary>
        public IAsyncResult BeginSaveProject(Guid sessionId, Guid projectId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                lock (mLock)
                {
                    ProjectData project = GetProject(projectId);
                    mSavedProjects[projectId] = Copy(project, projectId, project.Name);
                    return true;
                }
            }, callback, asyncState);
        }

        public bool EndSaveProject(IAsyncResult asyncResult)
        {
            return CompletedResult.End<bool>(asyncResult);
        }

        /// <summary>
        /// Keeps a copy of the loaded project under a new id and the new label; the loaded project
        /// stays as it is.
        /// </summary>
        public IAsyncResult BeginSaveProjectAs(Guid sessionId, Guid projectId, string projectLabel, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                lock (mLock)
                {
                    ProjectData copy = Copy(GetProject(projectId), Guid.NewGuid(), projectLabel);
                    mSavedProjects.Add(copy.ProjectId, copy);
                    return copy.ProjectId;
                }
            }, callback, asyncState);
        }

        public Guid EndSaveProjectAs(IAsyncResult asyncResult)
        {
            return CompletedResult.End<Guid>(asyncResult);
        }

        public bool UnloadProject(Guid sessionId, Guid projectId)
        {
            lock (mLock)
            {
                GetProject(projectId);
                return mProjects.Remove(projectId);
            }
        }

        public bool RenameProject(Guid sessionId, Guid projectId, string newLabel)
        {
            lock (mLock)
            {
                GetProject(projectId).Name = newLabel;
                return true;
            }
        }

        /// <summary>
        /// Places the device under the parent's channel; the parent must be an item of the project,
        /// or empty for the top of the project. The validation flags are not used.
        /// </summary>
        public IAsyncResult BeginAddProjectItem(Guid sessionId, Guid projectId, string parentUniqueDeviceTag, string parentChannelId,
            string childUniqueDeviceTag, string childDeviceLabel, ProtocolInfo protocol, Guid transactionId,
            bool isValidateAddChildRequired, bool isValidateRemoteTopology, AddressInfo addressInfo,
            AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                lock (mLock)
                {
                    ProjectData project = GetProject(projectId);
                    if (!string.IsNullOrEmpty(parentUniqueDeviceTag) && FindItem(project, parentUniqueDeviceTag) == null)
                    {
                        throw HostFaults.Operation("Unknown parent " + parentUniqueDeviceTag, "The project " + project.Name + " holds no such device");
                    }
                    if (FindItem(project, childUniqueDeviceTag) != null)
                    {
                        throw HostFaults.Operation("Device " + childUniqueDeviceTag + " is already in the project", "Device tags are unique in a project");
                    }
                    ProjectItem item = new ProjectItem
                    {
                        UniqueDeviceTag = childUniqueDeviceTag,
                        Label = childDeviceLabel,
                        ParentTag = parentUniqueDeviceTag,
                        ParentChannelId = parentChannelId,
                        Protocol = protocol,
                        Address = addressInfo
                    };
                    project.Items.Add(item);
                    return Copy(item);
                }
            }, callback, asyncState);
        }

        public ProjectItem EndAddProjectItem(IAsyncResult asyncResult)
        {
            return CompletedResult.End<ProjectItem>(asyncResult);
        }

        /// <summary>
        /// Removes the device with the devices beneath it, and tells the session of each removed
        /// device, the deepest first.
        /// </summary>
        public IAsyncResult BeginRemoveProjectItem(Guid sessionId, Guid projectId, string uniqueDeviceTag, Guid transactionId,
            AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                List<ProjectItem> removed = new List<ProjectItem>();
                lock (mLock)
                {
                    ProjectData project = GetProject(projectId);
                    CollectSubtree(project, GetItem(project, uniqueDeviceTag), removed);
                    project.Items.RemoveAll(removed.Contains);
                }
                foreach (ProjectItem item in removed)
                {
                    mCallbacks.Notify(sessionId, cb => cb.OnProjectItemRemoved(sessionId, projectId, item.ParentTag, item.UniqueDeviceTag));
                }
            }, callback, asyncState);
        }

        public void EndRemoveProjectItem(IAsyncResult asyncResult)
        {
            CompletedResult.End(asyncResult);
        }

        /// <summary>
        /// The channels of a device are those its child devices are placed under.
        /// </summary>
        public CommunicationChannelInfo GetChannelInfos(Guid sessionId, string uniqueDeviceTag)
        {
            lock (mLock)
            {
                ProjectData project = GetProjectHolding(uniqueDeviceTag);
                return new CommunicationChannelInfo
                {
                    ChannelIds = project.Items.Where(i => i.ParentTag == uniqueDeviceTag).Select(i => i.ParentChannelId).Distinct().ToList()
                };
            }
        }

        /// <summary>
        /// Gives the children under the parent's channel the addresses 1, 2, ... in the order
        /// given, and tells the session of each modified child.
        /// </summary>
        public IAsyncResult BeginSetAddress(Guid sessionId, string parentDeviceTag, string parentChannelId, List<string> childDeviceTags,
            Guid transactionId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                Guid projectId;
                List<ProjectItem> modified = new List<ProjectItem>();
                lock (mLock)
                {
                    ProjectData project = GetProjectHolding(parentDeviceTag);
                    projectId = project.ProjectId;
                    foreach (string childTag in childDeviceTags)
                    {
                        ProjectItem child = FindItem(project, childTag);
                        if (child == null || child.ParentTag != parentDeviceTag || child.ParentChannelId != parentChannelId)
                        {
                            throw HostFaults.Operation("Device " + childTag + " is not under channel " + parentChannelId + " of " + parentDeviceTag, "Only children of the channel get addresses");
                        }
                    }
                    for (int i = 0; i < childDeviceTags.Count; i++)
                    {
                        ProjectItem child = FindItem(project, childDeviceTags[i]);
                        child.Address = new AddressInfo { Address = (i + 1).ToString() };
                        modified.Add(Copy(child));
                    }
                }
                foreach (ProjectItem item in modified)
                {
                    NotifyModified(sessionId, projectId, item);
                }
            }, callback, asyncState);
        }

        public void EndSetAddress(IAsyncResult asyncResult)
        {
            CompletedResult.End(asyncResult);
        }

        public void RenameDtm(Guid sessionId, Guid projectId, string uniqueDeviceTag, string newName)
        {
            ProjectItem modified;
            lock (mLock)
            {
                ProjectItem item = GetItem(GetProject(projectId), uniqueDeviceTag);
                item.Label = newName;
                modified = Copy(item);
            }
            NotifyModified(sessionId, projectId, modified);
        }

        public ProjectItem GetProjectItem(Guid sessionId, string uniqueDeviceTag)
        {
            lock (mLock)
            {
                return Copy(FindItem(GetProjectHolding(uniqueDeviceTag), uniqueDeviceTag));
            }
        }

        public void UpdateAddressInfo(Guid sessionId, string uniqueDeviceTag, AddressInfo addressInfo)
        {
            Guid projectId;
            ProjectItem modified;
            lock (mLock)
            {
                ProjectData project = GetProjectHolding(uniqueDeviceTag);
                ProjectItem item = FindItem(project, uniqueDeviceTag);
                item.Address = addressInfo;
                projectId = project.ProjectId;
                modified = Copy(item);
            }
            NotifyModified(sessionId, projectId, modified);
        }

        /// <summary>
        /// A copy of the loaded project, or null.
        /// </summary>
        public ProjectData FindProject(Guid projectId)
        {
            lock (mLock)
            {
                ProjectData project;
                return mProjects.TryGetValue(projectId, out project) ? Copy(project, projectId, project.Name) : null;
            }
        }

        /// <summary>
        /// The copy kept when the project was saved under this id, or null.
        /// </summary>
        public ProjectData FindSavedProject(Guid projectId)
        {
            lock (mLock)
            {
                ProjectData project;
                return mSavedProjects.TryGetValue(projectId, out project) ? Copy(project, projectId, project.Name) : null;
            }
        }

        /// <summary>
        /// Copies of the items the loaded projects place under the parent's channel, in the order
        /// they were added.
        /// </summary>
        public List<ProjectItem> ItemsUnder(string parentUniqueDeviceTag, string parentChannelId)
        {
            lock (mLock)
            {
                return mProjects.Values.SelectMany(p => p.Items)
                    .Where(i => i.ParentTag == parentUniqueDeviceTag && i.ParentChannelId == parentChannelId).Select(Copy).ToList();
            }
        }

        private void NotifyModified(Guid sessionId, Guid projectId, ProjectItem item)
        {
            mCallbacks.Notify(sessionId, cb => cb.OnProjectItemModified(sessionId, projectId, item.ParentTag, item));
        }

        private ProjectData GetProject(Guid projectId)
        {
            ProjectData project;
            if (!mProjects.TryGetValue(projectId, out project))
            {
                throw HostFaults.Operation("Unknown project " + projectId, "The project is not loaded");
            }
            return project;
        }

        /// <summary>
        /// The loaded project that holds the device; an FAOperationFault when none does.
        /// </summary>
        private ProjectData GetProjectHolding(string uniqueDeviceTag)
        {
            ProjectData project = mProjects.Values.FirstOrDefault(p => FindItem(p, uniqueDeviceTag) != null);
            if (project == null)
            {
                throw HostFaults.Operation("Unknown device " + uniqueDeviceTag, "No loaded project holds this device");
            }
            return project;
        }

        private static ProjectItem GetItem(ProjectData project, string uniqueDeviceTag)
        {
            ProjectItem item = FindItem(project, uniqueDeviceTag);
            if (item == null)
            {
                throw HostFaults.Operation("Unknown device " + uniqueDeviceTag, "The project " + project.Name + " holds no such device");
            }
            return item;
        }

        private static ProjectItem FindItem(ProjectData project, string uniqueDeviceTag)
        {
            return project.Items.FirstOrDefault(i => i.UniqueDeviceTag == uniqueDeviceTag);
        }

        /// <summary>
        /// Adds the devices beneath the item, the deepest first, then the item.
        /// </summary>
        private static void CollectSubtree(ProjectData project, ProjectItem item, List<ProjectItem> subtree)
        {
            foreach (ProjectItem child in project.Items.Where(i => i.ParentTag == item.UniqueDeviceTag))
            {
                CollectSubtree(project, child, subtree);
            }
            subtree.Add(item);
        }

        private static ProjectData Copy(ProjectData project, Guid projectId, string name)
        {
            return new ProjectData { ProjectId = projectId, Name = name, Items = project.Items.Select(Copy).ToList() };
        }

        private static ProjectItem Copy(ProjectItem item)
        {
            return new ProjectItem
            {
                UniqueDeviceTag = item.UniqueDeviceTag,
                Label = item.Label,
                ParentTag = item.ParentTag,
                ParentChannelId = item.ParentChannelId,
                Protocol = item.Protocol,
                Address = item.Address
            };
        }
    }
}

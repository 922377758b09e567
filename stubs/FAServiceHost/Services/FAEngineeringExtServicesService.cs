// Stand-in for the FAService host: the FDT project database service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using System.Xml.Linq;
using FA;
using FAService;
using FAServiceHost.Hosting;

namespace FAServiceHost.Services
{
    /// <summary>
    /// An FDT project of the project database as the host keeps it.
    /// </summary>
    public class HostFdtProject
    {
        public string DbProjectId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The project data: &lt;Project Id="guid" Name="..."&gt; with one
        /// &lt;Item Tag="..." Label="..." Parent="..." Channel="..."/&gt; per device.
        /// </summary>
        public string ProjectDataXml { get; set; }

        public bool IsLoaded { get; set; }

        /// <summary>
        /// Tags of the devices on the segment paths taken offline.
        /// </summary>
        public HashSet<string> OfflineTags { get; } = new HashSet<string>();
    }

    /// <summary>
    /// Keeps the FDT projects by database id, with their name and project data XML; the devices of
    /// a project are the items of its XML. A device path is in use while a loaded project holds
    /// the device.
    /// </summary>
    [ServiceBehavior(Name = "FAEngineeringExtServices", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FAEngineeringExtServicesService : IFAEngineeringExtServices
    {
        private readonly Dictionary<string, HostFdtProject> mProjects = new Dictionary<string, HostFdtProject>();

        public FAEngineeringExtServicesService(ServiceHostRunner host)
        {
        }

        public bool CheckDevicePathInUse(string uniqueDeviceTag)
        {
            lock (mProjects)
            {
                return mProjects.Values.Any(p => p.IsLoaded && FindItem(ReadProjectData(p.ProjectDataXml), uniqueDeviceTag) != null);
            }
        }

        public ProjectData ConvertProjectDataXML(string projectDataXML)
        {
            return ReadProjectData(projectDataXML);
        }

        /// <summary>
        /// Takes the device and the devices above it offline, in the loaded project that holds it.
        /// </summary>
        public void OfflineSegmentPath(string uniqueDeviceTag)
        {
            lock (mProjects)
            {
                foreach (HostFdtProject project in mProjects.Values.Where(p => p.IsLoaded))
                {
                    ProjectData data = ReadProjectData(project.ProjectDataXml);
                    ProjectItem item = FindItem(data, uniqueDeviceTag);
                    if (item != null)
                    {
                        for (; item != null; item = FindItem(data, item.ParentTag))
                        {
                            project.OfflineTags.Add(item.UniqueDeviceTag);
                        }
                        return;
                    }
                }
            }
            throw HostFaults.Operation("Unknown device " + uniqueDeviceTag, "No loaded FDT project holds this device");
        }

        /// <summary>
        /// Stores a copy of the project, under a new database id and the given name.
        /// </summary>
        public bool DuplicateFdtProject(Guid sessionId, string dbProjectId, string fdtProjectName)
        {
            lock (mProjects)
            {
                HostFdtProject copy = new HostFdtProject
                {
                    DbProjectId = Guid.NewGuid().ToString(),
                    Name = fdtProjectName,
                    ProjectDataXml = GetProject(dbProjectId).ProjectDataXml
                };
                mProjects.Add(copy.DbProjectId, copy);
                return true;
            }
        }

        /// <summary>
        /// Marks the project loaded and returns its data under its stored name.
        /// </summary>
        public ProjectData LoadFdtProject(Guid sessionId, string dbProjectId)
        {
            lock (mProjects)
            {
                HostFdtProject project = GetProject(dbProjectId);
                ProjectData data = ReadProjectData(project.ProjectDataXml);
                data.Name = project.Name;
                project.IsLoaded = true;
                return data;
            }
        }

        public IAsyncResult BeginUnloadFdtProject(Guid sessionId, string dbProjectId, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                lock (mProjects)
                {
                    HostFdtProject project = GetProject(dbProjectId);
                    if (!project.IsLoaded)
                    {
                        throw HostFaults.Operation("FDT project " + dbProjectId + " is not loaded", "Only a loaded project can be unloaded");
                    }
                    project.IsLoaded = false;
                }
            }, callback, asyncState);
        }

        public void EndUnloadFdtProject(IAsyncResult asyncResult)
        {
            CompletedResult.End(asyncResult);
        }

        /// <summary>
        /// Adds the children to the project data XML under the parent's channel.
        /// </summary>
        public bool AddFdtProjectItems(Guid sessionId, string dbProjectId, string parentUniqueDeviceTag, string parentChannelId,
            List<ChildProjectItemInfo> childInfos)
        {
            lock (mProjects)
            {
                HostFdtProject project = GetProject(dbProjectId);
                XElement root = ParseXml(project.ProjectDataXml);
                foreach (ChildProjectItemInfo child in childInfos)
                {
                    root.Add(new XElement("Item",
                        new XAttribute("Tag", child.UniqueDeviceTag),
                        new XAttribute("Label", child.Label ?? string.Empty),
                        new XAttribute("Parent", parentUniqueDeviceTag ?? string.Empty),
                        new XAttribute("Channel", parentChannelId ?? string.Empty)));
                }
                project.ProjectDataXml = root.ToString(SaveOptions.DisableFormatting);
                return true;
            }
        }

        public void CreateFDTProject(Guid sessionId, string projectId, string projectName, string projectDataXML)
        {
            ReadProjectData(projectDataXML);
            lock (mProjects)
            {
                if (mProjects.ContainsKey(projectId))
                {
                    throw HostFaults.Operation("FDT project " + projectId + " exists already", "Database ids are unique");
                }
                mProjects.Add(projectId, new HostFdtProject { DbProjectId = projectId, Name = projectName, ProjectDataXml = projectDataXML });
            }
        }

        /// <summary>
        /// Replaces the name and the project data XML of the project.
        /// </summary>
        public void UpgradeFDTProject(Guid sessionId, string projectId, string projectName, string projectDataXML)
        {
            ReadProjectData(projectDataXML);
            lock (mProjects)
            {
                HostFdtProject project = GetProject(projectId);
                project.Name = projectName;
                project.ProjectDataXml = projectDataXML;
            }
        }

        /// <summary>
        /// The project with the database id, or null.
        /// </summary>
        public HostFdtProject FindProject(string dbProjectId)
        {
            lock (mProjects)
            {
                HostFdtProject project;
                mProjects.TryGetValue(dbProjectId, out project);
                return project;
            }
        }

        /// <summary>
        /// The projects with the name.
        /// </summary>
        public List<HostFdtProject> FindProjectsNamed(string name)
        {
            lock (mProjects)
            {
                return mProjects.Values.Where(p => p.Name == name).ToList();
            }
        }

        private HostFdtProject GetProject(string dbProjectId)
        {
            HostFdtProject project;
            if (!mProjects.TryGetValue(dbProjectId ?? string.Empty, out project))
            {
                throw HostFaults.Operation("Unknown FDT project " + dbProjectId, "The project database holds no such project");
            }
            return project;
        }

        private static ProjectItem FindItem(ProjectData data, string uniqueDeviceTag)
        {
            return data.Items.FirstOrDefault(i => i.UniqueDeviceTag == uniqueDeviceTag);
        }

        /// <summary>
        /// The project data the XML describes; an FAOperationFault when it is not project XML.
        /// </summary>
        private static ProjectData ReadProjectData(string projectDataXML)
        {
            XElement root = ParseXml(projectDataXML);
            return new ProjectData
            {
                ProjectId = (Guid?)root.Attribute("Id") ?? Guid.Empty,
                Name = (string)root.Attribute("Name"),
                Items = root.Elements("Item").Select(e => new ProjectItem
                {
                    UniqueDeviceTag = (string)e.Attribute("Tag"),
                    Label = (string)e.Attribute("Label"),
                    ParentTag = (string)e.Attribute("Parent") ?? string.Empty,
                    ParentChannelId = (string)e.Attribute("Channel")
                }).ToList()
            };
        }

        private static XElement ParseXml(string projectDataXML)
        {
            XElement root;
            try
            {
                root = XElement.Parse(projectDataXML ?? string.Empty);
            }
            catch (XmlException e)
            {
                throw HostFaults.Operation("The project data is not valid XML", e.Message);
            }
            if (root.Name != "Project")
            {
                throw HostFaults.Operation("The project data is not a project", "Its root element is " + root.Name);
            }
            return root;
        }
    }
}

/*
 * Drives the engineering extension client through an FDT project's life on the shared host and
 * checks each step against the projects FAEngineeringExtServicesService stores. In the first test
 * the order matters: convert, create, upgrade, load, add a child item, take a segment offline,
 * duplicate and unload. Each step relies on the state the previous one left; for example, the
 * device path is in use only after loading. The second test checks that an unknown database id
 * makes loading throw a fault and raise an error event, and makes adding items return false with a
 * second error event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FA.ServiceClients.Tests.Support;
using FAService.FaultContracts;
using FAServiceHost.Services;
using Xunit;

namespace FA.ServiceClients.Tests
{
    [Collection("Host")]
    public class FAEngineeringExtServicesClientTests
    {
        private readonly HostFixture mHost;

        public FAEngineeringExtServicesClientTests(HostFixture host)
        {
            mHost = host;
        }

        private FAEngineeringExtServicesService Service
        {
            get { return mHost.Host.Service<FAEngineeringExtServicesService>(); }
        }

        [Fact]
        public void FdtProjects_ConvertCreateUpgradeLoadAddOfflineDuplicateUnload_ReachTheHost()
        {
            using (ClientSession session = new ClientSession(mHost))
            using (FAEngineeringExtServicesClient client = session.Open(new FAEngineeringExtServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder unloaded = new Recorder();
                client.FdtProjectUnloadedEvent += (dbProjectId, isSuccess, status) => unloaded.Add(dbProjectId, isSuccess, status);
                string dbId = "db-" + Guid.NewGuid();
                string gateway = "GW-" + Guid.NewGuid();
                string transmitter = "TT-" + Guid.NewGuid();
                // The gateway tag is written into the project XML so that the device-path and
                // offline checks below can find it.
                string xml = string.Format("<Project Name=\"Line\"><Item Tag=\"{0}\" Label=\"Gateway\" /></Project>", gateway);
                string upgradedXml = string.Format("<Project Name=\"Line\" Version=\"2\"><Item Tag=\"{0}\" Label=\"Gateway\" /></Project>", gateway);

                // Converting only parses the XML into ProjectData: the name and the one item tag
                // come from its attributes.
                ProjectData converted = client.ConvertProjectDataXML(xml);
                Assert.Equal("Line", converted.Name);
                Assert.Equal(new[] { gateway }, converted.Items.Select(i => i.UniqueDeviceTag));

                client.CreateFDTProject("Line 1", dbId, xml);
                Assert.Equal("Line 1", Service.FindProject(dbId).Name);
                // Upgrading replaces the stored XML and the project name, and loading later
                // returns the new name.
                client.UpgradeFDTProject(dbId, "Line 1 v2", upgradedXml);
                Assert.Equal(upgradedXml, Service.FindProject(dbId).ProjectDataXml);

                // The gateway is not yet in use because the project has not been loaded.
                Assert.False(client.CheckDevicePathInUse(gateway));
                ProjectData loaded = client.LoadFdtProject(dbId);
                Assert.Equal("Line 1 v2", loaded.Name);
                Assert.True(Service.FindProject(dbId).IsLoaded);
                Assert.True(client.CheckDevicePathInUse(gateway));

                // The transmitter is added under the gateway's CH1 channel, and its tag then
                // appears in the stored project XML.
                Assert.True(client.AddFdtProjectItems(dbId, gateway, "CH1",
                    new List<ChildProjectItemInfo> { new ChildProjectItemInfo { UniqueDeviceTag = transmitter, Label = "Transmitter" } }));
                Assert.Contains(transmitter, Service.FindProject(dbId).ProjectDataXml);
                client.OfflineSegmentPath(transmitter);
                // Taking the transmitter's segment offline marks both the transmitter and its
                // gateway. Tags are sorted because their order is not relied on.
                Assert.Equal(new[] { gateway, transmitter }.OrderBy(t => t), Service.FindProject(dbId).OfflineTags.OrderBy(t => t));

                string copyName = "Line copy " + Guid.NewGuid();
                Assert.True(client.DuplicateFdtProject(dbId, copyName));
                // The copy is found by its unique name. It must be a single project with a new
                // database id but the same XML.
                HostFdtProject copy = Service.FindProjectsNamed(copyName).Single();
                Assert.NotEqual(dbId, copy.DbProjectId);
                Assert.Equal(Service.FindProject(dbId).ProjectDataXml, copy.ProjectDataXml);

                client.UnloadFdtProject(dbId);
                // Unloading reports through FdtProjectUnloadedEvent. Only the id and success flag
                // are compared; the status is left out.
                object[] unload = unloaded.WaitFor()[0];
                Assert.Equal(new object[] { dbId, true }, unload.Take(2));
                Assert.False(Service.FindProject(dbId).IsLoaded);
            }
        }

        [Fact]
        public void LoadFdtProject_UnknownDatabaseId_RaisesErrorAndThrows_AddItemsReturnsFalse()
        {
            using (ClientSession session = new ClientSession(mHost))
            using (FAEngineeringExtServicesClient client = session.Open(new FAEngineeringExtServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder errors = new Recorder();
                session.Listener.ErrorEvent += (tag, status) => errors.Add(tag, status);
                string dbId = "db-" + Guid.NewGuid();

                // An id that was never created makes loading fail with a fault naming that id.
                FaultException<FAOperationFault> fault = Assert.Throws<FaultException<FAOperationFault>>(() => client.LoadFdtProject(dbId));
                Assert.Equal("Unknown FDT project " + dbId, fault.Detail.Error.Description);
                object[] error = errors.WaitFor()[0];
                // For this service the error event carries an empty tag.
                Assert.Equal(string.Empty, error[0]);
                Assert.Equal("Unknown FDT project " + dbId, ((FAOperationStatusInfo)error[1]).Error.Description);

                // Adding items to the unknown project does not throw. It returns false and raises
                // a second error event with the same description.
                Assert.False(client.AddFdtProjectItems(dbId, "GW-1", "CH1",
                    new List<ChildProjectItemInfo> { new ChildProjectItemInfo { UniqueDeviceTag = "TT-1", Label = "Transmitter" } }));
                Assert.Equal("Unknown FDT project " + dbId, ((FAOperationStatusInfo)errors.WaitFor(2)[1][1]).Error.Description);
            }
        }
    }
}

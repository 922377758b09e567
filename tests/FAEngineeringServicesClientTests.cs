/*
 * Drives the engineering services client on the shared host and checks the results against
 * FAEngineeringServicesService's loaded and saved projects. The first test walks a project through
 * create, save, save-as, rename and unload. The second adds a gateway and a transmitter under its
 * channel, then queries, readdresses, renames and removes the transmitter, waiting each time on
 * the added, modified or removed event the client raises. The third checks that adding under a
 * parent the project lacks reports a failed add and an error, and that setting addresses under
 * that parent raises another error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FA.ServiceClients.Tests.Support;
using FAServiceHost.Services;
using Fdt.Dtm.Network;
using Xunit;

namespace FA.ServiceClients.Tests
{
    [Collection("Host")]
    public class FAEngineeringServicesClientTests
    {
        private readonly HostFixture mHost;

        public FAEngineeringServicesClientTests(HostFixture host)
        {
            mHost = host;
        }

        private FAEngineeringServicesService Service
        {
            get { return mHost.Host.Service<FAEngineeringServicesService>(); }
        }

        [Fact]
        public void ProjectLifeCycle_CreateSaveSaveAsRenameUnload_ReachTheHost()
        {
            using (ClientSession session = new ClientSession(mHost))
            using (FAEngineeringServicesClient client = session.Open(new FAEngineeringServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                ProjectData created = client.CreateNewProject();
                // The created project is held by the host under the returned id with the same
                // name.
                Assert.Equal(created.Name, Service.FindProject(created.ProjectId).Name);

                Assert.True(client.SaveProject(created.ProjectId));
                Assert.Equal(created.Name, Service.FindSavedProject(created.ProjectId).Name);

                string label = "Line " + Guid.NewGuid();
                // Save-as stores a copy under a new id with the given label; the original keeps
                // its id and is renamed below.
                Guid copyId = client.SaveProjectAs(created.ProjectId, label);
                Assert.NotEqual(created.ProjectId, copyId);
                Assert.Equal(label, Service.FindSavedProject(copyId).Name);

                Assert.True(client.RenameProject(created.ProjectId, "Renamed " + label));
                Assert.Equal("Renamed " + label, Service.FindProject(created.ProjectId).Name);

                // After unloading, the host no longer finds the project among the loaded ones.
                Assert.True(client.UnloadProject(created.ProjectId));
                Assert.Null(Service.FindProject(created.ProjectId));
            }
        }

        [Fact]
        public void ProjectItems_AddQueryReaddressRenameRemove_ReachTheHostAndRaiseEvents()
        {
            using (ClientSession session = new ClientSession(mHost))
            using (FAEngineeringServicesClient client = session.Open(new FAEngineeringServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder added = new Recorder();
                Recorder modified = new Recorder();
                Recorder removed = new Recorder();
                client.ProjectItemAddedEvent += (projectId, parentTag, item, status) => added.Add(projectId, parentTag, item, status);
                client.ProjectItemModifiedEvent += (projectId, parentTag, item, status) => modified.Add(projectId, parentTag, item, status);
                client.ProjectItemRemovedEvent += (projectId, tag, status) => removed.Add(projectId, tag, status);
                Guid project = client.CreateNewProject().ProjectId;
                string gateway = "GW-" + Guid.NewGuid();
                string transmitter = "TT-" + Guid.NewGuid();

                // An empty parent tag and a null channel place the gateway at the project's top
                // level.
                client.AddProjectItem(project, string.Empty, null, gateway, "Gateway", new ProtocolInfo { Name = "Profibus" });
                // Waiting here ensures the gateway's added event is recorded first, so index 1
                // below is the transmitter's event.
                added.WaitFor(1);
                client.AddProjectItem(project, gateway, "CH1", transmitter, "Transmitter", new ProtocolInfo { Name = "Profibus DP" });
                // The second added event carries the project id, the parent tag, the new item with
                // its channel, and a successful status.
                object[] add = added.WaitFor(2)[1];
                Assert.Equal(project, add[0]);
                Assert.Equal(gateway, add[1]);
                Assert.Equal(transmitter, ((ProjectItem)add[2]).UniqueDeviceTag);
                Assert.Equal("CH1", ((ProjectItem)add[2]).ParentChannelId);
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)add[3]).Status);
                // The host keeps items in the order they were added.
                Assert.Equal(new[] { gateway, transmitter }, Service.FindProject(project).Items.Select(i => i.UniqueDeviceTag));

                Assert.Equal("Profibus DP", client.GetProjectItem(transmitter).Protocol.Name);
                Assert.Equal(new[] { "CH1" }, client.GetChannelInfos(gateway).ChannelIds);

                // SetAddress assigns addresses to the listed children of the gateway's CH1 channel
                // and raises a modified event for the readdressed item.
                client.SetAddress(gateway, "CH1", new List<string> { transmitter });
                object[] change = modified.WaitFor(1)[0];
                Assert.Equal(project, change[0]);
                Assert.Equal(gateway, change[1]);
                // With a single child in the list, the address assigned is 1.
                Assert.Equal("1", ((ProjectItem)change[2]).Address.Address);
                client.RenameDtm(project, transmitter, "TT-101");
                // Each later change raises another modified event, so the index picks the event
                // for this change: the second for the rename, the third for the address below.
                Assert.Equal("TT-101", ((ProjectItem)modified.WaitFor(2)[1][2]).Label);
                client.UpdateAddressInfo(transmitter, new AddressInfo { Address = "7" });
                // UpdateAddressInfo replaces the address SetAddress gave, so the host ends with
                // label TT-101 and address 7.
                Assert.Equal("7", ((ProjectItem)modified.WaitFor(3)[2][2]).Address.Address);
                ProjectItem atHost = Service.FindProject(project).Items.Single(i => i.UniqueDeviceTag == transmitter);
                Assert.Equal("TT-101", atHost.Label);
                Assert.Equal("7", atHost.Address.Address);

                // Removing raises the removed event with project and tag, and leaves only the
                // gateway on the host.
                client.RemoveProjectItem(project, transmitter);
                object[] removal = removed.WaitFor(1)[0];
                Assert.Equal(new object[] { project, transmitter }, removal.Take(2));
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)removal[2]).Status);
                Assert.Equal(new[] { gateway }, Service.FindProject(project).Items.Select(i => i.UniqueDeviceTag));
            }
        }

        [Fact]
        public void AddProjectItemAndSetAddress_UnderParentTheProjectDoesNotHold_RaiseFailedAddAndErrors()
        {
            using (ClientSession session = new ClientSession(mHost))
            using (FAEngineeringServicesClient client = session.Open(new FAEngineeringServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder added = new Recorder();
                Recorder errors = new Recorder();
                client.ProjectItemAddedEvent += (projectId, parentTag, item, status) => added.Add(projectId, parentTag, item, status);
                session.Listener.ErrorEvent += (tag, status) => errors.Add(tag, status);
                Guid project = client.CreateNewProject().ProjectId;
                string parent = "GW-" + Guid.NewGuid();

                // The parent was never added to the project, so this add fails.
                client.AddProjectItem(project, parent, "CH1", "TT-" + Guid.NewGuid(), "Transmitter", new ProtocolInfo { Name = "HART" });

                object[] add = added.WaitFor()[0];
                // The failed add still raises the added event, with a null item and a failed
                // status, instead of throwing.
                Assert.Equal(new object[] { project, parent, null }, add.Take(3));
                Assert.Equal(OperationStatus.Failed, ((FAOperationStatusInfo)add[3]).Status);
                object[] error = errors.WaitFor()[0];
                // The error event is tagged with the missing parent and names it in its
                // description.
                Assert.Equal(parent, error[0]);
                Assert.Equal("Unknown parent " + parent, ((FAOperationStatusInfo)error[1]).Error.Description);
                Assert.Empty(Service.FindProject(project).Items);

                // SetAddress under the same missing parent raises a second error that names the
                // parent.
                client.SetAddress(parent, "CH1", new List<string> { "TT-" + Guid.NewGuid() });

                Assert.Contains(parent, ((FAOperationStatusInfo)errors.WaitFor(2)[1][1]).Error.Description);
            }
        }
    }
}

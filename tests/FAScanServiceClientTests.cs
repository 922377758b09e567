/*
 * Drives the scan client against the shared host, recording each raised event in a Recorder and
 * awaiting it. The first test engineers a project through the engineering client. It then expects
 * a CH1 scan to find only the device the host has described, with one full progress report, and a
 * status update to list both CH1 devices. The second test cancels a scan id before requesting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FA.ServiceClients.Tests.Support;
using FAService.DataContracts;
using FAServiceHost.Hosting;
using Fdt.Dtm.Network;
using Xunit;

namespace FA.ServiceClients.Tests
{
    [Collection("Host")]
    public class FAScanServiceClientTests
    {
        private readonly HostFixture mHost;

        public FAScanServiceClientTests(HostFixture host)
        {
            mHost = host;
        }

        [Fact]
        public void Scan_ReportsProgressAndProjectDevicesOfChannelsAsked_StatusUpdateReportsAllFound()
        {
            string gateway = "GW-" + Guid.NewGuid();
            string pt = "PT-" + Guid.NewGuid(), tt = "TT-" + Guid.NewGuid();
            mHost.Host.Devices.Describe(new HostDevice { UniqueDeviceTag = gateway, Label = gateway });
            // Only pt gets a host device, tagged "dev-" plus its label; tt and the CH2 device are
            // engineered but never described.
            mHost.Host.Devices.Describe(new HostDevice { UniqueDeviceTag = "dev-" + pt, Label = pt });
            Guid scanId = Guid.NewGuid(), statusId = Guid.NewGuid();
            Recorder scans = new Recorder(), statuses = new Recorder(), progress = new Recorder();

            using (ClientSession session = new ClientSession(mHost))
            using (FAScanServiceClient client = session.Open(new FAScanServiceClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                // Each array is channel, address, label; the CH2 device lies outside the single
                // channel the scan asks for.
                Guid projectId = Engineer(session, gateway, new[] { "CH1", "3", pt }, new[] { "CH1", "4", tt }, new[] { "CH2", "8", "FT-" + Guid.NewGuid() });
                client.ScanResponseReceived += (project, tag, invokeId, data, status) => scans.Add(project, tag, invokeId, data, status);
                client.StatusResponseReceived += (project, tag, invokeId, data, status) => statuses.Add(project, tag, invokeId, data, status);
                client.ProgressCallbackReceived += (tag, info) => progress.Add(tag, info);

                Assert.True(client.ScanRequest(scanId, projectId, new List<string> { "CH1" }, gateway, true));

                object[] scan = scans.WaitFor()[0];
                // The invoke id comes back as the scan id in string form, so it is compared
                // through ToString.
                Assert.Equal(new object[] { projectId, gateway, scanId.ToString() }, scan.Take(3));
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)scan[4]).Status);
                // Exactly one device may be found: pt, the described one; tt, on CH1 but unknown
                // to the host, must not appear.
                FADeviceScanInfo found = Assert.Single((List<FADeviceScanInfo>)scan[3]);
                Assert.Equal(new[] { "CH1", "3", pt, "dev-" + pt }, new[] { found.ChannelId, found.Address, found.Label, found.UniqueDeviceTag });
                object[] report = Assert.Single(progress.WaitFor());
                Assert.Equal(gateway, report[0]);
                Assert.Equal(100, ((FAProgressInfo)report[1]).Percentage);

                Assert.True(client.StatusUpdateRequest(statusId, projectId, gateway));

                object[] status = statuses.WaitFor()[0];
                Assert.Equal(new object[] { projectId, gateway, statusId.ToString() }, status.Take(3));
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)status[4]).Status);
                // The status update lists pt and tt by label in that order, tt included though the
                // scan missed it; the CH2 device is absent.
                Assert.Equal(new[] { pt, tt }, ((List<FADeviceScanInfo>)status[3]).Select(d => d.Label));
            }
        }

        [Fact]
        public void CancelledScan_RaisesScanResponseWithCancelledStatusAndFindsNothing()
        {
            string gateway = "GW-" + Guid.NewGuid();
            mHost.Host.Devices.Describe(new HostDevice { UniqueDeviceTag = gateway, Label = gateway });
            Guid projectId = Guid.NewGuid(), scanId = Guid.NewGuid();
            Recorder scans = new Recorder(), progress = new Recorder();

            using (ClientSession session = new ClientSession(mHost))
            using (FAScanServiceClient client = session.Open(new FAScanServiceClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                client.ScanResponseReceived += (project, tag, invokeId, data, status) => scans.Add(project, tag, invokeId, data, status);
                client.ProgressCallbackReceived += (tag, info) => progress.Add(tag, info);

                // The cancel goes out before the request with the same id, and the response must
                // still report Cancelled.
                client.CancelScan(scanId);
                Assert.True(client.ScanRequest(scanId, projectId, new List<string> { "CH1" }, gateway, false));

                object[] scan = scans.WaitFor()[0];
                // No project is engineered under projectId; the data argument, the fourth, must be
                // null, not an empty list.
                Assert.Equal(new object[] { projectId, gateway, scanId.ToString(), null }, scan.Take(4));
                Assert.Equal(OperationStatus.Cancelled, ((FAOperationStatusInfo)scan[4]).Status);
                // Read straight after the response with no wait: no progress may have come by
                // then.
                Assert.Equal(0, progress.Count);
            }
        }

        /// <summary>
        /// Engineers a new project as a frame would: the gateway at its top and under it one
        /// device per (channel, address, label); returns the project's id.
        /// </summary>
        private static Guid Engineer(ClientSession session, string gateway, params string[][] devices)
        {
            using (FAEngineeringServicesClient engineering = session.Open(new FAEngineeringServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder added = new Recorder();
                engineering.ProjectItemAddedEvent += (project, parentTag, item, status) => added.Add(item);
                Guid projectId = engineering.CreateNewProject().ProjectId;
                // The gateway goes at the top with an empty parent tag and a null channel, its tag
                // also its label; its added event is awaited before devices go under it.
                engineering.AddProjectItem(projectId, string.Empty, null, gateway, gateway, new ProtocolInfo { Name = "Profibus" });
                added.WaitFor(1);
                for (int i = 0; i < devices.Length; i++)
                {
                    engineering.AddProjectItem(projectId, gateway, devices[i][0], "item-" + Guid.NewGuid(), devices[i][2], new ProtocolInfo { Name = "Profibus DP" },
                        addressInfo: new AddressInfo { Address = devices[i][1] });
                    // Waits for the gateway plus i + 1 devices, so adds go one at a time; e.g. the
                    // third device (i = 2) waits for 4 events.
                    added.WaitFor(i + 2);
                }
                return projectId;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using FA.ServiceClients.Tests.Support;
using FAService.DataContracts;
using FAServiceHost.Hosting;
using FAServiceHost.Services;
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
            FAScanServiceService service = mHost.Host.Service<FAScanServiceService>();
            string gateway = "GW-" + Guid.NewGuid();
            string pt = "PT-" + Guid.NewGuid(), tt = "TT-" + Guid.NewGuid();
            mHost.Host.Devices.Describe(new HostDevice { UniqueDeviceTag = gateway, Label = gateway });
            mHost.Host.Devices.Describe(new HostDevice { UniqueDeviceTag = "dev-" + pt, Label = pt });
            service.PlaceDevice(gateway, "CH1", "3", pt);
            service.PlaceDevice(gateway, "CH1", "4", tt);
            service.PlaceDevice(gateway, "CH2", "8", "FT-" + Guid.NewGuid());
            Guid projectId = Guid.NewGuid(), scanId = Guid.NewGuid(), statusId = Guid.NewGuid();
            Recorder scans = new Recorder(), statuses = new Recorder(), progress = new Recorder();

            using (ClientSession session = new ClientSession(mHost))
            using (FAScanServiceClient client = session.Open(new FAScanServiceClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                client.ScanResponseReceived += (project, tag, invokeId, data, status) => scans.Add(project, tag, invokeId, data, status);
                client.StatusResponseReceived += (project, tag, invokeId, data, status) => statuses.Add(project, tag, invokeId, data, status);
                client.ProgressCallbackReceived += (tag, info) => progress.Add(tag, info);

                Assert.True(client.ScanRequest(scanId, projectId, new List<string> { "CH1" }, gateway, true));

                object[] scan = scans.WaitFor()[0];
                Assert.Equal(new object[] { projectId, gateway, scanId.ToString() }, scan.Take(3));
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)scan[4]).Status);
                FADeviceScanInfo found = Assert.Single((List<FADeviceScanInfo>)scan[3]);
                Assert.Equal(new[] { "CH1", "3", pt, "dev-" + pt }, new[] { found.ChannelId, found.Address, found.Label, found.UniqueDeviceTag });
                object[] report = Assert.Single(progress.WaitFor());
                Assert.Equal(gateway, report[0]);
                Assert.Equal(100, ((FAProgressInfo)report[1]).Percentage);

                Assert.True(client.StatusUpdateRequest(statusId, projectId, gateway));

                object[] status = statuses.WaitFor()[0];
                Assert.Equal(new object[] { projectId, gateway, statusId.ToString() }, status.Take(3));
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)status[4]).Status);
                Assert.Equal(new[] { pt, tt }, ((List<FADeviceScanInfo>)status[3]).Select(d => d.Label));
            }
        }

        [Fact]
        public void CancelledScan_RaisesScanResponseWithCancelledStatusAndFindsNothing()
        {
            FAScanServiceService service = mHost.Host.Service<FAScanServiceService>();
            string gateway = "GW-" + Guid.NewGuid();
            mHost.Host.Devices.Describe(new HostDevice { UniqueDeviceTag = gateway, Label = gateway });
            service.PlaceDevice(gateway, "CH1", "3", "PT-" + Guid.NewGuid());
            Guid projectId = Guid.NewGuid(), scanId = Guid.NewGuid();
            Recorder scans = new Recorder(), progress = new Recorder();

            using (ClientSession session = new ClientSession(mHost))
            using (FAScanServiceClient client = session.Open(new FAScanServiceClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                client.ScanResponseReceived += (project, tag, invokeId, data, status) => scans.Add(project, tag, invokeId, data, status);
                client.ProgressCallbackReceived += (tag, info) => progress.Add(tag, info);

                client.CancelScan(scanId);
                Assert.True(client.ScanRequest(scanId, projectId, new List<string> { "CH1" }, gateway, false));

                object[] scan = scans.WaitFor()[0];
                Assert.Equal(new object[] { projectId, gateway, scanId.ToString(), null }, scan.Take(4));
                Assert.Equal(OperationStatus.Cancelled, ((FAOperationStatusInfo)scan[4]).Status);
                Assert.Equal(0, progress.Count);
            }
        }
    }
}

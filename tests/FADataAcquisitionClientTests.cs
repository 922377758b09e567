/*
 * Tests the data acquisition client against the host that the Host collection shares. The first
 * test registers a device and its parameters directly at the host. It then reads the data
 * description, writes one parameter and reads two back, and checks the results against the
 * client's answers, the host service's per-type write log and the ModifiedInDtm notification. The
 * second test checks that a read of a device the host does not know both throws a fault and
 * reports an error through the session listener. Each tag carries a fresh GUID, so devices left at
 * the shared host by earlier tests never clash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FA.DataTypes;
using FA.ServiceClients.Tests.Support;
using FAService.FaultContracts;
using FAServiceHost.Hosting;
using FAServiceHost.Services;
using Fdt;
using Fdt.Dtm.DataAccess;
using System.ServiceModel;
using Xunit;

namespace FA.ServiceClients.Tests
{
    /// <summary>
    /// Both constructor injection of HostFixture and this attribute put the class in the xUnit
    /// "Host" collection, so its tests run one after another and receive the same fixture instance.
    /// </summary>
    [Collection("Host")]
    public class FADataAcquisitionClientTests
    {
        private readonly HostFixture mHost;

        public FADataAcquisitionClientTests(HostFixture host)
        {
            mHost = host;
        }

        [Fact]
        public void DataInfo_WriteData_ReadData_ReadsBackWhatWasWritten_AndWriteRaisesModifiedInDtm()
        {
            string tag = "PT-" + Guid.NewGuid();
            // The device is described before the session opens, so the service can answer
            // GetDataInfo for this tag; the two parameters become the items the data info lists.
            mHost.Host.Devices.Describe(new HostDevice
            {
                UniqueDeviceTag = tag,
                InstanceData = new FAInstanceDataInfo { Parameters = new Dictionary<string, string> { { "Range", "0-10" }, { "Unit", "bar" } } }
            });
            using (ClientSession session = new ClientSession(mHost))
            using (FADataAcquisitionClient client = session.Open(new FADataAcquisitionClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder modified = new Recorder();
                // Subscribing before WriteData ensures the modified notification that the write
                // triggers is not missed.
                client.ModifiedInDtmEvent += (t, isModified) => modified.Add(t, isModified);

                DataInfo info = client.GetDataInfo(tag, FADataAcquisitionType.Parameter);
                FdtList<ResponseInfo> written = client.WriteData(tag, FADataAcquisitionType.Parameter,
                    new FdtList<WriteRequest> { new WriteRequest { Id = "Unit", Value = "mbar" } });
                FdtList<ResponseInfo> read = client.ReadData(tag, FADataAcquisitionType.Parameter,
                    new FdtList<ReadRequest> { new ReadRequest { Id = "Unit" }, new ReadRequest { Id = "Range" } });

                // The items are sorted before comparing, so the assertion holds whatever order the
                // host lists them in.
                Assert.Equal(new[] { "Range", "Unit" }, info.Items.Select(i => i.Id).OrderBy(id => id));
                Assert.Equal(new[] { "Unit=mbar" }, written.Select(r => r.Id + "=" + r.Value));
                // Results come back in request order, Unit before Range, and Unit already shows
                // the value written above rather than the described "bar".
                Assert.Equal(new[] { "Unit=mbar", "Range=0-10" }, read.Select(r => r.Id + "=" + r.Value));
                FADataAcquisitionService service = mHost.Host.Service<FADataAcquisitionService>();
                Assert.Equal("mbar", service.GetWritten(tag, FADataAcquisitionType.Parameter)["Unit"]);
                // The host keeps writes apart by acquisition type, so writing Parameter data
                // leaves the ProcessData log empty.
                Assert.Empty(service.GetWritten(tag, FADataAcquisitionType.ProcessData));
                // The notification arrives through the callback channel, so the test waits for it;
                // its first entry carries the tag and true.
                Assert.Equal(new object[] { tag, true }, modified.WaitFor()[0]);
            }
        }

        [Fact]
        public void ReadData_FromUnknownDevice_FiresErrorAndThrows()
        {
            string tag = "PT-" + Guid.NewGuid();
            using (ClientSession session = new ClientSession(mHost))
            using (FADataAcquisitionClient client = session.Open(new FADataAcquisitionClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder errors = new Recorder();
                session.Listener.ErrorEvent += (t, status) => errors.Add(t, status);

                // The failure reaches the caller as a typed WCF fault carrying FAOperationFault.
                Assert.Throws<FaultException<FAOperationFault>>(() => client.ReadData(tag, FADataAcquisitionType.Parameter,
                    new FdtList<ReadRequest> { new ReadRequest { Id = "Unit" } }));

                // The listener's error event is a separate path from the thrown fault; entry [0]
                // is the tag and entry [1] the operation status.
                object[] error = errors.WaitFor()[0];
                Assert.Equal(tag, error[0]);
                FAOperationStatusInfo status = (FAOperationStatusInfo)error[1];
                Assert.Equal(OperationStatus.Failed, status.Status);
                Assert.Equal("Unknown device " + tag, status.Error.Description);
            }
        }
    }
}

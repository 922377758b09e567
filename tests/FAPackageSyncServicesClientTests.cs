/*
 * Checks that the package-sync client lists a DTM the shared host was told of. A device with a
 * fresh id is described to the host, a client is opened on a registered session, and exactly one
 * listed DTM must end with that id.
 */
using System;
using FA.DataTypes;
using FA.PackageServer;
using FA.ServiceClients.Tests.Support;
using FAServiceHost.Hosting;
using Xunit;

namespace FA.ServiceClients.Tests
{
    [Collection("Host")]
    public class FAPackageSyncServicesClientTests
    {
        private readonly HostFixture mHost;

        public FAPackageSyncServicesClientTests(HostFixture host)
        {
            mHost = host;
        }

        [Fact]
        public void GetDtmPackageSyncInfos_ReturnsTheDtmsTheHostLists()
        {
            string id = Guid.NewGuid().ToString("N");
            mHost.Host.Devices.Describe(new HostDevice
            {
                UniqueDeviceTag = "PT-" + id,
                DtmInfo = new FADtmInfo { DtmId = "dtm-device-" + id }
            });
            using (ClientSession session = new ClientSession(mHost))
            using (FAPackageSyncServicesClient client = session.Open(new FAPackageSyncServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                // The suffix filter skips DTMs that other tests of the collection have described,
                // and Assert.Single fails on none or several.
                DtmPackageSyncInfo info = Assert.Single(client.GetDtmPackageSyncInfos(), i => i.DtmId.EndsWith(id));

                Assert.Equal("dtm-device-" + id, info.DtmId);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using FA.BLFrame.Environment.DtmAssociation;
using FA.DataTypes;
using FA.PackageServer;
using FA.ServiceClients.Tests.Support;
using FAServiceHost.Hosting;
using FAServiceHost.Services;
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
        public void GetDtmPackageSyncInfos_ListsTheDtmsOfKnownDevicesAndAssociationsOnce()
        {
            string id = Guid.NewGuid().ToString("N");
            int manufacturer = Guid.NewGuid().GetHashCode() & 0x7fffffff;
            mHost.Host.Devices.Describe(new HostDevice
            {
                UniqueDeviceTag = "PT-" + id,
                TypeInfo = new FADeviceTypeInfo { Vendor = "Acme", Model = "P200", Revision = "3" },
                DtmInfo = new FADtmInfo { DtmId = "dtm-device-" + id }
            });
            mHost.Host.Service<FADtmAssociationServicesService>().SendUpdatedDtmDeviceAssociation(Guid.Empty, new List<DtmDeviceAssociation>
            {
                new DtmDeviceAssociation { ManufacturerId = manufacturer, DeviceModel = 7, DeviceRevision = 1, DtmId = "dtm-device-" + id },
                new DtmDeviceAssociation { ManufacturerId = manufacturer, DeviceModel = 8, DeviceRevision = 1, DtmId = "dtm-assoc-" + id }
            });
            using (ClientSession session = new ClientSession(mHost))
            using (FAPackageSyncServicesClient client = session.Open(new FAPackageSyncServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                List<DtmPackageSyncInfo> infos = client.GetDtmPackageSyncInfos().Where(info => info.DtmId.EndsWith(id)).ToList();

                Assert.Equal(new[] { "dtm-device-" + id, "dtm-assoc-" + id }, infos.Select(info => info.DtmId));
                Assert.Equal(new[] { "Acme P200", "Manufacturer " + manufacturer + " model 8" }, infos.Select(info => info.Name));
            }
        }
    }
}

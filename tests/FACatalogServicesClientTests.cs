/*
 * Tests FACatalogServicesClient against the catalog the shared host holds. Tests enter DTMs
 * straight into the host service and then query them through the client. Other tests call the
 * client and check that the host catalog changed. The asynchronous catalog calls report through
 * completion events, captured by Recorder instances. Each entered DTM gets unique vendor, model
 * and id values, so lookups are not confused by entries that other tests left in the same host.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.ServiceModel;
using FA.BLFrame.CatalogManagement;
using FA.ServiceClients.Tests.Support;
using FAService.FaultContracts;
using FAServiceHost.Hosting;
using FAServiceHost.Services;
using Fdt.Deployment;
using Fdt.Dtm;
using Xunit;

namespace FA.ServiceClients.Tests
{
    [Collection("Host")]
    public class FACatalogServicesClientTests
    {
        private readonly HostFixture mHost;

        public FACatalogServicesClientTests(HostFixture host)
        {
            mHost = host;
        }

        /// <summary>
        /// The host-side catalog, used to enter DTMs directly and to check entries and update
        /// transactions without going through the client.
        /// </summary>
        private FACatalogServicesService Catalog
        {
            get { return mHost.Host.Service<FACatalogServicesService>(); }
        }

        /// <summary>
        /// Catalog data of a DTM no other test enters.
        /// </summary>
        private static CatalogData NewDtm(string protocol, DtmCategory category)
        {
            // The "N" format gives 32 hex digits with no hyphens. It makes the DTM id, vendor and
            // model unique, so lookups by vendor, model and revision match only this entry.
            string id = Guid.NewGuid().ToString("N");
            return new CatalogData { DtmId = "dtm-" + id, Vendor = "Vendor-" + id, Model = "Model-" + id, Revision = "1.0", Protocol = protocol, Category = category };
        }

        [Fact]
        public void Lookups_AnswerFromTheCatalogTheHostHolds()
        {
            string protocol = "Bus-" + Guid.NewGuid().ToString("N");
            // Entering the device under FDT 2.0 and the gateway under FDT 1.2 lets the version
            // filter below include one and leave out the other.
            DtmCatalogItem device = Catalog.Enter(FAFdtVersion.Fdt2_0, new[] { NewDtm(protocol, DtmCategory.Device) })[0];
            DtmCatalogItem gateway = Catalog.Enter(FAFdtVersion.Fdt1_2, new[] { NewDtm(protocol, DtmCategory.Gateway) })[0];
            string tag = "TT-" + Guid.NewGuid().ToString("N");
            FADeviceTypeInfo typeInfo = new FADeviceTypeInfo { Vendor = device.Vendor, Model = device.Model, Revision = device.Revision };
            // Describing a device with the entry's type info lets the tag-based lookups resolve to
            // the same catalog item.
            mHost.Host.Devices.Describe(new HostDevice { UniqueDeviceTag = tag, TypeInfo = typeInfo });

            using (ClientSession session = new ClientSession(mHost))
            using (FACatalogServicesClient client = session.Open(new FACatalogServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                List<string> all = client.GetCatalog().Select(item => item.Key).ToList();
                List<string> fdt2 = client.GetCatalog(FAFdtVersion.Fdt2_0).Select(item => item.Key).ToList();
                Assert.Contains(device.Key, all);
                Assert.Contains(gateway.Key, all);
                Assert.Contains(device.Key, fdt2);
                Assert.DoesNotContain(gateway.Key, fdt2);
                // The protocol is unique to this test, so filtering by protocol and category
                // yields exactly the gateway.
                Assert.Equal(new[] { gateway.Key }, client.GetCatalog(protocol, DtmCategory.Gateway).Select(item => item.Key));

                // Five different lookup routes, by key, tag and type, vendor, model and revision,
                // tag alone, and DTM id, must all resolve to the device entry.
                DtmCatalogItem[] found =
                {
                    client.GetCatalogItem(device.Key),
                    client.GetCatalogItem(tag, typeInfo),
                    client.GetCatalogItem(device.Vendor, device.Model, device.Revision),
                    client.GetDtmCatalogItem(tag),
                    client.GetCatalogItemFromDtmId(device.DtmId)
                };
                Assert.All(found, item => Assert.Equal(device.Key, item.Key));
                Assert.Equal(protocol, found[0].Protocol);
                Assert.Equal(FAFdtVersion.Fdt2_0, found[0].FdtVersion);

                Bitmap bitmap = client.GetBitmap(device.Key);
                Assert.Equal(FACatalogServicesService.BitmapSize, bitmap.Width);

                DtmManifest manifest = Assert.Single(client.GetDtmManifests(), m => m.DtmId == device.DtmId);
                // The manifest name is expected to be the vendor and model joined by one space.
                Assert.Equal(device.Vendor + " " + device.Model, manifest.Name);
            }
        }

        [Fact]
        public void UpdateCatalogAndCatalogData_EnterTheDtms_EachRaisesItsOwnCompletionToEverySubscriber()
        {
            // Both DTMs share the protocol "Bus". That is fine here, because every check below
            // goes by DTM id or key.
            CatalogData updateDtm = NewDtm("Bus", DtmCategory.Device);
            CatalogData dataDtm = NewDtm("Bus", DtmCategory.Communication);
            using (ClientSession session = new ClientSession(mHost))
            using (FACatalogServicesClient client = session.Open(new FACatalogServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder updated = new Recorder();
                Recorder dataEntered = new Recorder();
                Recorder secondSubscriber = new Recorder();
                // Two handlers on each event check that every subscriber is called, and only for
                // its own operation.
                client.UpdateCatalogCompleted += (items, status) => updated.Add(items, status);
                client.GetCatalogDataCompleted += (items, status) => dataEntered.Add(items, status);
                client.UpdateCatalogCompleted += (items, status) => secondSubscriber.Add("update", items);
                client.GetCatalogDataCompleted += (items, status) => secondSubscriber.Add("data", items);

                // The returned transaction id is what the host records, as HasUpdated confirms
                // below.
                Guid transactionId = client.UpdateCatalog(FAFdtVersion.Fdt2_0, new List<CatalogData> { updateDtm });

                object[] update = updated.WaitFor()[0];
                DtmCatalogItem updateItem = Assert.Single((List<DtmCatalogItem>)update[0]);
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)update[1]).Status);
                Assert.Equal(updateDtm.DtmId, updateItem.DtmId);
                Assert.Equal(FAFdtVersion.Fdt2_0, Catalog.FindItem(updateItem.Key).FdtVersion);
                Assert.True(Catalog.HasUpdated(transactionId));

                // Entering catalog data with a null second argument is expected to store the DTM
                // under FDT 1.2.
                client.GetCatalog(dataDtm, null);

                object[] data = dataEntered.WaitFor()[0];
                DtmCatalogItem dataItem = Assert.Single((List<DtmCatalogItem>)data[0]);
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)data[1]).Status);
                Assert.Equal(dataDtm.DtmId, dataItem.DtmId);
                Assert.Equal(FAFdtVersion.Fdt1_2, Catalog.FindItem(dataItem.Key).FdtVersion);
                // Still one call: entering catalog data raised only GetCatalogDataCompleted, not
                // UpdateCatalogCompleted.
                Assert.Equal(1, updated.Count);
                Dictionary<object, object> second = secondSubscriber.WaitFor(2).ToDictionary(call => call[0], call => call[1]);
                // Assert.Same shows both subscribers of an event receive the same list instance.
                Assert.Same(update[0], second["update"]);
                Assert.Same(data[0], second["data"]);
            }
        }

        [Fact]
        public void VendorModelRevisionInfo_ReadsBackWhatWasWritten()
        {
            string protocol = "Bus-" + Guid.NewGuid().ToString("N");
            VendorModelRevisionFile file = new VendorModelRevisionFile
            {
                Infos = new List<VendorModelRevisionInfo> { new VendorModelRevisionInfo { ProtocolName = protocol, Entries = new List<string> { "V1/M1/1.0", "V1/M2/2.1" } } }
            };
            using (ClientSession session = new ClientSession(mHost))
            using (FACatalogServicesClient client = session.Open(new FACatalogServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                // The Single checks below require the written file to replace what the host held,
                // not to be added to it.
                client.WriteVendorModelRevisionInfo(file);

                Assert.Equal(protocol, Catalog.VendorModelRevisionFile.Infos.Single().ProtocolName);
                Assert.Equal(protocol, client.GetVendorModelRevisionInfo().Infos.Single().ProtocolName);
                // The protocol filter answers the one info for this protocol, with its entries
                // unchanged.
                Assert.Equal(file.Infos[0].Entries, client.GetVendorModelRevisionInfo(protocol).Entries);
            }
        }

        [Fact]
        public void GetCatalogItem_KeyTheHostDoesNotHold_FiresErrorAndThrows()
        {
            // The GUID makes sure no test ever entered this key.
            string key = "missing-" + Guid.NewGuid().ToString("N");
            using (ClientSession session = new ClientSession(mHost))
            using (FACatalogServicesClient client = session.Open(new FACatalogServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder errors = new Recorder();
                session.Listener.ErrorEvent += (tag, status) => errors.Add(tag, status);

                FaultException<FAOperationFault> fault = Assert.Throws<FaultException<FAOperationFault>>(() => client.GetCatalogItem(key));

                // The listener's status and the thrown fault must carry the same description.
                FAOperationStatusInfo status = (FAOperationStatusInfo)errors.WaitFor()[0][1];
                Assert.Equal(OperationStatus.Failed, status.Status);
                Assert.Equal("Unknown catalog item " + key, status.Error.Description);
                Assert.Equal(status.Error.Description, fault.Detail.Error.Description);
            }
        }
    }
}

/*
 * Tests the DTM association client against the shared host: each test opens a ClientSession and
 * opens a client on that session's id, listener and synchronization context. The first test sends
 * device associations and then a user-defined one for the same manufacturer, model, revision and
 * protocol as one of them. It checks that the user entry takes that association's place and that a
 * lookup returns the DTM id for the given keys. The second test checks that a lookup no
 * association covers raises the listener's error event and also throws a fault with the same
 * description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FA.BLFrame.Environment.DtmAssociation;
using FA.ServiceClients.Tests.Support;
using FAService.FaultContracts;
using Xunit;

namespace FA.ServiceClients.Tests
{
    [Collection("Host")]
    public class FADtmAssociationServicesClientTests
    {
        private readonly HostFixture mHost;

        public FADtmAssociationServicesClientTests(HostFixture host)
        {
            mHost = host;
        }

        [Fact]
        public void SentAssociations_AreKeptByTheHost_UserChoiceOverrides_LookUpFindsTheDtm()
        {
            // A random manufacturer id keeps this test's associations apart from those other tests
            // leave on the shared host. The mask clears the sign bit, so a hash of 0xFFFFFFFB
            // becomes 0x7FFFFFFB.
            int manufacturer = Guid.NewGuid().GetHashCode() & 0x7fffffff;
            ProtocolInfo hart = new ProtocolInfo { Name = "HART" };
            using (ClientSession session = new ClientSession(mHost))
            using (FADtmAssociationServicesClient client = session.Open(new FADtmAssociationServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Assert.True(client.SendUpdatedDtmDeviceAssociation(new List<DtmDeviceAssociation>
                {
                    new DtmDeviceAssociation { ManufacturerId = manufacturer, DeviceModel = 1, DeviceRevision = 2, Protocol = hart, DtmId = "dtm-a" },
                    new DtmDeviceAssociation { ManufacturerId = manufacturer, DeviceModel = 3, DeviceRevision = 1, Protocol = hart, DtmId = "dtm-b" }
                }));
                Assert.True(client.SendUserUpdatedDtmDeviceAssociation(new List<DtmUserDefinedAssociation>
                {
                    new DtmUserDefinedAssociation { ManufacturerId = manufacturer, DeviceModel = 3, DeviceRevision = 1, Protocol = hart, DtmId = "dtm-user" }
                }));

                // Filtering by this manufacturer drops other tests' associations. Ordering by
                // model puts model 1 first and model 3 second, which the index-based asserts below
                // rely on.
                List<DtmDeviceAssociation> received = client.GetDtmDeviceAssociations().Where(a => a.ManufacturerId == manufacturer).OrderBy(a => a.DeviceModel).ToList();
                // A new ProtocolInfo with the same name is passed, so the lookup does not need the
                // instance that was sent earlier.
                string dtmId = client.GetDtmDeviceAssociation(manufacturer, 1, 2, new ProtocolInfo { Name = "HART" });

                // Model 3 was sent twice, first as dtm-b and then as the user's dtm-user. Only
                // dtm-user comes back, so the user choice replaces the entry rather than adding
                // one.
                Assert.Equal(new[] { "dtm-a", "dtm-user" }, received.Select(a => a.DtmId));
                Assert.Equal(new[] { 2, 1 }, received.Select(a => a.DeviceRevision));
                Assert.All(received, a => Assert.Equal("HART", a.Protocol.Name));
                // The model-3 entry comes back as the user-defined subtype, not as a plain device
                // association.
                Assert.IsType<DtmUserDefinedAssociation>(received[1]);
                Assert.Equal("dtm-a", dtmId);
            }
        }

        [Fact]
        public void LookUp_OfDeviceNoAssociationCovers_FiresErrorAndThrows()
        {
            int manufacturer = Guid.NewGuid().GetHashCode() & 0x7fffffff;
            using (ClientSession session = new ClientSession(mHost))
            using (FADtmAssociationServicesClient client = session.Open(new FADtmAssociationServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder errors = new Recorder();
                // The handler is attached before the failing lookup so that the error raised
                // during the lookup is recorded.
                session.Listener.ErrorEvent += (tag, status) => errors.Add(tag, status);
                client.SendUpdatedDtmDeviceAssociation(new List<DtmDeviceAssociation>
                {
                    new DtmDeviceAssociation { ManufacturerId = manufacturer, DeviceModel = 1, DeviceRevision = 2, Protocol = new ProtocolInfo { Name = "HART" }, DtmId = "dtm-a" }
                });

                // Manufacturer, model and revision match the sent association but the protocol
                // differs, so no association covers this device.
                FaultException<FAOperationFault> fault = Assert.Throws<FaultException<FAOperationFault>>(() =>
                    client.GetDtmDeviceAssociation(manufacturer, 1, 2, new ProtocolInfo { Name = "Profibus" }));

                object[] error = errors.WaitFor()[0];
                FAOperationStatusInfo status = (FAOperationStatusInfo)error[1];
                // For this service the error event carries an empty tag.
                Assert.Equal(string.Empty, error[0]);
                Assert.Equal(OperationStatus.Failed, status.Status);
                Assert.Equal(fault.Detail.Error.Description, status.Error.Description);
                Assert.Contains("protocol Profibus", status.Error.Description);
            }
        }
    }
}

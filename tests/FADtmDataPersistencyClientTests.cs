/*
 * Tests the DTM data persistency client against the shared host. Each test describes fresh devices
 * to the host's device list, opens a client with the en-US culture and saves or reads records
 * through it. Saves report back through DataSavedEvent and record-info queries through
 * RecordInfosRetrievedEvent, so the tests wait on Recorders before asserting. They then inspect
 * the hosted FAPersistencyService directly to see what it stored. In the failure cases a read
 * throws a fault whose description matches the listener's error event, while saves and record-info
 * queries report a failed status through their own events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using FA.ServiceClients.Tests.Support;
using FAService.FaultContracts;
using FAServiceHost.Hosting;
using FAServiceHost.Services;
using Xunit;

namespace FA.ServiceClients.Tests
{
    [Collection("Host")]
    public class FADtmDataPersistencyClientTests
    {
        private readonly HostFixture mHost;

        public FADtmDataPersistencyClientTests(HostFixture host)
        {
            mHost = host;
        }

        /// <summary>
        /// Reads the persistency service straight from the hosted instance, bypassing the client,
        /// so asserts see what the host actually holds.
        /// </summary>
        private FAPersistencyService Persistency
        {
            get { return mHost.Host.Service<FAPersistencyService>(); }
        }

        [Fact]
        public void SaveData_NewAndOverwrite_RaiseDataSaved_StateTellsRecords_RecordInfosNewestFirst()
        {
            // A new device type and tag per test keep its records apart from other tests sharing
            // the host.
            string tag = Describe(NewType());
            using (ClientSession session = new ClientSession(mHost))
            using (FADtmDataPersistencyClient client = Open(session))
            {
                Recorder saved = new Recorder();
                Recorder infos = new Recorder();
                client.DataSavedEvent += (deviceTag, status) => saved.Add(deviceTag, status);
                client.RecordInfosRetrievedEvent += (records, status) => infos.Add(records, status);

                // Before any save, the freshly described device reports no data.
                Assert.Equal(PersistentDataState.NoData, client.GetPersistentDataState(tag));
                client.SaveData(tag, "first", Data(1), InstanceDataType.Parameters);
                client.SaveData(tag, "second", Data(2), InstanceDataType.Parameters);
                // Waiting for both save events before reading the host's device ensures its
                // Records list already holds both records.
                saved.WaitFor(2);
                PersistedDevice device = Persistency.FindDevice(tag);
                // Passing the second record's id overwrites that record instead of adding a third.
                // The host ends with two records, labelled first and second again, and the second
                // holds the single byte 3.
                client.SaveData(tag, "second again", Data(3), InstanceDataType.Parameters, device.Records[1].RecordId);

                // Three events are expected, one per SaveData call including the overwrite. Each
                // carries the tag and a successful status.
                foreach (object[] call in saved.WaitFor(3))
                {
                    Assert.Equal(tag, call[0]);
                    Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)call[1]).Status);
                }
                Assert.Equal(new[] { "first", "second again" }, device.Records.Select(r => r.Label));
                Assert.Equal(new byte[] { 3 }, device.Records[1].Data.Data);
                Assert.Equal(PersistentDataState.DataAvailable, client.GetPersistentDataState(tag));

                // The tag fills both parameters. The answer arrives through
                // RecordInfosRetrievedEvent, not as a return value.
                client.GetRecordInfosForDevice(tag, tag);

                object[] retrieved = infos.WaitFor()[0];
                // The host's list keeps save order (first, second again), but the retrieved infos
                // come back with the latest-saved record first.
                Assert.Equal(new[] { "second again", "first" }, ((PersistentDataRecords)retrieved[0]).Records.Select(r => r.Label));
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)retrieved[1]).Status);
            }
        }

        [Fact]
        public void Reads_ReturnTheSavedRecord_RecordInfosForDeviceTypeHoldThatTypeOnly()
        {
            FADeviceTypeInfo type = NewType();
            string tagA = Describe(type);
            string tagB = Describe(type);
            // Same vendor and model but revision 2.0 makes a different type, whose record must not
            // appear in the query for revision 1.0.
            string tagOther = Describe(new FADeviceTypeInfo { Vendor = type.Vendor, Model = type.Model, Revision = "2.0" });
            using (ClientSession session = new ClientSession(mHost))
            using (FADtmDataPersistencyClient client = Open(session))
            {
                Recorder saved = new Recorder();
                Recorder infos = new Recorder();
                client.DataSavedEvent += (deviceTag, status) => saved.Add(deviceTag, status);
                client.RecordInfosRetrievedEvent += (records, status) => infos.Add(records, status);
                client.SaveData(tagA, "a", Data(10, 11), InstanceDataType.InstanceData);
                client.SaveData(tagB, "b", Data(20), InstanceDataType.InstanceData);
                client.SaveData(tagOther, "other", Data(30), InstanceDataType.InstanceData);
                saved.WaitFor(3);

                // A new FADeviceTypeInfo with equal values is passed, so the host's match does not
                // depend on the instance the devices were described with.
                client.GetRecordInfosForDeviceType(new FADeviceTypeInfo { Vendor = type.Vendor, Model = type.Model, Revision = type.Revision });

                List<PersistentDataRecord> records = ((PersistentDataRecords)infos.WaitFor()[0][0]).Records;
                // Labels are sorted because the test does not rely on the order in which records
                // of different devices come back.
                Assert.Equal(new[] { "a", "b" }, records.Select(r => r.Label).OrderBy(l => l));

                // The record id and timestamp are taken from the host, so that the client's reads
                // below can be checked against them.
                PersistentDataRecord kept = Persistency.FindDevice(tagA).Records[0];
                Assert.Equal(new byte[] { 10, 11 }, client.ReadData(tagA, tagA, kept.RecordId, InstanceDataType.InstanceData, FAFdtVersion.Fdt2_0).Data);
                PersistentDataRecord record = client.GetDataRecordByRecordId(tagA, tagA, kept.RecordId);
                // Reading by record id returns the same id, label and timestamp the host stored.
                Assert.Equal(new[] { kept.RecordId, "a", kept.TimeStamp }, new[] { record.RecordId, record.Label, record.TimeStamp });
                Assert.Equal(new byte[] { 10, 11 }, record.Data.Data);
                // GetPersistentData returns the bytes directly: here those of the only record
                // saved for tagA.
                Assert.Equal(new byte[] { 10, 11 }, client.GetPersistentData(tagA));
            }
        }

        [Fact]
        public void RecordDeviceOrKeyTheHostDoesNotHold_ReadThrows_SaveAndRecordInfosRaiseFailedStatusWithError()
        {
            string tag = Describe(NewType());
            using (ClientSession session = new ClientSession(mHost))
            using (FADtmDataPersistencyClient client = Open(session))
            {
                Recorder saved = new Recorder();
                Recorder errors = new Recorder();
                client.DataSavedEvent += (deviceTag, status) => saved.Add(deviceTag, status);
                session.Listener.ErrorEvent += (deviceTag, status) => errors.Add(deviceTag, status);
                client.SaveData(tag, "only", Data(1), InstanceDataType.Parameters);
                saved.WaitFor();
                // A fresh GUID is a record id the host never issued.
                string unknownId = Guid.NewGuid().ToString();

                FaultException<FAOperationFault> fault = Assert.Throws<FaultException<FAOperationFault>>(() =>
                    client.ReadData(tag, tag, unknownId, InstanceDataType.Parameters, FAFdtVersion.Fdt2_0));

                // The failed read also raises the listener's error event, with the device tag and
                // the same description as the fault.
                object[] error = errors.WaitFor()[0];
                Assert.Equal(tag, error[0]);
                Assert.Equal(OperationStatus.Failed, ((FAOperationStatusInfo)error[1]).Status);
                Assert.Equal("Unknown record " + unknownId, ((FAOperationStatusInfo)error[1]).Error.Description);
                Assert.Equal("Unknown record " + unknownId, fault.Detail.Error.Description);

                Recorder infos = new Recorder();
                client.RecordInfosRetrievedEvent += (records, status) => infos.Add(records, status);
                // This tag is never described to the host, so both the save and the record-info
                // query below fail.
                string unknownTag = "PT-" + Guid.NewGuid().ToString("N");
                client.SaveData(unknownTag, "lost", Data(2), InstanceDataType.Parameters);
                client.GetRecordInfosForDevice(unknownTag, unknownTag);

                // The second DataSavedEvent belongs to the failed save. It still fires, carrying a
                // failed status instead of throwing.
                object[] save = saved.WaitFor(2)[1];
                Assert.Equal(unknownTag, save[0]);
                Assert.Equal(OperationStatus.Failed, ((FAOperationStatusInfo)save[1]).Status);
                Assert.Equal("Unknown device " + unknownTag, ((FAOperationStatusInfo)save[1]).Error.Description);
                // The failed save also raised a second error event, tagged with the unknown
                // device.
                Assert.Equal(unknownTag, errors.WaitFor(2)[1][0]);
                object[] retrieved = infos.WaitFor()[0];
                // A failed record-info query delivers null records with a failed status, and its
                // error names the unknown database key.
                Assert.Null(retrieved[0]);
                Assert.Equal(OperationStatus.Failed, ((FAOperationStatusInfo)retrieved[1]).Status);
                Assert.Equal("Unknown database key " + unknownTag, ((FAOperationStatusInfo)retrieved[1]).Error.Description);
            }
        }

        private FADtmDataPersistencyClient Open(ClientSession session)
        {
            // Every client in this class is created with the en-US culture.
            return session.Open(new FADtmDataPersistencyClient(session.SessionId, session.Listener, session.SyncContext, CultureInfo.GetCultureInfo("en-US")));
        }

        /// <summary>
        /// Describes a new device of the type to the host and returns its tag.
        /// </summary>
        private string Describe(FADeviceTypeInfo type)
        {
            // A fresh tag per call keeps devices from colliding on the shared host.
            string tag = "PT-" + Guid.NewGuid().ToString("N");
            mHost.Host.Devices.Describe(new HostDevice { UniqueDeviceTag = tag, Label = tag, TypeInfo = type });
            return tag;
        }

        private static FADeviceTypeInfo NewType()
        {
            return new FADeviceTypeInfo { Vendor = "Vendor", Model = "Model-" + Guid.NewGuid().ToString("N"), Revision = "1.0" };
        }

        private static FAPersistentData Data(params byte[] bytes)
        {
            return new FAPersistentData { Data = bytes };
        }
    }
}

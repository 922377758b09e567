/*
 * Tests the device-instance management client against the shared host. One test walks two devices
 * through prepare and load, queries type and DTM context, reloads one, unloads the other and adds
 * and removes a BL instance, checking both the completion events and the host-side device objects.
 * Other tests cover loading an unknown tag, a handler that calls back into the same client while
 * an event is being raised, and the event sequence around setting and clearing a communication
 * link. Every event is logged in a Recorder and checked only after waiting for the expected number
 * of entries.
 */
using System;
using System.Collections.Generic;
using FA.DataTypes;
using FA.FdtFacilitation;
using FA.ServiceClients.Tests.Support;
using FAServiceHost.Hosting;
using FAServiceHost.Services;
using Fdt.Dtm;
using Xunit;

namespace FA.ServiceClients.Tests
{
    /// <summary>
    /// The "Host" collection makes these tests share one HostFixture and run serially with the
    /// other classes in it.
    /// </summary>
    [Collection("Host")]
    public class FADevInstanceMgmtClientTests
    {
        private readonly HostFixture mHost;

        public FADevInstanceMgmtClientTests(HostFixture host)
        {
            mHost = host;
        }

        [Fact]
        public void LifeCycle_TwoDevicesPreparedAndLoaded_OneReloadedOneUnloaded_InfoAnsweredFromDescription_BLInstancesKept()
        {
            // GUID suffixes keep the two tags unique at the host, which outlives each test.
            string flow = "FT-" + Guid.NewGuid();
            string level = "LT-" + Guid.NewGuid();
            FADeviceTypeInfo flowType = new FADeviceTypeInfo { Vendor = "Acme", Model = "Flow 3", Revision = "2.1" };
            FADeviceTypeInfo levelType = new FADeviceTypeInfo { Vendor = "Acme", Model = "Level 5", Revision = "1.0" };
            using (ClientSession session = new ClientSession(mHost))
            using (FADevInstanceMgmtClient client = session.Open(new FADevInstanceMgmtClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder prepared = new Recorder();
                Recorder loaded = new Recorder();
                Recorder reloaded = new Recorder();
                Recorder unloaded = new Recorder();
                // Handlers record status.Status rather than the whole status object, so whole
                // entries can be compared with plain arrays.
                client.CheckAndPrepareLoadCompletedEvent += (tag, ok, status) => prepared.Add(tag, ok, status.Status);
                client.DtmLoadedEvent += (tag, ok, status) => loaded.Add(tag, ok, status.Status);
                client.DtmReLoadedEvent += (tag, ok, status) => reloaded.Add(tag, ok, status.Status);
                client.DtmUnLoadedEvent += (tag, ok, status) => unloaded.Add(tag, ok, status.Status);

                client.CheckAndPrepareLoad(flow, "Flow meter", new FADevicePathInfo { Path = "Line 1" }, flowType,
                    new FADtmInfo { DtmId = "dtm-flow" }, new FAInstanceConfig(), Data("span", "100"));
                // Waiting for the first preparation before starting the second fixes the order of
                // events, which the in-order assertion below relies on.
                prepared.WaitFor(1);
                client.CheckAndPrepareLoad(level, "Level meter", new FADevicePathInfo { Path = "Line 2" }, levelType,
                    new FADtmInfo { DtmId = "dtm-level" }, new FAInstanceConfig(), Data("span", "8"));
                prepared.WaitFor(2);
                client.Load(flow);
                // The same wait between the two Load calls makes flow's DtmLoaded entry come
                // before level's.
                loaded.WaitFor(1);
                client.Load(level);

                Assert.Equal(new[] { new object[] { flow, true, OperationStatus.Successful }, new object[] { level, true, OperationStatus.Successful } },
                    prepared.WaitFor(2));
                Assert.Equal(new[] { new object[] { flow, true, OperationStatus.Successful }, new object[] { level, true, OperationStatus.Successful } },
                    loaded.WaitFor(2));
                // Find returns the host's own device objects, so later assertions can also observe
                // changes the host makes after this point.
                HostDevice flowDevice = mHost.Host.Devices.Find(flow);
                HostDevice levelDevice = mHost.Host.Devices.Find(level);
                // Label comes from the second argument of CheckAndPrepareLoad and the parameters
                // from its instance data, e.g. level's span is "8".
                Assert.Equal("Flow meter", flowDevice.Label);
                Assert.Equal("8", levelDevice.InstanceData.Parameters["span"]);
                Assert.True(flowDevice.IsLoaded && levelDevice.IsLoaded);

                // Type info is answered from the FADeviceTypeInfo given at preparation, here Acme,
                // Level 5, 1.0.
                TypeInfo typeInfo = client.GetTypeInfo(level);
                Assert.Equal(new[] { "Acme", "Level 5", "1.0" }, new[] { typeInfo.Vendor, typeInfo.Model, typeInfo.Revision });
                DtmContextInfo context = client.GetDtmContextInfo(flow, flowType);
                Assert.Equal("dtm-flow", context.DtmId);
                Assert.Equal("Flow 3", context.TypeInfo.Model);

                // flowDevice was fetched before this reload, so the checks below pass only if the
                // host updates that object in place with the new span "250" and DTM id
                // "dtm-flow-2".
                client.Reload(flow, Data("span", "250"), new FADtmInfo { DtmId = "dtm-flow-2" });
                Assert.Equal(new object[] { flow, true, OperationStatus.Successful }, reloaded.WaitFor(1)[0]);
                client.Unload(level);
                Assert.Equal(new object[] { level, true, OperationStatus.Successful }, unloaded.WaitFor(1)[0]);
                Assert.Equal("250", flowDevice.InstanceData.Parameters["span"]);
                Assert.Equal("dtm-flow-2", flowDevice.DtmInfo.DtmId);
                Assert.True(flowDevice.IsLoaded);
                // Unloading level leaves flow loaded; each operation touches only its own tag.
                Assert.False(levelDevice.IsLoaded);

                FADevInstanceMgmtService service = mHost.Host.Service<FADevInstanceMgmtService>();
                string blKey = "BL-" + Guid.NewGuid();
                // BL instances are kept by the service under their BLKey, and removal by that key
                // makes FindBLInstance return null.
                client.AddBLInstanceInfo(new BLInstanceInfo { BLKey = blKey });
                Assert.NotNull(service.FindBLInstance(blKey));
                client.RemoveBLInstanceInfo(blKey);
                Assert.Null(service.FindBLInstance(blKey));
            }
        }

        [Fact]
        public void Load_DeviceHostWasNeverToldAbout_RaisesErrorAndFailedDtmLoaded()
        {
            string tag = "XT-" + Guid.NewGuid();
            using (ClientSession session = new ClientSession(mHost))
            using (FADevInstanceMgmtClient client = session.Open(new FADevInstanceMgmtClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder errors = new Recorder();
                Recorder loaded = new Recorder();
                session.Listener.ErrorEvent += (t, status) => errors.Add(t, status);
                // Here the whole status object is kept so its error description can be checked.
                client.DtmLoadedEvent += (t, ok, status) => loaded.Add(t, ok, status);

                // Load is called without any prior CheckAndPrepareLoad for this tag.
                client.Load(tag);

                // The failure is reported twice: once on the session listener's error event and
                // once as a failed DtmLoaded event.
                object[] error = errors.WaitFor(1)[0];
                object[] load = loaded.WaitFor(1)[0];
                Assert.Equal(tag, error[0]);
                Assert.Equal(OperationStatus.Failed, ((FAOperationStatusInfo)error[1]).Status);
                Assert.Equal("Unknown device " + tag, ((FAOperationStatusInfo)error[1]).Error.Description);
                // The second event argument is false for the failed load.
                Assert.Equal(new object[] { tag, false }, new[] { load[0], load[1] });
                Assert.Equal(OperationStatus.Failed, ((FAOperationStatusInfo)load[2]).Status);
                Assert.Equal("Unknown device " + tag, ((FAOperationStatusInfo)load[2]).Error.Description);
                // A failed load leaves no device behind at the host.
                Assert.Null(mHost.Host.Devices.Find(tag));
            }
        }

        [Fact]
        public void DtmLoadedHandler_CallsTheSameClient_GetsTypeInfo()
        {
            string tag = "TT-" + Guid.NewGuid();
            using (ClientSession session = new ClientSession(mHost))
            using (FADevInstanceMgmtClient client = session.Open(new FADevInstanceMgmtClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder prepared = new Recorder();
                Recorder typeInfos = new Recorder();
                client.CheckAndPrepareLoadCompletedEvent += (t, ok, status) => prepared.Add(t);
                // The handler calls GetTypeInfo on the same client while its DtmLoaded event is
                // being raised; if that nested call could not be served, no model would be
                // recorded and the test would fail.
                client.DtmLoadedEvent += (t, ok, status) => typeInfos.Add(client.GetTypeInfo(t).Model);
                client.CheckAndPrepareLoad(tag, "Temperature", new FADevicePathInfo { Path = "Line 3" }, new FADeviceTypeInfo { Model = "Temp 1" },
                    new FADtmInfo { DtmId = "dtm-temp" }, new FAInstanceConfig(), Data("span", "50"));
                prepared.WaitFor(1);

                client.Load(tag);

                // "Temp 1" is the model given at preparation, answered inside the handler.
                Assert.Equal("Temp 1", typeInfos.WaitFor(1)[0][0]);
            }
        }

        [Fact]
        public void CommunicationLink_SetThenUnset_LinksDeviceAtHost_RaisesCompletionAndHostNotices()
        {
            string tag = "PT-" + Guid.NewGuid();
            // The device is described as already loaded, so only the link is exercised here; the
            // test keeps this reference to read IsLinked afterwards.
            HostDevice device = new HostDevice { UniqueDeviceTag = tag, Label = "Pressure", IsLoaded = true };
            mHost.Host.Devices.Describe(device);
            using (ClientSession session = new ClientSession(mHost))
            using (FADevInstanceMgmtClient client = session.Open(new FADevInstanceMgmtClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder set = new Recorder();
                Recorder unset = new Recorder();
                Recorder inProgress = new Recorder();
                Recorder linkSet = new Recorder();
                Recorder presentation = new Recorder();
                // These two completion handlers must return a bool; both return false.
                client.SetCommunicationCompletedEvent += (t, status) => { set.Add(t, status.Status); return false; };
                client.UnsetCommunicationCompletedEvent += (t, status) => { unset.Add(t, status.Status); return false; };
                client.CommunicationInProgressEvent += (t, communicating) => inProgress.Add(t, communicating);
                client.CommunicationSetEvent += (t, isSet) => linkSet.Add(t, isSet);
                client.PresentationStateChangedEvent += (t, state) => presentation.Add(t, state);

                // Setting the link raises the completion, the link-set notice, the Online
                // presentation state and an in-progress pair of true then false.
                client.SetCommunicationLink(tag);

                Assert.Equal(new object[] { tag, OperationStatus.Successful }, set.WaitFor(1)[0]);
                Assert.True(device.IsLinked);
                Assert.Equal(new object[] { tag, true }, linkSet.WaitFor(1)[0]);
                Assert.Equal(new object[] { tag, OnlineState.Online }, presentation.WaitFor(1)[0]);
                // The in-progress events come as a pair bracketing the operation, true first then
                // false.
                Assert.Equal(new[] { new object[] { tag, true }, new object[] { tag, false } }, inProgress.WaitFor(2));

                client.UnsetCommunicationLink(tag);

                Assert.Equal(new object[] { tag, OperationStatus.Successful }, unset.WaitFor(1)[0]);
                Assert.False(device.IsLinked);
                Assert.Equal(new object[] { tag, false }, linkSet.WaitFor(2)[1]);
                // Unsetting produces the same kinds of events with false for the link and Offline
                // for presentation; each is the second entry of its recorder.
                Assert.Equal(new object[] { tag, OnlineState.Offline }, presentation.WaitFor(2)[1]);
                // WaitFor(4) covers both operations; GetRange(2, 2) picks entries three and four,
                // the pair raised by the unset.
                Assert.Equal(new[] { new object[] { tag, true }, new object[] { tag, false } }, inProgress.WaitFor(4).GetRange(2, 2));
            }
        }

        /// <summary>
        /// Builds instance data holding the one given parameter, e.g. Data("span", "100") gives
        /// {span: 100}.
        /// </summary>
        private static FAInstanceDataInfo Data(string parameter, string value)
        {
            return new FAInstanceDataInfo { Parameters = new Dictionary<string, string> { { parameter, value } } };
        }
    }
}

/*
 * Closes a host while seven clients on one registered session still hold open channels, then
 * starts one operation on each and awaits all seven completion events. Each handler records an
 * operation name, a flag and the status, and the sorted record must show every operation failed:
 * six with Failed, the record-info lookup with InternalServerError. The wait allows up to 120 s.
 */
using System;
using System.Globalization;
using System.Linq;
using FA.DataTypes;
using FA.ServiceClients.Tests.Support;
using FAServiceHost;
using Xunit;

namespace FA.ServiceClients.Tests
{
    /// <summary>
    /// Operations started on channels still open after the host has gone: each ends when the
    /// binding's one-minute timeout runs out. Not in the "Host" collection, so the wait runs beside
    /// the other tests.
    /// </summary>
    public class HostGoneTests
    {
        [Fact]
        public void OperationsStartedAfterTheHostHasGone_RaiseTheirCompletionsFailedAtTheTimeout()
        {
            ServiceHostRunner host = HostFixture.Start(out int port);
            GeneralServerEventsListener listener = new GeneralServerEventsListener();
            FrameSession frameSession = new FrameSession(listener, null);
            frameSession.Initialize(HostFixture.Address, port.ToString());
            // Sixty seconds is asked for as the keep-alive interval; the value the host sends back
            // is not checked.
            int interval = 60000;
            Guid sessionId = frameSession.Register(new FAUserInfo { UserName = "engineer" }, new FAClientAppInfo(), new AdditionalInfo(), ref interval);
            // Local helper that initializes each client with this host's own port, as
            // ClientSession.Open does for the shared host.
            T Open<T>(T client) where T : FAServiceClient
            {
                client.Initialize(HostFixture.Address, port.ToString());
                return client;
            }
            // Four device-management clients, one per operation, each subscribing to a different
            // completion event.
            FADevInstanceMgmtClient checking = Open(new FADevInstanceMgmtClient(sessionId, listener, null));
            FADevInstanceMgmtClient loading = Open(new FADevInstanceMgmtClient(sessionId, listener, null));
            FADevInstanceMgmtClient reloading = Open(new FADevInstanceMgmtClient(sessionId, listener, null));
            FADevInstanceMgmtClient unloading = Open(new FADevInstanceMgmtClient(sessionId, listener, null));
            FAEngineeringServicesClient adding = Open(new FAEngineeringServicesClient(sessionId, listener, null));
            FAEngineeringExtServicesClient unloadingProject = Open(new FAEngineeringExtServicesClient(sessionId, listener, null));
            // The persistency client also takes a culture; en-US is fixed here.
            FADtmDataPersistencyClient persistency = Open(new FADtmDataPersistencyClient(sessionId, listener, null, CultureInfo.GetCultureInfo("en-US")));
            Recorder failed = new Recorder();
            // For check, load, reload and unload the flag is the ok argument, expected false; for
            // add and record infos it is whether the result is null, expected true.
            checking.CheckAndPrepareLoadCompletedEvent += (tag, ok, status) => failed.Add("check", ok, status.Status);
            loading.DtmLoadedEvent += (tag, ok, status) => failed.Add("load", ok, status.Status);
            reloading.DtmReLoadedEvent += (tag, ok, status) => failed.Add("reload", ok, status.Status);
            unloading.DtmUnLoadedEvent += (tag, ok, status) => failed.Add("unload", ok, status.Status);
            adding.ProjectItemAddedEvent += (project, parent, item, status) => failed.Add("add", item == null, status.Status);
            unloadingProject.FdtProjectUnloadedEvent += (project, ok, status) => failed.Add("unload project", ok, status.Status);
            persistency.RecordInfosRetrievedEvent += (records, status) => failed.Add("record infos", records == null, status.Status);

            // Closed before any call, so every operation goes out on a channel whose host is gone.
            host.Close();
            checking.CheckAndPrepareLoad("TT-1", "TT-1", new FADevicePathInfo(), new FADeviceTypeInfo(), new FADtmInfo(), new FAInstanceConfig(), new FAInstanceDataInfo());
            loading.Load("TT-1");
            reloading.Reload("TT-1", new FAInstanceDataInfo(), new FADtmInfo());
            unloading.Unload("TT-1");
            adding.AddProjectItem(Guid.NewGuid(), "GW-1", "CH1", "TT-1", "TT-1", new ProtocolInfo { Name = "HART" });
            unloadingProject.UnloadFdtProject("project-1");
            persistency.GetRecordInfosForDeviceType(new FADeviceTypeInfo());

            // Completion order is not fixed, so calls are sorted by name to match the expected
            // array.
            Assert.Equal(new[]
            {
                new object[] { "add", true, OperationStatus.Failed }, new object[] { "check", false, OperationStatus.Failed },
                new object[] { "load", false, OperationStatus.Failed }, new object[] { "record infos", true, OperationStatus.InternalServerError },
                new object[] { "reload", false, OperationStatus.Failed },
                new object[] { "unload", false, OperationStatus.Failed }, new object[] { "unload project", false, OperationStatus.Failed }
            }, failed.WaitFor(7, 120000).OrderBy(call => (string)call[0]));
            frameSession.Dispose();
        }
    }
}

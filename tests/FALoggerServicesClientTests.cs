/*
 * Tests the logger client on the shared host. UI log writes travel from the client to
 * FALoggerServicesService, which stores them per session. Business-logic audit and trace entries
 * the service logs for a session come back as events on that session's client only. An audit write
 * with an empty database key is refused: it throws a fault, raises an error event and stores
 * nothing.
 */
using System.Linq;
using System.ServiceModel;
using FA.ServiceClients.Tests.Support;
using FAService.FaultContracts;
using FAServiceHost.Services;
using Xunit;

namespace FA.ServiceClients.Tests
{
    [Collection("Host")]
    public class FALoggerServicesClientTests
    {
        private readonly HostFixture mHost;

        public FALoggerServicesClientTests(HostFixture host)
        {
            mHost = host;
        }

        /// <summary>
        /// Reads the hosted logger directly so that the stored entries can be checked per session.
        /// </summary>
        private FALoggerServicesService Logger
        {
            get { return mHost.Host.Service<FALoggerServicesService>(); }
        }

        [Fact]
        public void WriteUiLogs_ReachTheHostForTheSession()
        {
            using (ClientSession session = new ClientSession(mHost))
            using (FALoggerServicesClient client = Open(session))
            {
                client.WriteUiAuditLog("DB-7", new AuditTrailLoggerInfo { Message = "Parameter changed" });
                client.WriteUiInternalLog(new InternalLoggerInfo { Message = "View opened" });
                client.WriteUiTraceLog(new TraceLoggerInfo { Message = "Button pressed" });

                // Each entry is formatted as kind, key and message. The internal and trace writes
                // carry no key, which leaves an empty slot and two spaces.
                Assert.Equal(new[] { "UiAudit DB-7 Parameter changed", "UiInternal  View opened", "UiTrace  Button pressed" },
                    Logger.Entries(session.SessionId).Select(e => e.Kind + " " + e.DBKey + " " + e.Message));
            }
        }

        [Fact]
        public void BusinessLogicLogs_AreRaisedByTheClientOfTheirSessionOnly()
        {
            // Two sessions on one host, each with its own client, show that business-logic entries
            // are routed by session id.
            using (ClientSession sessionA = new ClientSession(mHost))
            using (ClientSession sessionB = new ClientSession(mHost))
            using (FALoggerServicesClient clientA = Open(sessionA))
            using (FALoggerServicesClient clientB = Open(sessionB))
            {
                Recorder auditA = new Recorder();
                Recorder traceA = new Recorder();
                Recorder auditB = new Recorder();
                Recorder traceB = new Recorder();
                clientA.BLAuditLogReceivedHandlerEvent += info => auditA.Add(info);
                clientA.BLTraceLogReceivedHandlerEvent += info => traceA.Add(info);
                clientB.BLAuditLogReceivedHandlerEvent += info => auditB.Add(info);
                clientB.BLTraceLogReceivedHandlerEvent += info => traceB.Add(info);

                Logger.LogBusinessAudit(sessionA.SessionId, "Device loaded");
                Logger.LogBusinessTrace(sessionA.SessionId, "Upload started");
                // Assert.Single checks that client A raised exactly one audit entry and one trace
                // entry, both for session A.
                Assert.Equal("Device loaded", ((AuditTrailLoggerInfo)Assert.Single(auditA.WaitFor())[0]).Message);
                Assert.Equal("Upload started", ((TraceLoggerInfo)Assert.Single(traceA.WaitFor())[0]).Message);

                // Both clients receive every entry, one after another: when client B raises the
                // entries meant for it, it has dropped those before.
                Logger.LogBusinessAudit(sessionB.SessionId, "Device unloaded");
                Logger.LogBusinessTrace(sessionB.SessionId, "Upload ended");
                // Single would fail here if client B had also raised session A's entries.
                Assert.Equal("Device unloaded", ((AuditTrailLoggerInfo)Assert.Single(auditB.WaitFor())[0]).Message);
                Assert.Equal("Upload ended", ((TraceLoggerInfo)Assert.Single(traceB.WaitFor())[0]).Message);
            }
        }

        [Fact]
        public void WriteUiAuditLog_WithoutDatabaseKey_IsRefused_FiresErrorAndThrows()
        {
            using (ClientSession session = new ClientSession(mHost))
            using (FALoggerServicesClient client = Open(session))
            {
                Recorder errors = new Recorder();
                session.Listener.ErrorEvent += (tag, status) => errors.Add(tag, status);

                // An empty database key is refused, and the call throws a fault.
                FaultException<FAOperationFault> fault = Assert.Throws<FaultException<FAOperationFault>>(() =>
                    client.WriteUiAuditLog("", new AuditTrailLoggerInfo { Message = "Parameter changed" }));

                // The refusal also reaches the listener's error event with a failed status and the
                // same description as the fault.
                FAOperationStatusInfo status = (FAOperationStatusInfo)errors.WaitFor()[0][1];
                Assert.Equal(OperationStatus.Failed, status.Status);
                Assert.Equal("Audit entry refused: no database key was given", status.Error.Description);
                Assert.Equal(status.Error.Description, fault.Detail.Error.Description);
                // A refused entry is not stored for the session.
                Assert.Empty(Logger.Entries(session.SessionId));
            }
        }

        private static FALoggerServicesClient Open(ClientSession session)
        {
            return session.Open(new FALoggerServicesClient(session.SessionId, session.Listener, session.SyncContext));
        }
    }
}

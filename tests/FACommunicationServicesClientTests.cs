/*
 * Tests FACommunicationServicesClient against the communication service of the shared host. A
 * connection is opened by the Connect helper, and the communication reference it returns keys all
 * later transactions, disconnects and aborts. Answers come back through client events that
 * Recorder instances capture. The host's connection record, found by device tag, shows what was
 * sent and whether the connection still exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FA.BLFrame.Environment.DtmAssociation;
using FA.DataTypes;
using FA.ServiceClients.Tests.Support;
using FAServiceHost.Hosting;
using FAServiceHost.Services;
using Fdt.Communication;
using Xunit;

namespace FA.ServiceClients.Tests
{
    [Collection("Host")]
    public class FACommunicationServicesClientTests
    {
        private readonly HostFixture mHost;

        public FACommunicationServicesClientTests(HostFixture host)
        {
            mHost = host;
        }

        /// <summary>
        /// FindConnection returns the host's record for a device tag. After a disconnect or an
        /// abort it returns null.
        /// </summary>
        private FACommunicationServicesService Service
        {
            get { return mHost.Host.Service<FACommunicationServicesService>(); }
        }

        /// <summary>
        /// Describes a device to the host and returns its tag.
        /// </summary>
        private string KnownDevice(string dtmId = null)
        {
            // Only the protocol test passes a DTM id; the other tests leave it null.
            string tag = "FT-" + Guid.NewGuid().ToString("N");
            mHost.Host.Devices.Describe(new HostDevice { UniqueDeviceTag = tag, DtmInfo = new FADtmInfo { DtmId = dtmId } });
            return tag;
        }

        /// <summary>
        /// Connects the device and returns the communication reference the host answered with.
        /// </summary>
        private static Guid Connect(FACommunicationServicesClient client, string tag, FAAbortCallback abortCallback = null)
        {
            // The handler is added for this one connect and removed in finally. Later connect
            // answers on the same client then reach no recorder of a finished call.
            Recorder connected = new Recorder();
            ConnectResponseEvent handler = (t, invokeId, response) => connected.Add(t, invokeId, response);
            client.ConnectResponseReceived += handler;
            try
            {
                // True means the request was accepted. The answer itself arrives through
                // ConnectResponseReceived with the same invoke id.
                Assert.True(client.ConnectRequest(tag, "connect-1", new ConnectRequest { Address = "7" }, abortCallback));
                object[] call = connected.WaitFor()[0];
                Assert.Equal(tag, call[0]);
                Assert.Equal("connect-1", call[1]);
                return ((ConnectResponse)call[2]).CommunicationReference;
            }
            finally
            {
                client.ConnectResponseReceived -= handler;
            }
        }

        [Fact]
        public void Connect_Transaction_Disconnect_RaiseTheHostsAnswers()
        {
            string tag = KnownDevice();
            using (ClientSession session = new ClientSession(mHost))
            using (FACommunicationServicesClient client = session.Open(new FACommunicationServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder transactions = new Recorder();
                Recorder disconnected = new Recorder();
                client.TransactionResponseReceived += (t, invokeId, response) => transactions.Add(t, invokeId, response);
                client.DisconnectResponseReceived += (t, invokeId, response) => disconnected.Add(t, invokeId, response);

                Guid reference = Connect(client, tag);
                HostConnection connection = Service.FindConnection(tag);
                Assert.Equal(reference, connection.CommunicationReference);
                // The host keeps the address given in the ConnectRequest.
                Assert.Equal("7", connection.Address);

                // Two requests go out in one call and come back as one list of responses, in the
                // same order.
                Assert.True(client.TransactionRequest(tag, "read-1", new List<TransactionRequest>
                {
                    new TransactionRequest { Data = new byte[] { 0x01, 0x02 } },
                    new TransactionRequest { Data = new byte[] { 0x0F, 0xF0, 0x03 } }
                }, reference));
                object[] transaction = transactions.WaitFor()[0];
                Assert.Equal(tag, transaction[0]);
                Assert.Equal("read-1", transaction[1]);
                // Each expected answer is its request followed by the XOR of its bytes: 0x01^0x02
                // = 0x03, and 0x0F^0xF0^0x03 = 0xFC.
                Assert.Equal(new[] { new byte[] { 0x01, 0x02, 0x03 }, new byte[] { 0x0F, 0xF0, 0x03, 0xFC } },
                    ((List<TransactionResponse>)transaction[2]).Select(response => response.Data));
                // Sent holds the request bytes exactly as given, without the byte the answers add.
                Assert.Equal(new[] { new byte[] { 0x01, 0x02 }, new byte[] { 0x0F, 0xF0, 0x03 } }, connection.Sent);

                Assert.True(client.DisconnectRequest(tag, "disconnect-1", new DisconnectRequest { CommunicationReference = reference }));
                object[] disconnect = disconnected.WaitFor()[0];
                Assert.Equal(tag, disconnect[0]);
                Assert.Equal("disconnect-1", disconnect[1]);
                Assert.Equal(reference, ((DisconnectResponse)disconnect[2]).CommunicationReference);
                Assert.Null(Service.FindConnection(tag));
            }
        }

        [Fact]
        public void Abort_EndsTheConnection_AndReachesTheAbortCallbackOfTheConnect()
        {
            string tag = KnownDevice();
            using (ClientSession session = new ClientSession(mHost))
            using (FACommunicationServicesClient client = session.Open(new FACommunicationServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder aborted = new Recorder();
                // The abort callback given at connect time is the one that receives the abort
                // message for this reference.
                Guid reference = Connect(client, tag, message => aborted.Add(message));

                client.Abort(tag, new FAAbortRequest { CommunicationReference = reference });

                Assert.Equal(reference, ((FAAbortMessage)aborted.WaitFor()[0][0]).CommunicationReference);
                Assert.Null(Service.FindConnection(tag));
            }
        }

        [Fact]
        public void CancelTransaction_RefusesTheCancelledTransaction_AndFailsForAFinishedOne()
        {
            string tag = KnownDevice();
            using (ClientSession session = new ClientSession(mHost))
            using (FACommunicationServicesClient client = session.Open(new FACommunicationServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder transactions = new Recorder();
                Recorder errors = new Recorder();
                client.TransactionResponseReceived += (t, invokeId, response) => transactions.Add(t, invokeId, response);
                client.ErrorResponseReceived += (t, invokeId, status, from) => errors.Add(t, invokeId, status, from);
                Guid reference = Connect(client, tag);
                List<TransactionRequest> request = new List<TransactionRequest> { new TransactionRequest { Data = new byte[] { 0x05 } } };
                string cancelled = "write-" + Guid.NewGuid().ToString("N");
                string finished = "read-" + Guid.NewGuid().ToString("N");

                // Cancelling before the request is sent registers the id. The later request with
                // that id is refused through ErrorResponseReceived.
                Assert.True(client.CancelTransaction(cancelled));
                client.TransactionRequest(tag, cancelled, request, reference);
                object[] error = errors.WaitFor()[0];
                // The second request is sent only after the error arrived, so the two answers
                // cannot be confused.
                client.TransactionRequest(tag, finished, request, reference);
                object[] transaction = transactions.WaitFor()[0];

                // A transaction that has already finished can no longer be cancelled, so false is
                // returned.
                Assert.False(client.CancelTransaction(finished));
                Assert.Equal(cancelled, error[1]);
                Assert.Equal(ErrorReceivedFrom.Transaction, error[3]);
                Assert.Equal("Transaction " + cancelled + " was cancelled", ((FAOperationStatusInfo)error[2]).Error.Description);
                Assert.Equal(finished, transaction[1]);
                // Only the uncancelled request reached the connection.
                Assert.Single(Service.FindConnection(tag).Sent);
            }
        }

        [Fact]
        public void GetSupportedProtocols_AreTheProtocolsOfTheDevicesDtm()
        {
            string dtmId = "dtm-" + Guid.NewGuid().ToString("N");
            string tag = KnownDevice(dtmId);
            // Two associations name the same DTM id with different protocols. Both are expected
            // back, in this order, as the device's supported protocols.
            mHost.Host.Service<FADtmAssociationServicesService>().SendUpdatedDtmDeviceAssociation(Guid.Empty, new List<DtmDeviceAssociation>
            {
                new DtmDeviceAssociation { ManufacturerId = 1, DeviceModel = 1, DeviceRevision = 1, Protocol = new ProtocolInfo { Name = "HART" }, DtmId = dtmId },
                new DtmDeviceAssociation { ManufacturerId = 1, DeviceModel = 1, DeviceRevision = 1, Protocol = new ProtocolInfo { Name = "Profibus" }, DtmId = dtmId }
            });
            using (ClientSession session = new ClientSession(mHost))
            using (FACommunicationServicesClient client = session.Open(new FACommunicationServicesClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                List<FABusCategory> protocols = client.GetSupportedProtocols(tag);

                Assert.Equal(new[] { "HART", "Profibus" }, protocols.Select(protocol => protocol.Name));
            }
        }
    }
}

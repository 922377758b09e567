/*
 * Tests the DTM messaging client against the shared host. The main test describes a device, sends
 * newline-separated UTF-8 messages through the Begin/End pair and checks the answer stream and the
 * messages FADtmMessagingService recorded. It also checks the transaction started, committed and
 * closed events, the progress reports and a DTM event the service raises later for the tag. The
 * other tests check two cases: after a cancel issued before the send, the send returns null and a
 * cancel after the transaction ended does not throw. Sending to an undescribed device throws
 * FdtOperationFailedException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FA.ServiceClients.Tests.Support;
using FAServiceHost.Hosting;
using FAServiceHost.Services;
using Fdt;
using Fdt.Frame.Storage;
using Xunit;

namespace FA.ServiceClients.Tests
{
    [Collection("Host")]
    public class FADtmMessagingClientTests
    {
        private readonly HostFixture mHost;

        public FADtmMessagingClientTests(HostFixture host)
        {
            mHost = host;
        }

        [Fact]
        public void SendMessages_AnswersInATransactionWithProgress_ThenMessageTypesAndDtmEventsReachTheSession()
        {
            string tag = DescribeDevice();
            FADtmMessagingService service = mHost.Host.Service<FADtmMessagingService>();
            using (ClientSession session = new ClientSession(mHost))
            using (FADtmMessagingClient client = session.Open(new FADtmMessagingClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Recorder transaction = new Recorder();
                Recorder progress = new Recorder();
                Recorder events = new Recorder();
                client.TransactionStartedEvent += t => transaction.Add("started", t);
                client.TransactionCommittedEvent += (t, changed) => transaction.Add("committed", t, changed);
                client.TransactionClosedEvent += t => transaction.Add("closed", t);
                client.DtmMessageProgressEvent += p => progress.Add(p);
                client.DtmEventOccuredEvent += (t, messages) => events.Add(t, messages);

                // EndSendMessages waits for the whole answer. The host answers each message with
                // the tag prefixed, joined by newlines in sending order.
                MemoryStream answer = client.EndSendMessages(client.BeginSendMessages(tag, ToStream("Read PV", "Write SP 42"), Guid.NewGuid(), null, null));

                Assert.Equal(tag + " Read PV\n" + tag + " Write SP 42", Text(answer));
                Assert.Equal(new[] { "Read PV", "Write SP 42" }, service.GetMessages(tag));
                // Transaction notices arrive through events, so the test waits for all three
                // before checking their order and tag.
                var notices = transaction.WaitFor(3);
                Assert.Equal(new[] { "started", "committed", "closed" }, notices.Select(n => (string)n[0]));
                Assert.All(notices, n => Assert.Equal(tag, n[1]));
                // The committed notice carries the changed data subsets, here Read and Write,
                // matching the first word of each message sent.
                Assert.Equal(new[] { "Read", "Write" }, ((FdtList<DataSubsetInfo>)notices[1][2]).Select(s => s.Name));
                var reports = progress.WaitFor(2).Select(p => (FAProgressInfo<MemoryStream>)p[0]).ToList();
                // One progress report per message: with two messages the percentages are 50 and
                // 100, and each report carries that message's answer.
                Assert.Equal(new[] { 50, 100 }, reports.Select(p => p.Percentage));
                Assert.Equal(new[] { tag + " Read PV", tag + " Write SP 42" }, reports.Select(p => Text(p.Data)));

                // After the transaction the host lists Read and Write as the device's message
                // types.
                Assert.Equal(new[] { "Read", "Write" }, client.GetDtmMessageTypes(tag).MessageTypes);

                // Raised on the host side, outside any client call. The event still reaches this
                // session's client with the tag and the message text.
                service.RaiseDtmEvent(tag, "Alarm PV high");
                object[] raised = events.WaitFor()[0];
                Assert.Equal(tag, raised[0]);
                Assert.Equal("Alarm PV high", Text((MemoryStream)raised[1]));
            }
        }

        [Fact]
        public void CancelledTransaction_SendReturnsNull_AndCancelOfEndedTransactionIsSwallowed()
        {
            string tag = DescribeDevice();
            using (ClientSession session = new ClientSession(mHost))
            using (FADtmMessagingClient client = session.Open(new FADtmMessagingClient(session.SessionId, session.Listener, session.SyncContext)))
            {
                Guid transactionId = Guid.NewGuid();

                // Cancelling before the send marks the transaction id in advance, so the send that
                // follows with this id answers null instead of a stream.
                client.CancelSendMessages(transactionId);
                MemoryStream answer = client.EndSendMessages(client.BeginSendMessages(tag, ToStream("Write SP 42"), transactionId, null, null));
                // The transaction has ended by now, and a second cancel for it must not throw.
                client.CancelSendMessages(transactionId);

                Assert.Null(answer);
            }
        }

        [Fact]
        public void SendMessages_ToUnknownDevice_ThrowsFdtOperationFailed()
        {
            // This tag is never described to the host, so the send fails.
            string tag = "PT-" + Guid.NewGuid();
            using (ClientSession session = new ClientSession(mHost))
            using (FADtmMessagingClient client = session.Open(new FADtmMessagingClient(session.SessionId, session.Listener, session.SyncContext)))
            {

                // The failure surfaces from EndSendMessages as FdtOperationFailedException, with
                // the message naming the device.
                FdtOperationFailedException failed = Assert.Throws<FdtOperationFailedException>(() =>
                    client.EndSendMessages(client.BeginSendMessages(tag, ToStream("Read PV"), Guid.NewGuid(), null, null)));

                Assert.Equal("Unknown device " + tag, failed.Message);
            }
        }

        private string DescribeDevice()
        {
            string tag = "TT-" + Guid.NewGuid();
            mHost.Host.Devices.Describe(new HostDevice { UniqueDeviceTag = tag, Label = "Temperature" });
            return tag;
        }

        private static MemoryStream ToStream(params string[] messages)
        {
            // Joins the messages with newlines into one UTF-8 stream, the same layout the answers
            // above are compared in.
            return new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", messages)));
        }

        private static string Text(MemoryStream stream)
        {
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}

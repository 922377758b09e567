// Stand-in for the FAService host: the DTM messaging service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using FA;
using FAService;
using FAServiceHost.Hosting;
using Fdt;
using Fdt.Frame.Storage;

namespace FAServiceHost.Services
{
    /// <summary>
    /// Lets the DTMs of the devices the host knows answer message streams. A stream is UTF-8
    /// text, one message a line, the first word of a line being the message type. The DTM of a
    /// device answers each message with a line "&lt;device tag&gt; &lt;message&gt;". Every exchange
    /// runs in a transaction that the host starts, commits (naming as changed data subsets the
    /// message types of the request) and closes, and the answer of each message is reported as
    /// progress, all to the session that sent the messages.
    /// </summary>
    [ServiceBehavior(Name = "FADtmMessagingServices", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FADtmMessagingService : IFADtmMessagingServices
    {
        private readonly ServiceHostRunner mHost;
        private readonly SessionCallbacks<IFADtmMessagingServicesCallback> mCallbacks = new SessionCallbacks<IFADtmMessagingServicesCallback>();
        private readonly object mLock = new object();

        /// <summary>
        /// The messages each device's DTM has answered, by device tag.
        /// </summary>
        private readonly Dictionary<string, List<string>> mMessages = new Dictionary<string, List<string>>();

        /// <summary>
        /// The sessions that exchanged messages with each device, by device tag: they get its DTM's events.
        /// </summary>
        private readonly Dictionary<string, HashSet<Guid>> mSessions = new Dictionary<string, HashSet<Guid>>();

        /// <summary>
        /// Transactions cancelled before their send started.
        /// </summary>
        private readonly HashSet<Guid> mCancelled = new HashSet<Guid>();

        /// <summary>
        /// Transactions that ended (answered, cancelled or failed): they can no longer be cancelled.
        /// </summary>
        private readonly HashSet<Guid> mFinished = new HashSet<Guid>();

        public FADtmMessagingService(ServiceHostRunner host)
        {
            mHost = host;
        }

        public void Initialize(Guid sessionId)
        {
            mCallbacks.Register(sessionId);
        }

        public IAsyncResult BeginSendMessages(Guid sessionId, string uniqueDeviceTag, MemoryStream request, Guid transactionId,
            AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => SendMessages(sessionId, uniqueDeviceTag, request, transactionId), callback, asyncState);
        }

        public MemoryStream EndSendMessages(IAsyncResult asyncResult)
        {
            return CompletedResult.End<MemoryStream>(asyncResult);
        }

        /// <summary>
        /// Marks the transaction cancelled, so that a send with its id ends in
        /// FAOperationCancelledFault; a transaction that has ended cannot be cancelled.
        /// </summary>
        public void CancelSendMessages(Guid transactionId)
        {
            lock (mLock)
            {
                if (mFinished.Contains(transactionId))
                {
                    throw HostFaults.CancelFailed("Transaction " + transactionId + " has ended");
                }
                mCancelled.Add(transactionId);
            }
        }

        /// <summary>
        /// The types of the messages the device's DTM has answered, in the order first seen.
        /// </summary>
        public FADtmMessageTypes GetDtmMessageTypes(Guid sessionId, string uniqueDeviceTag)
        {
            mHost.Devices.Get(uniqueDeviceTag);
            lock (mLock)
            {
                return new FADtmMessageTypes { MessageTypes = Messages(uniqueDeviceTag).Select(MessageType).Distinct().ToList() };
            }
        }

        /// <summary>
        /// The messages the device's DTM has answered, oldest first.
        /// </summary>
        public string[] GetMessages(string uniqueDeviceTag)
        {
            lock (mLock)
            {
                return Messages(uniqueDeviceTag).ToArray();
            }
        }

        /// <summary>
        /// The device's DTM issues event messages (one a line): the sessions that exchanged
        /// messages with the device get them.
        /// </summary>
        public void RaiseDtmEvent(string uniqueDeviceTag, params string[] eventMessages)
        {
            List<Guid> sessionIds;
            lock (mLock)
            {
                HashSet<Guid> sessions;
                sessionIds = mSessions.TryGetValue(uniqueDeviceTag, out sessions) ? sessions.ToList() : new List<Guid>();
            }
            foreach (Guid sessionId in sessionIds)
            {
                mCallbacks.Notify(sessionId, cb => cb.OnDtmEventOccured(sessionId, uniqueDeviceTag, ToStream(eventMessages)));
            }
        }

        private MemoryStream SendMessages(Guid sessionId, string uniqueDeviceTag, MemoryStream request, Guid transactionId)
        {
            lock (mLock)
            {
                bool cancelled = mCancelled.Remove(transactionId);
                mFinished.Add(transactionId);
                if (cancelled)
                {
                    throw HostFaults.Cancelled("Transaction " + transactionId + " was cancelled");
                }
            }
            mHost.Devices.Get(uniqueDeviceTag);
            string[] messages = Encoding.UTF8.GetString(request.ToArray())
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            mCallbacks.Notify(sessionId, cb => cb.OnTransactionStarted(sessionId, uniqueDeviceTag));
            List<string> answers = new List<string>();
            for (int i = 0; i < messages.Length; i++)
            {
                string answer = uniqueDeviceTag + " " + messages[i];
                answers.Add(answer);
                FAProgressInfo<MemoryStream> progress = new FAProgressInfo<MemoryStream>
                {
                    Percentage = (i + 1) * 100 / messages.Length,
                    Message = string.Format("Message {0} of {1} answered", i + 1, messages.Length),
                    Data = ToStream(answer)
                };
                mCallbacks.Notify(sessionId, cb => cb.OnUiMessageProgress(progress));
            }
            lock (mLock)
            {
                Messages(uniqueDeviceTag).AddRange(messages);
                if (!mSessions.ContainsKey(uniqueDeviceTag))
                {
                    mSessions[uniqueDeviceTag] = new HashSet<Guid>();
                }
                mSessions[uniqueDeviceTag].Add(sessionId);
            }
            FdtList<DataSubsetInfo> changed = new FdtList<DataSubsetInfo>(
                messages.Select(MessageType).Distinct().Select(type => new DataSubsetInfo { Name = type }));
            mCallbacks.Notify(sessionId, cb => cb.OnTransactionCommitted(sessionId, uniqueDeviceTag, changed));
            mCallbacks.Notify(sessionId, cb => cb.OnTransactionClosed(sessionId, uniqueDeviceTag));
            return ToStream(answers.ToArray());
        }

        /// <summary>
        /// The list of the device's answered messages; the caller holds mLock.
        /// </summary>
        private List<string> Messages(string uniqueDeviceTag)
        {
            List<string> messages;
            if (!mMessages.TryGetValue(uniqueDeviceTag, out messages))
            {
                messages = new List<string>();
                mMessages[uniqueDeviceTag] = messages;
            }
            return messages;
        }

        private static string MessageType(string message)
        {
            return message.Split(' ')[0];
        }

        private static MemoryStream ToStream(params string[] lines)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
        }
    }
}

// Stand-in for the FAService host: where it sends the notices of a session.
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace FAServiceHost.Hosting
{
    /// <summary>
    /// The callback channel of each session of one service, taken from the call that named the
    /// session (usually Initialize).
    /// </summary>
    public class SessionCallbacks<TCallback> where TCallback : class
    {
        private readonly Dictionary<Guid, TCallback> mCallbacks = new Dictionary<Guid, TCallback>();

        /// <summary>
        /// Keeps the callback channel of the current call for the session.
        /// </summary>
        public void Register(Guid sessionId)
        {
            TCallback callback = OperationContext.Current.GetCallbackChannel<TCallback>();
            lock (mCallbacks)
            {
                mCallbacks[sessionId] = callback;
            }
        }

        /// <summary>
        /// Sends a notice to the session; a session that is gone (its channel fails, is closed or
        /// times out) is forgotten.
        /// </summary>
        public void Notify(Guid sessionId, Action<TCallback> notice)
        {
            TCallback callback;
            lock (mCallbacks)
            {
                if (!mCallbacks.TryGetValue(sessionId, out callback))
                {
                    return;
                }
            }
            try
            {
                notice(callback);
            }
            catch (CommunicationException)
            {
                Forget(sessionId);
            }
            catch (ObjectDisposedException)
            {
                Forget(sessionId);
            }
            catch (TimeoutException)
            {
                Forget(sessionId);
            }
        }

        /// <summary>
        /// Sends a notice to every session.
        /// </summary>
        public void NotifyAll(Action<TCallback> notice)
        {
            List<Guid> sessionIds;
            lock (mCallbacks)
            {
                sessionIds = new List<Guid>(mCallbacks.Keys);
            }
            foreach (Guid sessionId in sessionIds)
            {
                Notify(sessionId, notice);
            }
        }

        public void Forget(Guid sessionId)
        {
            lock (mCallbacks)
            {
                mCallbacks.Remove(sessionId);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;

namespace FA.ServiceClients.Tests.Support
{
    /// <summary>
    /// Records the arguments of every call of an event handler and waits for them.
    /// </summary>
    public sealed class Recorder
    {
        private readonly List<object[]> mCalls = new List<object[]>();

        public void Add(params object[] args)
        {
            lock (mCalls)
            {
                mCalls.Add(args);
                Monitor.PulseAll(mCalls);
            }
        }

        /// <summary>
        /// Waits until the handler has been called count times and returns the calls.
        /// </summary>
        public List<object[]> WaitFor(int count = 1, int timeoutMs = 20000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (mCalls)
            {
                while (mCalls.Count < count)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(mCalls, left))
                    {
                        throw new TimeoutException(string.Format("{0} call(s) expected, {1} received", count, mCalls.Count));
                    }
                }
                return new List<object[]>(mCalls);
            }
        }

        public int Count
        {
            get { lock (mCalls) { return mCalls.Count; } }
        }
    }
}

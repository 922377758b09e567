/*
 * Tests FrameSession against a host. Registering returns the host session id and the host's
 * keep-alive interval, pings follow at that interval, and unregistering drops the session and ends
 * the pings. A blank user name surfaces as FAServerRegFailedException, and closing a host raises
 * ServiceShutdownEvent and a critical error on the listener.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using FA.ServiceClients.Tests.Support;
using FAServiceHost;
using FAServiceHost.Services;
using Xunit;

namespace FA.ServiceClients.Tests
{
    [Collection("Host")]
    public class FrameSessionTests
    {
        private readonly HostFixture mHost;

        public FrameSessionTests(HostFixture host)
        {
            mHost = host;
        }

        [Fact]
        public void Register_ReturnsHostSessionAndInterval_PingsArriveAtThatInterval_UnregisterForgetsItAndStopsPinging()
        {
            FASessionService sessions = mHost.Host.Service<FASessionService>();
            int oldInterval = sessions.KeepAliveInterval;
            // 300 ms replaces the shared host's setting; the finally block puts oldInterval back
            // so other tests in the collection see the original.
            sessions.KeepAliveInterval = 300;
            FrameSession frameSession = new FrameSession(new GeneralServerEventsListener(), null);
            PingLog pingLog = new PingLog();
            try
            {
                frameSession.Initialize(HostFixture.Address, mHost.Port);
                // The client asks for 30 s by ref; Register overwrites it with the host's 300,
                // which the asserts check.
                int interval = 30000;
                Guid sessionId = frameSession.Register(new FAUserInfo { UserName = "engineer" },
                    new FAClientAppInfo { CultureIetfLanguageTag = "en-US" }, new AdditionalInfo(), ref interval);
                DateTime registered = DateTime.UtcNow;

                HostSession session = sessions.FindSession(sessionId);
                Assert.Equal(300, interval);
                Assert.Equal("engineer", session.UserInfo.UserName);
                Assert.Equal("en-US", session.ClientAppInfo.CultureIetfLanguageTag);

                // Three pings well before the 30 s asked for, and never more than the host's interval allows.
                DateTime[] pings;
                // Polls every 100 ms for three pings, giving up after 10 s; the InRange below then
                // fails if fewer came.
                while ((pings = sessions.GetPings(sessionId)).Length < 3 && DateTime.UtcNow - registered < TimeSpan.FromSeconds(10))
                {
                    Thread.Sleep(100);
                }
                // Upper bound is elapsed ms divided by 300, plus 2 of slack; e.g. after 1000 ms at
                // most 3 + 2 = 5 pings.
                Assert.InRange(pings.Length, 3, (int)((DateTime.UtcNow - registered).TotalMilliseconds / 300) + 2);

                frameSession.Unregister(sessionId);
                // The session must be gone from the host straight after Unregister returns.
                Assert.Null(sessions.FindSession(sessionId));
                // Ticks queued before the unregister may still run; later ones must not come.
                Thread.Sleep(1000);
                // Trace.Listeners is process-wide, so the log is added only after the grace period
                // and removed in finally.
                Trace.Listeners.Add(pingLog);
                Thread.Sleep(1500);
                // At 300 ms, 1.5 s would hold about five pings if pinging went on; at most one
                // line for this id may appear.
                Assert.InRange(pingLog.Count("Pinging server STARTED - SessionID: " + sessionId), 0, 1);
            }
            finally
            {
                Trace.Listeners.Remove(pingLog);
                sessions.KeepAliveInterval = oldInterval;
                frameSession.Dispose();
            }
        }

        [Fact]
        public void Register_RefusedByHost_ThrowsWithHostDescription()
        {
            FrameSession frameSession = new FrameSession(new GeneralServerEventsListener(), null);
            try
            {
                frameSession.Initialize(HostFixture.Address, mHost.Port);
                int interval = 30000;

                // An empty user name is what the host refuses; the exception message must be the
                // host's description word for word.
                FAServerRegFailedException refused = Assert.Throws<FAServerRegFailedException>(() =>
                    frameSession.Register(new FAUserInfo { UserName = "" }, new FAClientAppInfo(), new AdditionalInfo(), ref interval));

                Assert.Equal("Registration refused: no user name was given", refused.Message);
            }
            finally
            {
                frameSession.Dispose();
            }
        }

        [Fact]
        public void HostClosing_RaisesServiceShutdownAndCriticalError()
        {
            // A host of its own on another port, since closing the shared host would break the
            // rest of the collection.
            ServiceHostRunner host = HostFixture.Start(out int port);
            GeneralServerEventsListener listener = new GeneralServerEventsListener();
            FrameSession frameSession = new FrameSession(listener, null);
            Recorder shutdown = new Recorder();
            Recorder errors = new Recorder();
            frameSession.ServiceShutdownEvent += () => shutdown.Add();
            listener.ErrorEvent += (tag, status) => errors.Add(tag, status);
            try
            {
                frameSession.Initialize(HostFixture.Address, port.ToString());
                int interval = 30000;
                frameSession.Register(new FAUserInfo { UserName = "engineer" }, new FAClientAppInfo(), new AdditionalInfo(), ref interval);

                host.Close();

                // Both the shutdown event and the listener's error must arrive; each WaitFor
                // throws after 20 s if not.
                shutdown.WaitFor();
                FAOperationStatusInfo status = (FAOperationStatusInfo)errors.WaitFor()[0][1];
                Assert.Equal(OperationStatus.Failed, status.Status);
                Assert.Equal(ErrorType.CriticalError, status.Error.ErrorType);
                Assert.Equal("Server has shutdown", status.Error.Description);
            }
            finally
            {
                frameSession.Dispose();
            }
        }

        /// <summary>
        /// Keeps the lines the clients log, to count those that tell of a ping.
        /// </summary>
        private sealed class PingLog : TraceListener
        {
            /// <summary>
            /// Lines arrive from the clients' threads, so both adding and counting lock the list.
            /// </summary>
            private readonly List<string> mLines = new List<string>();

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                lock (mLines)
                {
                    mLines.Add(message);
                }
            }

            public int Count(string text)
            {
                lock (mLines)
                {
                    // Matches the text anywhere in a line, so text around it does not matter.
                    return mLines.FindAll(line => line.Contains(text)).Count;
                }
            }
        }
    }
}

/*
 * Runs one session against the host from the command line: it registers a session, then prepares,
 * loads and queries each tag given after host and port, and finally unloads what loaded and
 * unregisters. ConsoleDispatcher receives the progress and error callbacks of both clients. One
 * completion handler serves all three device events: it stores the outcome in succeeded and sets
 * finished. Every request is followed by WaitOne before the next one is sent, so only one
 * completion is pending at a time and succeeded belongs to the request just made.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FA;
using FA.DataTypes;
using FA.ServiceClients;
using Fdt.Dtm;

namespace Example
{
    /// <summary>
    /// Prints the errors and progress the host reports.
    /// </summary>
    internal class ConsoleDispatcher : IFAGeneralServerEventsDispatcher
    {
        public void FireProgressCallback(string uniqueDeviceTag, FAProgressInfo progressInfo)
        {
            Console.WriteLine("progress [{0}]: {1}% {2}", uniqueDeviceTag, progressInfo.Percentage, progressInfo.Message);
        }

        public void FireError(string uniqueDeviceTag, ErrorInfo error)
        {
            Console.WriteLine("error [{0}]: {1} ({2})", uniqueDeviceTag, error.Description, error.Reason);
        }
    }

    /// <summary>
    /// Example.exe host port device-tag...: registers a session with the host, prepares and loads
    /// each device, prints the load results and each device's type info, unloads the devices and
    /// unregisters.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example.exe <host> <port> <device tag>...");
                // Exit code 2 marks a usage error; a full run returns 0.
                return 2;
            }
            string host = args[0];
            string port = args[1];
            // Mono's WCF keeps a thread-pool thread busy for every open channel and pending call.
            ThreadPool.SetMinThreads(16, 16);

            ConsoleDispatcher dispatcher = new ConsoleDispatcher();
            FrameSession session = new FrameSession(dispatcher, null);
            session.Initialize(host, port);
            // Passed by ref, so Register may replace this value, and the printed interval is the
            // one it leaves.
            int keepAliveInterval = 30000;
            Guid sessionId = session.Register(new FAUserInfo { UserName = Environment.UserName },
                new FAClientAppInfo { CultureIetfLanguageTag = "en-US" }, new AdditionalInfo(), ref keepAliveInterval);
            Console.WriteLine("session {0} (keep-alive every {1} ms)", sessionId, keepAliveInterval);

            // Created as ServiceClientProvider creates it; each event hands its outcome to the loop.
            FADevInstanceMgmtClient devices = new FADevInstanceMgmtClient(sessionId, dispatcher, null);
            devices.Initialize(host, port);
            bool succeeded = false;
            AutoResetEvent finished = new AutoResetEvent(false);
            // Every completion sets the same event, so a completion that arrives without a
            // matching wait would release the next WaitOne early.
            FunctionCompletedHandler completed = (tag, isSuccess, status) => { succeeded = isSuccess; finished.Set(); };
            devices.CheckAndPrepareLoadCompletedEvent += completed;
            devices.DtmLoadedEvent += completed;
            devices.DtmUnLoadedEvent += completed;

            List<string> loaded = new List<string>();
            // Tags start at args[2]; for example, "Example.exe h 9000 A B" handles A, then B.
            for (int i = 2; i < args.Length; i++)
            {
                string tag = args[i];
                devices.CheckAndPrepareLoad(tag, "Device " + tag, new FADevicePathInfo { Path = "Plant/" + tag },
                    new FADeviceTypeInfo { Vendor = "Example Instruments", Model = "Transmitter", Revision = "1.0" },
                    new FADtmInfo { DtmId = "ExampleTransmitterDtm" }, new FAInstanceConfig(), new FAInstanceDataInfo());
                finished.WaitOne();
                if (!succeeded)
                {
                    // A tag that fails preparation is never loaded and never added to loaded, so
                    // it is not unloaded later.
                    continue;
                }
                devices.Load(tag);
                finished.WaitOne();
                Console.WriteLine("load {0}: {1}", tag, succeeded ? "succeeded" : "failed");
                if (succeeded)
                {
                    loaded.Add(tag);
                    TypeInfo typeInfo = devices.GetTypeInfo(tag);
                    Console.WriteLine("type info {0}: {1} {2} revision {3}", tag, typeInfo.Vendor, typeInfo.Model, typeInfo.Revision);
                }
            }
            // Only tags whose Load succeeded are unloaded.
            foreach (string tag in loaded)
            {
                devices.Unload(tag);
                finished.WaitOne();
                Console.WriteLine("unload {0}: {1}", tag, succeeded ? "succeeded" : "failed");
            }

            // The device client is closed before the session it was created with is unregistered.
            devices.Dispose();
            session.Unregister(sessionId);
            session.Dispose();
            Console.WriteLine("session ended");
            return 0;
        }
    }
}

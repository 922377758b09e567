// Stand-in for the FAService host (it commands field devices and is not rebuilt): a console
// program that hosts every service the clients call, keeping its state in memory.
using System;
using System.Threading;

namespace FAServiceHost
{
    internal static class Program
    {
        /// <summary>
        /// FAServiceHost.exe host port: serves net.tcp://host:port/service name until Enter or
        /// Ctrl+C, then tells the registered sessions that it shuts down.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: FAServiceHost.exe <host> <port>");
                return 2;
            }
            // Mono's WCF keeps a thread-pool thread busy for every open channel and pending call.
            ThreadPool.SetMinThreads(64, 64);

            ServiceHostRunner host = new ServiceHostRunner(args[0], int.Parse(args[1]));
            host.Open();
            Console.WriteLine("FAServiceHost listening on net.tcp://{0}:{1}/ ({2} services); Enter or Ctrl+C stops it.",
                args[0], args[1], host.ServiceCount);

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();

            host.Close();
            Console.WriteLine("FAServiceHost stopped.");
            return 0;
        }
    }
}

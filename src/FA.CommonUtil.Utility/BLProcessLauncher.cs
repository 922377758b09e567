using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Logging;

namespace FA.CommonUtil.Utility
{
    /// <summary>
    /// Knows how the host service (FAService) runs on this machine: installed as a Windows service,
    /// or started as a process of its own.
    /// </summary>
    public static class BLProcessLauncher
    {
        /// <summary>
        /// Name of the host service and of its process.
        /// </summary>
        public const string ServiceName = "FAService";

        private static readonly TimeSpan WaitToRunTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// True when the host is installed as a Windows service on this machine.
        /// </summary>
        public static bool IsServiceInstalled
        {
            get
            {
                try
                {
                    return ServiceController.GetServices().Any(service => service.ServiceName == ServiceName);
                }
                catch (Exception ex)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}",
                        ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), typeof(BLProcessLauncher).FullName, "IsServiceInstalled");
                    return false;
                }
            }
        }

        /// <summary>
        /// Waits until a process of the host runs, at most 30 seconds.
        /// </summary>
        public static void WaitToRun()
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (Process.GetProcessesByName(ServiceName).Length == 0 && waited.Elapsed < WaitToRunTimeout)
            {
                Thread.Sleep(500);
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.Globalization;

namespace Logging
{
    /// <summary>
    /// Writes the internal log entries of the service clients through System.Diagnostics.Trace, so
    /// the application decides where they go by the trace listeners it configures.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Writes one entry: time, category, class, method and message.
        /// </summary>
        public static void LogInternalMessage(InternalLogCategory category, string message, string className, string methodName)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}.{3}: {4}",
                DateTime.Now, category, className, methodName, message));
        }
    }
}

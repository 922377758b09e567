using System;
using System.Linq;
using System.Net;
using Logging;

namespace FA.CommonUtil.Utility
{
    /// <summary>
    /// Tells whether a host name or address designates this machine.
    /// </summary>
    public static class IPAddressUtility
    {
        /// <summary>
        /// True for "localhost", a loopback address, this machine's name or one of its addresses.
        /// </summary>
        public static bool IsLocalIpAddress(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                return false;
            }
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }
            try
            {
                return Dns.GetHostAddresses(Dns.GetHostName()).Contains(address);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}",
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), typeof(IPAddressUtility).FullName, "IsLocalIpAddress");
                return false;
            }
        }
    }
}

using System.Collections.Generic;

namespace FA.CommonUtil
{
    /// <summary>
    /// Keeps one channel factory per endpoint address, so that every client of a service shares the
    /// factory the first of them created.
    /// </summary>
    public static class WCFConfigHelper
    {
        private static readonly Dictionary<string, object> mChannelFactories = new Dictionary<string, object>();

        /// <summary>
        /// Returns the factory registered for the address, or null when there is none.
        /// </summary>
        public static object GetChannelFactory(string endPointAddress)
        {
            object factory;
            lock (mChannelFactories)
            {
                mChannelFactories.TryGetValue(endPointAddress, out factory);
            }
            return factory;
        }

        /// <summary>
        /// Registers the factory for the address, replacing any earlier one.
        /// </summary>
        public static void RegisterChannelFactory(string endPointAddress, object channelFactory)
        {
            lock (mChannelFactories)
            {
                mChannelFactories[endPointAddress] = channelFactory;
            }
        }
    }
}

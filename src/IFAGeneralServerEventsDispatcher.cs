/*
 * Declares two void calls that pass progress or error information, each keyed by a device tag
 * string.
 */
using System.ServiceModel;

namespace FA.ServiceClients
{
    public interface IFAGeneralServerEventsDispatcher
    {
        void FireProgressCallback(string uniqueDeviceTag, FAProgressInfo progressInfo);

        void FireError(string uniqueDeviceTag, ErrorInfo error);
    }
}

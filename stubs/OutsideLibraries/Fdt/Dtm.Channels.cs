// Stand-in for part of the FDT .NET common components (outside code, not served by any registry):
// only the members the service clients, the host stand-in and the tests use.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Fdt.Dtm.Channels
{
    /// <summary>
    /// The communication channels of a device.
    /// </summary>
    [DataContract]
    public class CommunicationChannelInfo
    {
        [DataMember]
        public List<string> ChannelIds { get; set; }
    }
}

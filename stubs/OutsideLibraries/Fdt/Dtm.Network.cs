// Stand-in for part of the FDT .NET common components (outside code, not served by any registry):
// only the members the service clients, the host stand-in and the tests use.
using System.Runtime.Serialization;

namespace Fdt.Dtm.Network
{
    /// <summary>
    /// Bus address of a device.
    /// </summary>
    [DataContract]
    public class AddressInfo
    {
        [DataMember]
        public string Address { get; set; }
    }
}

// Stand-in for part of the FDT .NET common components (outside code, not served by any registry):
// only the members the service clients, the host stand-in and the tests use.
using System.Runtime.Serialization;

namespace Fdt.Deployment
{
    /// <summary>
    /// Manifest of an installed DTM.
    /// </summary>
    [DataContract]
    public class DtmManifest
    {
        [DataMember]
        public string DtmId { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}

// Stand-in for part of the FDT .NET common components (outside code, not served by any registry):
// only the members the service clients, the host stand-in and the tests use.
using System.Runtime.Serialization;

namespace Fdt.Frame.Storage
{
    /// <summary>
    /// A part of a DTM's data that a transaction changed.
    /// </summary>
    [DataContract]
    public class DataSubsetInfo
    {
        [DataMember]
        public string Name { get; set; }
    }
}

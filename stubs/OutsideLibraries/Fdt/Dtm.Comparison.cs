// Stand-in for part of the FDT .NET common components (outside code, not served by any registry):
// only the members the service clients, the host stand-in and the tests use.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Fdt.Dtm.Comparison
{
    /// <summary>
    /// Result of comparing two data sets of a device.
    /// </summary>
    [DataContract]
    public class ComparisonResult
    {
        [DataMember]
        public bool IsEqual { get; set; }

        [DataMember]
        public List<string> Differences { get; set; }
    }
}

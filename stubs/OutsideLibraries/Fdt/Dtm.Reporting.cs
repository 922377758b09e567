// Stand-in for part of the FDT .NET common components (outside code, not served by any registry):
// only the members the service clients, the host stand-in and the tests use.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Fdt.Dtm.Reporting
{
    /// <summary>
    /// The reports a DTM can generate.
    /// </summary>
    [DataContract]
    public class ReportInfo
    {
        [DataMember]
        public List<string> Reports { get; set; }
    }
}

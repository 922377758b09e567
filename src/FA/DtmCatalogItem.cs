using System.Runtime.Serialization;
using Fdt.Dtm;

namespace FA
{
    /// <summary>
    /// A DTM of the catalog with the device type and protocol it supports.
    /// </summary>
    [DataContract]
    public class DtmCatalogItem
    {
        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string DtmId { get; set; }

        [DataMember]
        public string Vendor { get; set; }

        [DataMember]
        public string Model { get; set; }

        [DataMember]
        public string Revision { get; set; }

        [DataMember]
        public string Protocol { get; set; }

        [DataMember]
        public DtmCategory Category { get; set; }

        [DataMember]
        public FAFdtVersion FdtVersion { get; set; }
    }
}

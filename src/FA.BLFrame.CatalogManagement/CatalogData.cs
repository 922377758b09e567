using System.Collections.Generic;
using System.Runtime.Serialization;
using Fdt.Dtm;

namespace FA.BLFrame.CatalogManagement
{
    /// <summary>
    /// A DTM to enter into the catalog.
    /// </summary>
    [DataContract]
    public class CatalogData
    {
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
    }

    /// <summary>
    /// Vendors, models and revisions known for one protocol.
    /// </summary>
    [DataContract]
    public class VendorModelRevisionInfo
    {
        [DataMember]
        public string ProtocolName { get; set; }

        [DataMember]
        public List<string> Entries { get; set; }
    }

    /// <summary>
    /// The vendor, model and revision information of every protocol.
    /// </summary>
    [DataContract]
    public class VendorModelRevisionFile
    {
        [DataMember]
        public List<VendorModelRevisionInfo> Infos { get; set; }
    }
}

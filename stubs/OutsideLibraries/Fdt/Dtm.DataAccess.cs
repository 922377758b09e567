// Stand-in for part of the FDT .NET common components (outside code, not served by any registry):
// only the members the service clients, the host stand-in and the tests use.
using System.Runtime.Serialization;

namespace Fdt.Dtm.DataAccess
{
    /// <summary>
    /// Identifies one data item of a DTM.
    /// </summary>
    [DataContract]
    public class IdReference
    {
        [DataMember]
        public string Id { get; set; }
    }

    /// <summary>
    /// The data items a DTM offers.
    /// </summary>
    [DataContract]
    public class DataInfo
    {
        [DataMember]
        public FdtList<IdReference> Items { get; set; }
    }

    /// <summary>
    /// Request to read one data item.
    /// </summary>
    [DataContract]
    public class ReadRequest
    {
        [DataMember]
        public string Id { get; set; }
    }

    /// <summary>
    /// Request to write a value to one data item.
    /// </summary>
    [DataContract]
    public class WriteRequest
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Value { get; set; }
    }

    /// <summary>
    /// Answer for one data item.
    /// </summary>
    [DataContract]
    public class ResponseInfo
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}

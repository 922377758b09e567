using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// Type of a field device: vendor, model and revision.
    /// </summary>
    [DataContract]
    public class FADeviceTypeInfo
    {
        [DataMember]
        public string Vendor { get; set; }

        [DataMember]
        public string Model { get; set; }

        [DataMember]
        public string Revision { get; set; }
    }
}

using System.Runtime.Serialization;
using Fdt.Dtm.Network;

namespace FA
{
    /// <summary>
    /// A device of a project, placed under a channel of its parent device.
    /// </summary>
    [DataContract]
    public class ProjectItem
    {
        [DataMember]
        public string UniqueDeviceTag { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string ParentTag { get; set; }

        [DataMember]
        public string ParentChannelId { get; set; }

        [DataMember]
        public ProtocolInfo Protocol { get; set; }

        [DataMember]
        public AddressInfo Address { get; set; }
    }
}

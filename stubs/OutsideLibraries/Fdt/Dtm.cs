// Stand-in for part of the FDT .NET common components (outside code, not served by any registry):
// only the members the service clients, the host stand-in and the tests use.
using System.Runtime.Serialization;

namespace Fdt.Dtm
{
    /// <summary>
    /// Device type a DTM instance handles.
    /// </summary>
    [DataContract]
    public class TypeInfo
    {
        [DataMember]
        public string Vendor { get; set; }

        [DataMember]
        public string Model { get; set; }

        [DataMember]
        public string Revision { get; set; }
    }

    /// <summary>
    /// Status read from a device.
    /// </summary>
    [DataContract]
    public class DeviceStatus
    {
        [DataMember]
        public string StatusText { get; set; }
    }

    /// <summary>
    /// Kind of a DTM.
    /// </summary>
    [DataContract]
    public enum DtmCategory
    {
        [EnumMember] Device,
        [EnumMember] Communication,
        [EnumMember] Gateway
    }
}

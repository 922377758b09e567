using System.Runtime.Serialization;

namespace FAService.DataContracts
{
    /// <summary>
    /// A device found on a channel by a network scan.
    /// </summary>
    [DataContract]
    public class FADeviceScanInfo
    {
        [DataMember]
        public string ChannelId { get; set; }

        [DataMember]
        public string Address { get; set; }

        [DataMember]
        public string Label { get; set; }

        /// <summary>
        /// Tag of the project device with this label; null when the device found is not in the
        /// project.
        /// </summary>
        [DataMember]
        public string UniqueDeviceTag { get; set; }
    }
}

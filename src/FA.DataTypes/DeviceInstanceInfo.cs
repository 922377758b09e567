using System.Runtime.Serialization;

namespace FA.DataTypes
{
    /// <summary>
    /// Where a device sits in the plant topology.
    /// </summary>
    [DataContract]
    public class FADevicePathInfo
    {
        [DataMember]
        public string Path { get; set; }
    }

    /// <summary>
    /// The DTM that handles a device.
    /// </summary>
    [DataContract]
    public class FADtmInfo
    {
        [DataMember]
        public string DtmId { get; set; }
    }

    /// <summary>
    /// How a DTM instance is configured.
    /// </summary>
    [DataContract]
    public class FAInstanceConfig
    {
    }

    /// <summary>
    /// A business logic instance registered with the host.
    /// </summary>
    [DataContract]
    public class BLInstanceInfo
    {
        [DataMember]
        public string BLKey { get; set; }
    }

    /// <summary>
    /// Whether a device's presentation shows online or offline data.
    /// </summary>
    [DataContract]
    public enum OnlineState
    {
        [EnumMember] Offline,
        [EnumMember] Online
    }
}

using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// Communication protocol of a device.
    /// </summary>
    [DataContract]
    public class ProtocolInfo
    {
        [DataMember]
        public string Name { get; set; }
    }
}

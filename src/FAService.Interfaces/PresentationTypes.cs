using System.Runtime.Serialization;

namespace FAService.Interfaces
{
    /// <summary>
    /// A status shown for a device's user interface.
    /// </summary>
    [DataContract]
    public class FAStatusItem
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string State { get; set; }
    }

    /// <summary>
    /// Whether a device's presentation shows online or offline data.
    /// </summary>
    [DataContract]
    public enum FAPresentationOnlineState
    {
        [EnumMember] Offline,
        [EnumMember] Online
    }

    /// <summary>
    /// An audited event the user is asked to give a reason for.
    /// </summary>
    [DataContract]
    public class FAAuditEventInfo
    {
    }
}

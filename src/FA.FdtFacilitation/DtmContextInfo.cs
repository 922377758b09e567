using System.Runtime.Serialization;

namespace FA.FdtFacilitation
{
    /// <summary>
    /// The DTM that serves a device of a given type.
    /// </summary>
    [DataContract]
    public class DtmContextInfo
    {
        [DataMember]
        public string DtmId { get; set; }

        [DataMember]
        public FADeviceTypeInfo TypeInfo { get; set; }
    }
}

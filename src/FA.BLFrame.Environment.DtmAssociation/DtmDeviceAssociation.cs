using System.Runtime.Serialization;

namespace FA.BLFrame.Environment.DtmAssociation
{
    /// <summary>
    /// The DTM that handles devices of a manufacturer, model, revision and protocol. A list of
    /// them may hold associations the user chose.
    /// </summary>
    [DataContract]
    [KnownType(typeof(DtmUserDefinedAssociation))]
    public class DtmDeviceAssociation
    {
        [DataMember]
        public int ManufacturerId { get; set; }

        [DataMember]
        public int DeviceModel { get; set; }

        [DataMember]
        public int DeviceRevision { get; set; }

        [DataMember]
        public ProtocolInfo Protocol { get; set; }

        [DataMember]
        public string DtmId { get; set; }
    }

    /// <summary>
    /// An association the user chose.
    /// </summary>
    [DataContract]
    public class DtmUserDefinedAssociation : DtmDeviceAssociation
    {
    }
}

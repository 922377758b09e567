using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// Which data of a device is persisted.
    /// </summary>
    [DataContract]
    public enum InstanceDataType
    {
        [EnumMember] Parameters,
        [EnumMember] InstanceData
    }

    /// <summary>
    /// Whether persisted records exist for a device.
    /// </summary>
    [DataContract]
    public enum PersistentDataState
    {
        [EnumMember] NoData,
        [EnumMember] DataAvailable
    }

    /// <summary>
    /// Persisted data of a device.
    /// </summary>
    [DataContract]
    public class FAPersistentData
    {
        [DataMember]
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// One persisted record: id, label, time stamp ("d/M/yyyy HH:mm:ss") and data.
    /// </summary>
    [DataContract]
    public class PersistentDataRecord
    {
        [DataMember]
        public string RecordId { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string TimeStamp { get; set; }

        [DataMember]
        public FAPersistentData Data { get; set; }
    }

    /// <summary>
    /// Persisted records, with the largest number of records kept when one is set.
    /// </summary>
    [DataContract]
    public class PersistentDataRecords
    {
        [DataMember]
        public bool IsMaxNumRecordsSpecified { get; set; }

        [DataMember]
        public int MaxNumRecords { get; set; }

        [DataMember]
        public List<PersistentDataRecord> Records { get; set; }
    }
}

using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// Progress of a running operation.
    /// </summary>
    [DataContract]
    public class FAProgressInfo
    {
        [DataMember]
        public int Percentage { get; set; }

        [DataMember]
        public string Message { get; set; }
    }

    /// <summary>
    /// Progress of a running operation with the part of its result that is ready.
    /// </summary>
    [DataContract]
    public class FAProgressInfo<T> : FAProgressInfo
    {
        [DataMember]
        public T Data { get; set; }
    }
}

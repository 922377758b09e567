using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// The message types a DTM understands.
    /// </summary>
    [DataContract]
    public class FADtmMessageTypes
    {
        [DataMember]
        public List<string> MessageTypes { get; set; }
    }
}

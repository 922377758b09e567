using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// Instance data of a device: its parameters by name.
    /// </summary>
    [DataContract]
    public class FAInstanceDataInfo
    {
        [DataMember]
        public Dictionary<string, string> Parameters { get; set; }
    }
}

using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// A device to add under a parent of an FDT project.
    /// </summary>
    [DataContract]
    public class ChildProjectItemInfo
    {
        [DataMember]
        public string UniqueDeviceTag { get; set; }

        [DataMember]
        public string Label { get; set; }
    }
}

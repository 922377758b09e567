using System.Runtime.Serialization;

namespace FA.Interfaces.GenericDataTypes
{
    /// <summary>
    /// State of a device's instance data compared with what is stored.
    /// </summary>
    [DataContract]
    public enum InstanceDataState
    {
        [EnumMember] Modified
    }

    /// <summary>
    /// Which transfers between a DTM and its device are supported.
    /// </summary>
    [DataContract]
    public enum SupportedTransfer
    {
        [EnumMember] None,
        [EnumMember] UploadAndDownload
    }
}

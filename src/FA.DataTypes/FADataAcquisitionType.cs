using System.Runtime.Serialization;

namespace FA.DataTypes
{
    /// <summary>
    /// Which data of a device is acquired.
    /// </summary>
    [DataContract]
    public enum FADataAcquisitionType
    {
        [EnumMember] Parameter,
        [EnumMember] ProcessData
    }
}

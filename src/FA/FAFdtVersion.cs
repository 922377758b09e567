using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// FDT version a DTM is written for.
    /// </summary>
    [DataContract]
    public enum FAFdtVersion
    {
        [EnumMember] Fdt1_2,
        [EnumMember] Fdt2_0
    }
}

using System.Runtime.Serialization;

namespace FA.PackageServer
{
    /// <summary>
    /// A DTM package the host holds, for synchronisation with the package server.
    /// </summary>
    [DataContract]
    public class DtmPackageSyncInfo
    {
        [DataMember]
        public string DtmId { get; set; }
    }
}

using System.Collections.Generic;
using FA.PackageServer;

namespace FA
{
    /// <summary>
    /// The DTM packages the host holds.
    /// </summary>
    public interface IDtmPackageSync
    {
        List<DtmPackageSyncInfo> GetDtmPackageSyncInfos();
    }
}

using System;
using System.Collections.Generic;
using System.ServiceModel;
using FA.PackageServer;
using FAService.FaultContracts;

namespace FAService
{
    /// <summary>
    /// The DTM packages the host holds.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFAPackageSyncCallback))]
    public interface IFAPackageSync
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        List<DtmPackageSyncInfo> GetDtmPackageSyncInfos(Guid sessionId);
    }

    /// <summary>
    /// Notices of the host about its DTM packages.
    /// </summary>
    public interface IFAPackageSyncCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnDtmPackageSyncUpdate();
    }
}

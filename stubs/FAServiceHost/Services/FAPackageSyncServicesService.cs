// Stand-in for the FAService host: the service that tells which DTM packages the host holds.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using FA.BLFrame.Environment.DtmAssociation;
using FA.DataTypes;
using FA.PackageServer;
using FAService;
using FAServiceHost.Hosting;

namespace FAServiceHost.Services
{
    /// <summary>
    /// Lists the DTMs the host holds: those of the devices it knows and those of the DTM device
    /// associations in force, once each. The host sends no package notices (the client ignores
    /// them).
    /// </summary>
    [ServiceBehavior(Name = "FAPackageSyncServices", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FAPackageSyncServicesService : IFAPackageSync
    {
        private readonly ServiceHostRunner mHost;

        public FAPackageSyncServicesService(ServiceHostRunner host)
        {
            mHost = host;
        }

        public void Initialize(Guid sessionId)
        {
        }

        /// <summary>
        /// One info per DTM the host knows, from its devices and its DTM device associations.
        /// </summary>
        public List<DtmPackageSyncInfo> GetDtmPackageSyncInfos(Guid sessionId)
        {
            List<DtmPackageSyncInfo> infos = new List<DtmPackageSyncInfo>();
            foreach (HostDevice device in mHost.Devices.All())
            {
                FADtmInfo dtmInfo;
                lock (device)
                {
                    dtmInfo = device.DtmInfo;
                }
                if (dtmInfo != null)
                {
                    Add(infos, dtmInfo.DtmId);
                }
            }
            foreach (DtmDeviceAssociation association in mHost.Service<FADtmAssociationServicesService>().Associations())
            {
                Add(infos, association.DtmId);
            }
            return infos;
        }

        private static void Add(List<DtmPackageSyncInfo> infos, string dtmId)
        {
            if (!string.IsNullOrEmpty(dtmId) && !infos.Exists(info => info.DtmId == dtmId))
            {
                infos.Add(new DtmPackageSyncInfo { DtmId = dtmId });
            }
        }
    }
}

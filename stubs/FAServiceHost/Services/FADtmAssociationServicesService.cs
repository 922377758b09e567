// Stand-in for the FAService host: the service that keeps which DTM handles which devices.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using FA;
using FA.BLFrame.Environment.DtmAssociation;
using FAService;
using FAServiceHost.Hosting;

namespace FAServiceHost.Services
{
    /// <summary>
    /// Keeps the DTM device associations as the clients send them, one per manufacturer, model,
    /// revision and protocol name: a later association for the same device type replaces the
    /// earlier one. An association the user chose overrides the other one for its device type.
    /// </summary>
    [ServiceBehavior(Name = "FADtmAssociationServices", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FADtmAssociationServicesService : IFADtmAssociationServices
    {
        private readonly List<DtmDeviceAssociation> mAssociations = new List<DtmDeviceAssociation>();
        private readonly List<DtmUserDefinedAssociation> mUserAssociations = new List<DtmUserDefinedAssociation>();

        public FADtmAssociationServicesService(ServiceHostRunner host)
        {
        }

        public List<DtmDeviceAssociation> GetDtmDeviceAssociations(Guid sessionId)
        {
            return Associations();
        }

        /// <summary>
        /// The DTM id of the association in force for the device; an FAOperationFault when none
        /// covers it.
        /// </summary>
        public string GetDtmDeviceAssociation(Guid sessionId, int manufacturerId, int deviceModel, int deviceRevision, ProtocolInfo protocolInfo)
        {
            string protocol = protocolInfo == null ? null : protocolInfo.Name;
            foreach (DtmDeviceAssociation association in Associations())
            {
                if (Covers(association, manufacturerId, deviceModel, deviceRevision, protocol))
                {
                    return association.DtmId;
                }
            }
            throw HostFaults.Operation(
                string.Format("No DTM is associated with manufacturer {0}, model {1}, revision {2}, protocol {3}", manufacturerId, deviceModel, deviceRevision, protocol),
                "No association covers this device");
        }

        public bool SendUpdatedDtmDeviceAssociation(Guid sessionId, List<DtmDeviceAssociation> updatedDtmDeviceAssociations)
        {
            Store(mAssociations, updatedDtmDeviceAssociations);
            return true;
        }

        public bool SendUserUpdatedDtmDeviceAssociation(Guid sessionId, List<DtmUserDefinedAssociation> updatedDtmDeviceAssociations)
        {
            Store(mUserAssociations, updatedDtmDeviceAssociations);
            return true;
        }

        /// <summary>
        /// The associations in force: those the user chose, then the others whose device type the
        /// user left alone.
        /// </summary>
        public List<DtmDeviceAssociation> Associations()
        {
            lock (mAssociations)
            {
                List<DtmDeviceAssociation> associations = new List<DtmDeviceAssociation>(mUserAssociations);
                foreach (DtmDeviceAssociation association in mAssociations)
                {
                    if (!mUserAssociations.Exists(user => SameDeviceType(user, association)))
                    {
                        associations.Add(association);
                    }
                }
                return associations;
            }
        }

        private void Store<T>(List<T> stored, List<T> updated) where T : DtmDeviceAssociation
        {
            lock (mAssociations)
            {
                foreach (T association in updated ?? new List<T>())
                {
                    stored.RemoveAll(known => SameDeviceType(known, association));
                    stored.Add(association);
                }
            }
        }

        private static bool SameDeviceType(DtmDeviceAssociation first, DtmDeviceAssociation second)
        {
            return Covers(first, second.ManufacturerId, second.DeviceModel, second.DeviceRevision, second.Protocol == null ? null : second.Protocol.Name);
        }

        private static bool Covers(DtmDeviceAssociation association, int manufacturerId, int deviceModel, int deviceRevision, string protocol)
        {
            return association.ManufacturerId == manufacturerId
                && association.DeviceModel == deviceModel
                && association.DeviceRevision == deviceRevision
                && (association.Protocol == null ? null : association.Protocol.Name) == protocol;
        }
    }
}

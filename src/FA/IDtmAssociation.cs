using System.Collections.Generic;
using FA.BLFrame.Environment.DtmAssociation;

namespace FA
{
    /// <summary>
    /// Which DTM handles which devices.
    /// </summary>
    public interface IDtmAssociation
    {
        List<DtmDeviceAssociation> GetDtmDeviceAssociations();

        /// <summary>
        /// Returns the id of the DTM associated with the device.
        /// </summary>
        string GetDtmDeviceAssociation(int manufacturerId, int deviceModel, int deviceRevision, ProtocolInfo protocolInfo);

        bool SendUpdatedDtmDeviceAssociation(List<DtmDeviceAssociation> updatedDtmDeviceAssociations);

        bool SendUserUpdatedDtmDeviceAssociation(List<DtmUserDefinedAssociation> updatedDtmDeviceAssociations);
    }
}

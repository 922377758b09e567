using System;
using System.Collections.Generic;
using System.ServiceModel;
using FA;
using FA.BLFrame.Environment.DtmAssociation;
using FAService.FaultContracts;

namespace FAService
{
    /// <summary>
    /// Which DTM handles which devices.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFADtmAssociationServicesCallback))]
    public interface IFADtmAssociationServices
    {
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        List<DtmDeviceAssociation> GetDtmDeviceAssociations(Guid sessionId);

        /// <summary>
        /// Returns the id of the DTM associated with the device.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        string GetDtmDeviceAssociation(Guid sessionId, int manufacturerId, int deviceModel, int deviceRevision, ProtocolInfo protocolInfo);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        bool SendUpdatedDtmDeviceAssociation(Guid sessionId, List<DtmDeviceAssociation> updatedDtmDeviceAssociations);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        bool SendUserUpdatedDtmDeviceAssociation(Guid sessionId, List<DtmUserDefinedAssociation> updatedDtmDeviceAssociations);
    }

    /// <summary>
    /// Notices of the host about the associations.
    /// </summary>
    public interface IFADtmAssociationServicesCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnProgress();
    }
}

using FA.DataTypes;
using Fdt;
using Fdt.Dtm.DataAccess;

namespace FA
{
    /// <summary>
    /// Raised when the data of a device was modified in its DTM.
    /// </summary>
    public delegate void ModifiedInDtmEventHandler(string uniqueDeviceTag, bool isModifiedInDtm);

    /// <summary>
    /// Reading and writing the data of a device.
    /// </summary>
    public interface IDataAcquisition
    {
        event ModifiedInDtmEventHandler ModifiedInDtmEvent;

        DataInfo GetDataInfo(string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType);

        FdtList<ResponseInfo> ReadData(string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType, FdtList<ReadRequest> request);

        FdtList<ResponseInfo> WriteData(string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType, FdtList<WriteRequest> request);
    }
}

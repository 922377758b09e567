using FA.BLFrame.CatalogManagement;

namespace FA
{
    /// <summary>
    /// The vendor, model and revision information the host keeps.
    /// </summary>
    public interface IVendorModelRevisionInfo
    {
        VendorModelRevisionInfo GetVendorModelRevisionInfo(string ProtocolName);

        VendorModelRevisionFile GetVendorModelRevisionInfo();

        void WriteVendorModelRevisionInfo(VendorModelRevisionFile newVmrFile);
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using FA.BLFrame.CatalogManagement;
using Fdt.Deployment;
using Fdt.Dtm;

namespace FA
{
    /// <summary>
    /// Raised when a catalog update has finished, with the catalog items it produced.
    /// </summary>
    public delegate void UpdateCatalogCompletedEventHandler(List<DtmCatalogItem> catalogItems, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// The catalog of the DTMs the host knows.
    /// </summary>
    public interface IDtmCatalog
    {
        event UpdateCatalogCompletedEventHandler UpdateCatalogCompleted;

        List<DtmCatalogItem> GetCatalog();

        List<DtmCatalogItem> GetCatalog(FAFdtVersion fdtVersion);

        List<DtmCatalogItem> GetCatalog(string protocol, DtmCategory dtmCategory);

        DtmCatalogItem GetCatalogItem(string catalogItemKey);

        DtmCatalogItem GetCatalogItem(string uniqueDeviceTag, FADeviceTypeInfo typeInfo);

        DtmCatalogItem GetCatalogItem(string productVendor, string productModel, string productRevision);

        DtmCatalogItem GetDtmCatalogItem(string uniqueDeviceTag);

        DtmCatalogItem GetCatalogItemFromDtmId(string dtmId);

        Bitmap GetBitmap(string catalogItemKey);

        List<DtmManifest> GetDtmManifests();

        /// <summary>
        /// Starts entering the DTMs into the catalog and returns the transaction id.
        /// </summary>
        Guid UpdateCatalog(FAFdtVersion fdtVersion, List<CatalogData> fdt1CatalogData);
    }
}

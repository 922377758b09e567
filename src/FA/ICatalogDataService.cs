using System.Collections.Generic;
using FA.BLFrame.CatalogManagement;

namespace FA
{
    /// <summary>
    /// Receives the progress of a running operation.
    /// </summary>
    public delegate void FAProgressCallback(FAProgressInfo progressInfo);

    /// <summary>
    /// Raised when entering catalog data has finished, with the catalog items it produced.
    /// </summary>
    public delegate void GetCatalogDataCompletedEventHandler(List<DtmCatalogItem> catalogItems, FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Enters the catalog data of one FDT 1.2 DTM into the catalog.
    /// </summary>
    public interface ICatalogDataService
    {
        event GetCatalogDataCompletedEventHandler GetCatalogDataCompleted;

        void GetCatalog(CatalogData catalogData, FAProgressCallback progressCallback);
    }
}

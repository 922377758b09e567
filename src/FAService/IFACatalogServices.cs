/*
 * Defines a duplex WCF contract for querying the DTM catalog of the host: all items, items
 * filtered by FDT version or by protocol and category, and single items by key, by device, by
 * vendor/model/revision or by DTM id. It also serves item bitmaps and manifests, and reads and
 * writes vendor/model/revision data. Overloads carry distinct Name values because WCF needs a
 * unique name for each operation in a contract. Catalog updates run as an asynchronous Begin/End
 * pair, and the host also raises OnUpdateCatalogComplete on the callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ServiceModel;
using FA;
using FA.BLFrame.CatalogManagement;
using FAService.FaultContracts;
using Fdt.Deployment;
using Fdt.Dtm;

namespace FAService
{
    /// <summary>
    /// The catalog of the DTMs the host knows, and the vendor/model/revision information.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFACatalogServiceCallback))]
    public interface IFACatalogServices
    {
        /// <summary>
        /// Declares no fault contract; every later operation takes the session id again.
        /// </summary>
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        List<DtmCatalogItem> GetAllCatalogs(Guid sessionId);

        /// <summary>
        /// The Name sets the operation name on the wire, so renaming it changes the contract
        /// clients bind to, even though the C# name stays GetCatalog.
        /// </summary>
        [OperationContract(Name = "GetCatalogByFdtVersion")]
        [FaultContract(typeof(FAOperationFault))]
        List<DtmCatalogItem> GetCatalog(Guid sessionId, FAFdtVersion fdtVersion);

        [OperationContract(Name = "GetCatalogByProtocol")]
        [FaultContract(typeof(FAOperationFault))]
        List<DtmCatalogItem> GetCatalog(Guid sessionId, string protocol, DtmCategory dtmCategory);

        [OperationContract(Name = "GetCatalogItemByKey")]
        [FaultContract(typeof(FAOperationFault))]
        DtmCatalogItem GetCatalogItem(Guid sessionId, string catalogItemKey);

        /// <summary>
        /// Finds an item from a device tag plus type info, whereas GetDtmCatalogItem takes the tag
        /// alone.
        /// </summary>
        [OperationContract(Name = "GetCatalogItemForDevice")]
        [FaultContract(typeof(FAOperationFault))]
        DtmCatalogItem GetCatalogItem(Guid sessionId, string uniqueDeviceTag, FADeviceTypeInfo typeInfo);

        [OperationContract(Name = "GetCatalogItemByVendorModelRevision")]
        [FaultContract(typeof(FAOperationFault))]
        DtmCatalogItem GetCatalogItem(Guid sessionId, string productVendor, string productModel, string productRevision);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        DtmCatalogItem GetDtmCatalogItem(Guid sessionId, string uniqueDeviceTag);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        DtmCatalogItem GetCatalogItemFromDtmId(Guid sessionId, string dtmId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        Bitmap GetBitmap(Guid sessionId, string catalogItemKey);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        List<DtmManifest> GetDtmManifests(Guid sessionId);

        /// <summary>
        /// Enters the given DTMs into the catalog and returns the catalog items of the version.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginUpdateCatalog(Guid sessionId, FAFdtVersion fdtVersion, List<CatalogData> catalogData, Guid transactionId,
            AsyncCallback callback, object asyncState);

        /// <summary>
        /// Has no OperationContract of its own: WCF pairs it with BeginUpdateCatalog, so the fault
        /// declared there covers the whole operation, which clients see as UpdateCatalog.
        /// </summary>
        List<DtmCatalogItem> EndUpdateCatalog(IAsyncResult asyncResult);

        [OperationContract(Name = "GetVendorModelRevisionInfoOfProtocol")]
        [FaultContract(typeof(FAOperationFault))]
        VendorModelRevisionInfo GetVendorModelRevisionInfo(Guid sessionId, string protocolName);

        /// <summary>
        /// Same C# name as the overload above; only the Name values keep the two operations apart.
        /// </summary>
        [OperationContract(Name = "GetVendorModelRevisionFile")]
        [FaultContract(typeof(FAOperationFault))]
        VendorModelRevisionFile GetVendorModelRevisionInfo(Guid sessionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void WriteVendorModelRevisionInfo(Guid sessionId, VendorModelRevisionFile vendorModelRevisionFile);
    }

    /// <summary>
    /// Notices of the host about the catalog.
    /// </summary>
    public interface IFACatalogServiceCallback
    {
        /// <summary>
        /// One-way and without arguments, so it carries no session or transaction id, and a client
        /// cannot tell from it alone which update finished.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnUpdateCatalogComplete();
    }
}

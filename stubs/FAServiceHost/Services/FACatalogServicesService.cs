// Stand-in for the FAService host: the catalog service.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.ServiceModel;
using FA;
using FA.BLFrame.CatalogManagement;
using FAService;
using FAServiceHost.Hosting;
using Fdt.Deployment;
using Fdt.Dtm;

namespace FAServiceHost.Services
{
    /// <summary>
    /// Keeps the catalog of DTMs in memory, filled by UpdateCatalog from the catalog data it is
    /// sent, and answers the look-ups from it. The vendor/model/revision information is the file
    /// last written. What it does not hold ends in an FAOperationFault.
    /// </summary>
    [ServiceBehavior(Name = "FACatalogServices", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FACatalogServicesService : IFACatalogServices
    {
        /// <summary>
        /// Side in pixels of the blank placeholder image GetBitmap answers with.
        /// </summary>
        public const int BitmapSize = 32;

        private readonly ServiceHostRunner mHost;
        private readonly SessionCallbacks<IFACatalogServiceCallback> mCallbacks = new SessionCallbacks<IFACatalogServiceCallback>();
        private readonly Dictionary<string, DtmCatalogItem> mCatalog = new Dictionary<string, DtmCatalogItem>();
        private readonly HashSet<Guid> mUpdateTransactions = new HashSet<Guid>();
        private VendorModelRevisionFile mVendorModelRevisionFile = new VendorModelRevisionFile { Infos = new List<VendorModelRevisionInfo>() };

        public FACatalogServicesService(ServiceHostRunner host)
        {
            mHost = host;
        }

        public void Initialize(Guid sessionId)
        {
            mCallbacks.Register(sessionId);
        }

        /// <summary>
        /// Enters the DTMs into the catalog, one item per DTM and device type of the FDT version
        /// (replacing an item with the same key), and returns the items made.
        /// </summary>
        public List<DtmCatalogItem> Enter(FAFdtVersion fdtVersion, IEnumerable<CatalogData> catalogData)
        {
            List<DtmCatalogItem> entered = catalogData.Select(data => new DtmCatalogItem
            {
                Key = string.Join("|", fdtVersion, data.DtmId, data.Vendor, data.Model, data.Revision),
                DtmId = data.DtmId,
                Vendor = data.Vendor,
                Model = data.Model,
                Revision = data.Revision,
                Protocol = data.Protocol,
                Category = data.Category,
                FdtVersion = fdtVersion
            }).ToList();
            lock (mCatalog)
            {
                foreach (DtmCatalogItem item in entered)
                {
                    mCatalog[item.Key] = item;
                }
            }
            return entered;
        }

        /// <summary>
        /// The catalog item with the key, or null.
        /// </summary>
        public DtmCatalogItem FindItem(string catalogItemKey)
        {
            lock (mCatalog)
            {
                DtmCatalogItem item;
                mCatalog.TryGetValue(catalogItemKey ?? string.Empty, out item);
                return item;
            }
        }

        /// <summary>
        /// Whether a catalog update was made under the transaction id.
        /// </summary>
        public bool HasUpdated(Guid transactionId)
        {
            lock (mUpdateTransactions)
            {
                return mUpdateTransactions.Contains(transactionId);
            }
        }

        /// <summary>
        /// The vendor/model/revision file last written.
        /// </summary>
        public VendorModelRevisionFile VendorModelRevisionFile
        {
            get { lock (mCatalog) { return mVendorModelRevisionFile; } }
        }

        public List<DtmCatalogItem> GetAllCatalogs(Guid sessionId)
        {
            return Select(item => true);
        }

        public List<DtmCatalogItem> GetCatalog(Guid sessionId, FAFdtVersion fdtVersion)
        {
            return Select(item => item.FdtVersion == fdtVersion);
        }

        public List<DtmCatalogItem> GetCatalog(Guid sessionId, string protocol, DtmCategory dtmCategory)
        {
            return Select(item => item.Protocol == protocol && item.Category == dtmCategory);
        }

        public DtmCatalogItem GetCatalogItem(Guid sessionId, string catalogItemKey)
        {
            DtmCatalogItem item = FindItem(catalogItemKey);
            if (item == null)
            {
                throw HostFaults.Operation("Unknown catalog item " + catalogItemKey, "The catalog holds no item with this key");
            }
            return item;
        }

        /// <summary>
        /// The catalog item of the device type; an FAOperationFault when no type is given.
        /// </summary>
        public DtmCatalogItem GetCatalogItem(Guid sessionId, string uniqueDeviceTag, FADeviceTypeInfo typeInfo)
        {
            if (typeInfo == null)
            {
                throw HostFaults.Operation("No device type for " + uniqueDeviceTag, "A catalog item is looked up by a device type");
            }
            return FirstMatch(item => item.Vendor == typeInfo.Vendor && item.Model == typeInfo.Model && item.Revision == typeInfo.Revision,
                "No catalog item for the device type of " + uniqueDeviceTag);
        }

        public DtmCatalogItem GetCatalogItem(Guid sessionId, string productVendor, string productModel, string productRevision)
        {
            return FirstMatch(item => item.Vendor == productVendor && item.Model == productModel && item.Revision == productRevision,
                string.Format("No catalog item for {0} {1} {2}", productVendor, productModel, productRevision));
        }

        /// <summary>
        /// The catalog item of the device type the host knows for the device.
        /// </summary>
        public DtmCatalogItem GetDtmCatalogItem(Guid sessionId, string uniqueDeviceTag)
        {
            return GetCatalogItem(sessionId, uniqueDeviceTag, mHost.Devices.Get(uniqueDeviceTag).TypeInfo);
        }

        public DtmCatalogItem GetCatalogItemFromDtmId(Guid sessionId, string dtmId)
        {
            return FirstMatch(item => item.DtmId == dtmId, "No catalog item for the DTM " + dtmId);
        }

        /// <summary>
        /// A blank placeholder image for a catalog item the catalog holds.
        /// </summary>
        public Bitmap GetBitmap(Guid sessionId, string catalogItemKey)
        {
            GetCatalogItem(sessionId, catalogItemKey);
            return new Bitmap(BitmapSize, BitmapSize);
        }

        /// <summary>
        /// One manifest per DTM of the catalog, named after the vendor and model it was entered with.
        /// </summary>
        public List<DtmManifest> GetDtmManifests(Guid sessionId)
        {
            return Select(item => true)
                .GroupBy(item => item.DtmId)
                .Select(dtm => new DtmManifest { DtmId = dtm.Key, Name = dtm.First().Vendor + " " + dtm.First().Model })
                .ToList();
        }

        /// <summary>
        /// Enters the DTMs into the catalog under the transaction id, then tells the session.
        /// </summary>
        public IAsyncResult BeginUpdateCatalog(Guid sessionId, FAFdtVersion fdtVersion, List<CatalogData> catalogData, Guid transactionId,
            AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                List<DtmCatalogItem> entered = Enter(fdtVersion, catalogData);
                lock (mUpdateTransactions)
                {
                    mUpdateTransactions.Add(transactionId);
                }
                mCallbacks.Notify(sessionId, cb => cb.OnUpdateCatalogComplete());
                return entered;
            }, callback, asyncState);
        }

        public List<DtmCatalogItem> EndUpdateCatalog(IAsyncResult asyncResult)
        {
            return CompletedResult.End<List<DtmCatalogItem>>(asyncResult);
        }

        public VendorModelRevisionInfo GetVendorModelRevisionInfo(Guid sessionId, string protocolName)
        {
            VendorModelRevisionInfo info = VendorModelRevisionFile.Infos.FirstOrDefault(i => i.ProtocolName == protocolName);
            if (info == null)
            {
                throw HostFaults.Operation("No vendor/model/revision information for " + protocolName, "None was written for this protocol");
            }
            return info;
        }

        public VendorModelRevisionFile GetVendorModelRevisionInfo(Guid sessionId)
        {
            return VendorModelRevisionFile;
        }

        public void WriteVendorModelRevisionInfo(Guid sessionId, VendorModelRevisionFile vendorModelRevisionFile)
        {
            lock (mCatalog)
            {
                mVendorModelRevisionFile = vendorModelRevisionFile;
            }
        }

        private List<DtmCatalogItem> Select(Func<DtmCatalogItem, bool> match)
        {
            lock (mCatalog)
            {
                return mCatalog.Values.Where(match).ToList();
            }
        }

        /// <summary>
        /// The first catalog item that matches; an FAOperationFault when none does.
        /// </summary>
        private DtmCatalogItem FirstMatch(Func<DtmCatalogItem, bool> match, string description)
        {
            DtmCatalogItem item = Select(match).FirstOrDefault();
            if (item == null)
            {
                throw HostFaults.Operation(description, "The catalog holds no such item");
            }
            return item;
        }
    }
}

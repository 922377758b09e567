// Stand-in for the FAService host: the network scan service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FA;
using FAService;
using FAService.DataContracts;
using FAServiceHost.Hosting;

namespace FAServiceHost.Services
{
    /// <summary>
    /// Scans the channels of a device the host knows for the devices connected to them: those the
    /// loaded projects place under the device and channel (FAEngineeringServicesService). A device
    /// found belongs to the project when the host knows a device with its label. The devices a
    /// scan found are kept per scanned device for the status updates.
    /// </summary>
    [ServiceBehavior(Name = "FAScanService", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FAScanServiceService : IFANetworkScanService
    {
        private readonly ServiceHostRunner mHost;
        private readonly SessionCallbacks<IFANetworkScanServiceCallback> mCallbacks = new SessionCallbacks<IFANetworkScanServiceCallback>();
        private readonly object mLock = new object();

        /// <summary>
        /// The devices the latest scan of each channel found, by device tag and channel id.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<FADeviceScanInfo>>> mFound =
            new Dictionary<string, Dictionary<string, List<FADeviceScanInfo>>>();

        /// <summary>
        /// Transactions cancelled before their scan started; a scan with such an id ends cancelled.
        /// </summary>
        private readonly HashSet<Guid> mCancelled = new HashSet<Guid>();

        /// <summary>
        /// Transactions whose scan has ended; they can no longer be cancelled.
        /// </summary>
        private readonly HashSet<Guid> mEnded = new HashSet<Guid>();

        public FAScanServiceService(ServiceHostRunner host)
        {
            mHost = host;
        }

        /// <summary>
        /// The devices the scans of the device's channels found, in channel order.
        /// </summary>
        public List<FADeviceScanInfo> FoundDevices(string uniqueDeviceTag)
        {
            lock (mLock)
            {
                Dictionary<string, List<FADeviceScanInfo>> found;
                return mFound.TryGetValue(uniqueDeviceTag, out found)
                    ? found.OrderBy(c => c.Key, StringComparer.Ordinal).SelectMany(c => c.Value).ToList()
                    : new List<FADeviceScanInfo>();
            }
        }

        public void Initialize(Guid sessionId)
        {
            mCallbacks.Register(sessionId);
        }

        /// <summary>
        /// Scans the channels one after another, reporting the progress to the session after each,
        /// and returns the devices found (only those of the project when asked so).
        /// </summary>
        public IAsyncResult BeginScan(Guid sessionId, Guid transactionId, Guid projectId, List<string> channelIds, string uniqueDeviceTag,
            bool showOnlyProjectDevices, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => Scan(sessionId, transactionId, channelIds ?? new List<string>(), uniqueDeviceTag, showOnlyProjectDevices),
                callback, asyncState);
        }

        public List<FADeviceScanInfo> EndScan(IAsyncResult asyncResult)
        {
            return CompletedResult.End<List<FADeviceScanInfo>>(asyncResult);
        }

        /// <summary>
        /// Marks the transaction cancelled. A scan cannot be interrupted while it runs (it holds
        /// its channel), so a cancel reaches a scan that has not started yet; a transaction whose
        /// scan has ended answers FAOperationCancelFailedFault.
        /// </summary>
        public void CancelScan(Guid transactionId)
        {
            lock (mLock)
            {
                if (mEnded.Contains(transactionId))
                {
                    throw HostFaults.CancelFailed("The scan " + transactionId + " has ended already");
                }
                mCancelled.Add(transactionId);
            }
        }

        /// <summary>
        /// Returns the devices earlier scans found on the device's channels, with their project
        /// membership as it is now.
        /// </summary>
        public IAsyncResult BeginStatusUpdate(Guid sessionId, Guid transactionId, Guid projectId, string uniqueDeviceTag,
            AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => StatusUpdate(uniqueDeviceTag), callback, asyncState);
        }

        public List<FADeviceScanInfo> EndStatusUpdate(IAsyncResult asyncResult)
        {
            return CompletedResult.End<List<FADeviceScanInfo>>(asyncResult);
        }

        private List<FADeviceScanInfo> Scan(Guid sessionId, Guid transactionId, List<string> channelIds, string uniqueDeviceTag, bool showOnlyProjectDevices)
        {
            mHost.Devices.Get(uniqueDeviceTag);
            lock (mLock)
            {
                mEnded.Add(transactionId);
                if (mCancelled.Remove(transactionId))
                {
                    throw HostFaults.Cancelled("The scan " + transactionId + " was cancelled");
                }
            }
            List<FADeviceScanInfo> result = new List<FADeviceScanInfo>();
            for (int i = 0; i < channelIds.Count; i++)
            {
                List<FADeviceScanInfo> found = mHost.Service<FAEngineeringServicesService>().ItemsUnder(uniqueDeviceTag, channelIds[i])
                    .Select(item => WithMembership(new FADeviceScanInfo { ChannelId = item.ParentChannelId, Address = item.Address == null ? null : item.Address.Address, Label = item.Label }))
                    .ToList();
                lock (mLock)
                {
                    Channels(mFound, uniqueDeviceTag)[channelIds[i]] = found;
                }
                result.AddRange(found.Where(d => !showOnlyProjectDevices || d.UniqueDeviceTag != null));
                FAProgressInfo progress = new FAProgressInfo
                {
                    Percentage = (i + 1) * 100 / channelIds.Count,
                    Message = string.Format("Channel {0}: {1} device(s) found", channelIds[i], found.Count)
                };
                mCallbacks.Notify(sessionId, cb => cb.OnProgress(uniqueDeviceTag, progress));
            }
            return result;
        }

        private List<FADeviceScanInfo> StatusUpdate(string uniqueDeviceTag)
        {
            mHost.Devices.Get(uniqueDeviceTag);
            lock (mLock)
            {
                if (!mFound.ContainsKey(uniqueDeviceTag))
                {
                    throw HostFaults.Operation("No scan of " + uniqueDeviceTag, "The channels of the device were never scanned");
                }
            }
            return FoundDevices(uniqueDeviceTag).Select(WithMembership).ToList();
        }

        /// <summary>
        /// A copy of the device found, with the tag of the project device that has its label.
        /// </summary>
        private FADeviceScanInfo WithMembership(FADeviceScanInfo device)
        {
            HostDevice projectDevice = mHost.Devices.All().FirstOrDefault(d => d.Label == device.Label);
            return new FADeviceScanInfo
            {
                ChannelId = device.ChannelId,
                Address = device.Address,
                Label = device.Label,
                UniqueDeviceTag = projectDevice == null ? null : projectDevice.UniqueDeviceTag
            };
        }

        /// <summary>
        /// The channels of a device in the table, added when missing. Callers hold the lock.
        /// </summary>
        private static Dictionary<string, List<FADeviceScanInfo>> Channels(Dictionary<string, Dictionary<string, List<FADeviceScanInfo>>> table,
            string uniqueDeviceTag)
        {
            Dictionary<string, List<FADeviceScanInfo>> channels;
            if (!table.TryGetValue(uniqueDeviceTag, out channels))
            {
                channels = new Dictionary<string, List<FADeviceScanInfo>>();
                table.Add(uniqueDeviceTag, channels);
            }
            return channels;
        }
    }
}

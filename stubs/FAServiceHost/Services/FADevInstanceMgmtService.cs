// Stand-in for the FAService host: the device instance management service.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using FA;
using FA.DataTypes;
using FA.FdtFacilitation;
using FAService;
using FAServiceHost.Hosting;
using Fdt.Dtm;

namespace FAServiceHost.Services
{
    /// <summary>
    /// Keeps the devices described by CheckAndPrepareLoad in the host's shared registry, loads,
    /// reloads and unloads them, and sets or unsets their communication link. Connect and
    /// disconnect tell the session that asked that communication is in progress, that the link
    /// changed and that the presentation turned online or offline, then that communication ended.
    /// </summary>
    [ServiceBehavior(Name = "FADevInstanceMgmt", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FADevInstanceMgmtService : IFADevInstanceMgmt
    {
        private readonly ServiceHostRunner mHost;
        private readonly SessionCallbacks<IFADevInstanceMgmtCallback> mCallbacks = new SessionCallbacks<IFADevInstanceMgmtCallback>();
        private readonly Dictionary<string, BLInstanceInfo> mBLInstances = new Dictionary<string, BLInstanceInfo>();

        public FADevInstanceMgmtService(ServiceHostRunner host)
        {
            mHost = host;
        }

        public void Initialize(Guid sessionId)
        {
            mCallbacks.Register(sessionId);
        }

        public IAsyncResult BeginCheckAndPrepareLoad(Guid sessionId, string uniqueDeviceTag, string deviceDisplayLabel,
            FADevicePathInfo devicePathInfo, FADeviceTypeInfo typeInfo, FADtmInfo dtmInfo,
            FAInstanceConfig instanceConfig, FAInstanceDataInfo instanceDataInfo, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                if (string.IsNullOrEmpty(uniqueDeviceTag))
                {
                    throw HostFaults.Operation("No device tag given", "Every device needs a unique device tag");
                }
                mHost.Devices.Describe(new HostDevice
                {
                    UniqueDeviceTag = uniqueDeviceTag,
                    Label = deviceDisplayLabel,
                    TypeInfo = typeInfo,
                    DtmInfo = dtmInfo,
                    InstanceData = instanceDataInfo
                });
            }, callback, asyncState);
        }

        public void EndCheckAndPrepareLoad(IAsyncResult asyncResult)
        {
            CompletedResult.End(asyncResult);
        }

        public IAsyncResult BeginLoadInstance(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => SetLoaded(uniqueDeviceTag, true), callback, asyncState);
        }

        public void EndLoadInstance(IAsyncResult asyncResult)
        {
            CompletedResult.End(asyncResult);
        }

        /// <summary>
        /// Loads the device again with the instance data and DTM given.
        /// </summary>
        public IAsyncResult BeginReloadInstance(Guid sessionId, string uniqueDeviceTag, FAInstanceDataInfo instanceDataInfo,
            FADtmInfo dtmInfo, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
                lock (device)
                {
                    device.InstanceData = instanceDataInfo;
                    device.DtmInfo = dtmInfo;
                    device.IsLoaded = true;
                }
            }, callback, asyncState);
        }

        public void EndReloadInstance(IAsyncResult asyncResult)
        {
            CompletedResult.End(asyncResult);
        }

        public IAsyncResult BeginUnloadInstance(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => SetLoaded(uniqueDeviceTag, false), callback, asyncState);
        }

        public void EndUnloadInstance(IAsyncResult asyncResult)
        {
            CompletedResult.End(asyncResult);
        }

        /// <summary>
        /// Links a loaded device; a device that is not loaded cannot communicate.
        /// </summary>
        public IAsyncResult BeginConnect(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => SetLinked(sessionId, uniqueDeviceTag, true), callback, asyncState);
        }

        public void EndConnect(IAsyncResult asyncResult)
        {
            CompletedResult.End(asyncResult);
        }

        public IAsyncResult BeginDisconnect(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => SetLinked(sessionId, uniqueDeviceTag, false), callback, asyncState);
        }

        public void EndDisconnect(IAsyncResult asyncResult)
        {
            CompletedResult.End(asyncResult);
        }

        /// <summary>
        /// The device type described for the device; an FAOperationFault when none was.
        /// </summary>
        public TypeInfo GetTypeInfo(Guid sessionId, string uniqueDeviceTag)
        {
            HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
            lock (device)
            {
                if (device.TypeInfo == null)
                {
                    throw HostFaults.Operation("No device type for device " + uniqueDeviceTag, "The device was described without a type");
                }
                return new TypeInfo { Vendor = device.TypeInfo.Vendor, Model = device.TypeInfo.Model, Revision = device.TypeInfo.Revision };
            }
        }

        /// <summary>
        /// The DTM described for the device, which serves the device's type only; an
        /// FAOperationFault when the device was described without a type or a DTM.
        /// </summary>
        public IAsyncResult BeginGetDtmContextInfo(Guid sessionId, string uniqueDeviceTag, FADeviceTypeInfo typeInfo,
            AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
                lock (device)
                {
                    if (device.TypeInfo == null || device.DtmInfo == null)
                    {
                        throw HostFaults.Operation("No DTM for device " + uniqueDeviceTag, "The device was described without a type or a DTM");
                    }
                    if (typeInfo == null || typeInfo.Vendor != device.TypeInfo.Vendor || typeInfo.Model != device.TypeInfo.Model
                        || typeInfo.Revision != device.TypeInfo.Revision)
                    {
                        throw HostFaults.Operation("No DTM for this type on device " + uniqueDeviceTag,
                            "The device was described with another type");
                    }
                    return new DtmContextInfo { DtmId = device.DtmInfo.DtmId, TypeInfo = device.TypeInfo };
                }
            }, callback, asyncState);
        }

        public DtmContextInfo EndGetDtmContextInfo(IAsyncResult asyncResult)
        {
            return CompletedResult.End<DtmContextInfo>(asyncResult);
        }

        public void AddBLInstanceInfo(Guid sessionId, BLInstanceInfo instanceInfo)
        {
            lock (mBLInstances)
            {
                mBLInstances[instanceInfo.BLKey] = instanceInfo;
            }
        }

        public void RemoveBLInstanceInfo(Guid sessionId, string BLKey)
        {
            lock (mBLInstances)
            {
                if (!mBLInstances.Remove(BLKey))
                {
                    throw HostFaults.Operation("Unknown BL instance " + BLKey, "No BL instance was added with this key");
                }
            }
        }

        /// <summary>
        /// The BL instance added with the key, or null.
        /// </summary>
        public BLInstanceInfo FindBLInstance(string BLKey)
        {
            lock (mBLInstances)
            {
                BLInstanceInfo instanceInfo;
                mBLInstances.TryGetValue(BLKey, out instanceInfo);
                return instanceInfo;
            }
        }

        private void SetLoaded(string uniqueDeviceTag, bool isLoaded)
        {
            HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
            lock (device)
            {
                device.IsLoaded = isLoaded;
            }
        }

        private void SetLinked(Guid sessionId, string uniqueDeviceTag, bool isLinked)
        {
            HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
            lock (device)
            {
                if (isLinked && !device.IsLoaded)
                {
                    throw HostFaults.Operation("Device " + uniqueDeviceTag + " is not loaded", "Only a loaded device can communicate");
                }
                device.IsLinked = isLinked;
            }
            mCallbacks.Notify(sessionId, cb => cb.OnCommunicationInProgress(sessionId, uniqueDeviceTag, true));
            mCallbacks.Notify(sessionId, cb => cb.OnCommunicationLinkStatusChanged(sessionId, uniqueDeviceTag, isLinked));
            mCallbacks.Notify(sessionId, cb => cb.OnPresentationStateChanged(sessionId, uniqueDeviceTag,
                isLinked ? OnlineState.Online : OnlineState.Offline));
            mCallbacks.Notify(sessionId, cb => cb.OnCommunicationInProgress(sessionId, uniqueDeviceTag, false));
        }
    }
}

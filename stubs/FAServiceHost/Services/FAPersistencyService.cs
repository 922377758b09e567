// Stand-in for the FAService host: the persistency service.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using FA;
using FAService;
using FAServiceHost.Hosting;

namespace FAServiceHost.Services
{
    /// <summary>
    /// The records the host keeps for one device.
    /// </summary>
    public class PersistedDevice
    {
        public string UniqueDeviceTag { get; set; }

        /// <summary>
        /// The device type as the host knew it when the first record was saved.
        /// </summary>
        public FADeviceTypeInfo TypeInfo { get; set; }

        /// <summary>
        /// Records in the order they were first saved.
        /// </summary>
        public List<PersistentDataRecord> Records { get; } = new List<PersistentDataRecord>();

        /// <summary>
        /// Time of the latest save; the next save is stamped at least one second later.
        /// </summary>
        internal DateTime LastSaved { get; set; }
    }

    /// <summary>
    /// Keeps records of device data per device; a device's database key is its unique device tag.
    /// A device must be known to the host (host.Devices) before its data is saved; its first save
    /// fixes its device type. Every save is stamped with the current time to the second, and
    /// later than the device's previous save, so the time stamps of a device order its saves.
    /// </summary>
    [ServiceBehavior(Name = "FAPersistency", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FAPersistencyService : IFAPersistency
    {
        /// <summary>
        /// Format of the time stamps, the one the clients parse.
        /// </summary>
        public const string TimeStampFormat = "d/M/yyyy HH:mm:ss";

        private readonly ServiceHostRunner mHost;
        private readonly Dictionary<string, PersistedDevice> mByTag = new Dictionary<string, PersistedDevice>();

        public FAPersistencyService(ServiceHostRunner host)
        {
            mHost = host;
        }

        /// <summary>
        /// The service sends no notices: the progress callback carries nothing a client uses.
        /// </summary>
        public void Initialize(Guid sessionId)
        {
        }

        public IAsyncResult BeginSaveData(Guid sessionId, string uniqueDeviceTag, string newRecordLabel, FAPersistentData persistentData,
            InstanceDataType persistencyType, string recordIdToOverwrite, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => Save(uniqueDeviceTag, newRecordLabel, persistentData, recordIdToOverwrite), callback, asyncState);
        }

        public void EndSaveData(IAsyncResult asyncResult)
        {
            CompletedResult.End(asyncResult);
        }

        /// <summary>
        /// The data of the record, found by database key and record id.
        /// </summary>
        public FAPersistentData ReadData(Guid sessionId, string uniqueDeviceTag, string dbKey, string dataRecordId,
            InstanceDataType instanceDataType, FAFdtVersion fdtVersion)
        {
            lock (mByTag)
            {
                return GetRecord(dbKey, dataRecordId).Data;
            }
        }

        /// <summary>
        /// The data of the device's newest record.
        /// </summary>
        public byte[] GetPersistentData(Guid sessionId, string uniqueDeviceTag)
        {
            lock (mByTag)
            {
                PersistedDevice device;
                if (!mByTag.TryGetValue(uniqueDeviceTag ?? string.Empty, out device))
                {
                    throw HostFaults.Operation("No persistent data for device " + uniqueDeviceTag, "No record was saved for this device");
                }
                return device.Records.OrderBy(r => ParseTimeStamp(r.TimeStamp)).Last().Data.Data;
            }
        }

        public IAsyncResult BeginGetRecordInfosForDevice(Guid sessionId, string dbKey, Guid trackingId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                lock (mByTag)
                {
                    return Infos(GetDevice(dbKey).Records);
                }
            }, callback, asyncState);
        }

        public PersistentDataRecords EndGetRecordInfosForDevice(IAsyncResult asyncResult)
        {
            return CompletedResult.End<PersistentDataRecords>(asyncResult);
        }

        /// <summary>
        /// The record infos of every device of the type (same vendor, model and revision).
        /// </summary>
        public IAsyncResult BeginGetRecordInfosForDeviceType(Guid sessionId, FADeviceTypeInfo deviceTypeInfo, Guid trackingId,
            AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                lock (mByTag)
                {
                    return Infos(mByTag.Values.Where(d => SameType(d.TypeInfo, deviceTypeInfo)).SelectMany(d => d.Records));
                }
            }, callback, asyncState);
        }

        public PersistentDataRecords EndGetRecordInfosForDeviceType(IAsyncResult asyncResult)
        {
            return CompletedResult.End<PersistentDataRecords>(asyncResult);
        }

        public PersistentDataRecord GetDataRecordByRecordId(Guid sessionId, string dbKey, string recordId)
        {
            lock (mByTag)
            {
                return GetRecord(dbKey, recordId);
            }
        }

        public PersistentDataState GetPersistentDataState(Guid sessionId, string uniqueDeviceTag)
        {
            lock (mByTag)
            {
                PersistedDevice device;
                return mByTag.TryGetValue(uniqueDeviceTag ?? string.Empty, out device) && device.Records.Count > 0
                    ? PersistentDataState.DataAvailable : PersistentDataState.NoData;
            }
        }

        /// <summary>
        /// The records of the device, or null when none was saved.
        /// </summary>
        public PersistedDevice FindDevice(string uniqueDeviceTag)
        {
            lock (mByTag)
            {
                PersistedDevice device;
                mByTag.TryGetValue(uniqueDeviceTag ?? string.Empty, out device);
                return device;
            }
        }

        /// <summary>
        /// Saves a new record, or replaces label, data and time stamp of the record to overwrite.
        /// </summary>
        private void Save(string uniqueDeviceTag, string label, FAPersistentData data, string recordIdToOverwrite)
        {
            HostDevice hostDevice = mHost.Devices.Get(uniqueDeviceTag);
            lock (mByTag)
            {
                PersistedDevice device;
                if (!mByTag.TryGetValue(uniqueDeviceTag, out device))
                {
                    device = new PersistedDevice
                    {
                        UniqueDeviceTag = uniqueDeviceTag,
                        TypeInfo = hostDevice.TypeInfo
                    };
                }
                PersistentDataRecord record;
                if (string.IsNullOrEmpty(recordIdToOverwrite))
                {
                    record = new PersistentDataRecord { RecordId = Guid.NewGuid().ToString() };
                    device.Records.Add(record);
                }
                else
                {
                    record = device.Records.FirstOrDefault(r => r.RecordId == recordIdToOverwrite);
                    if (record == null)
                    {
                        throw HostFaults.Operation("No record " + recordIdToOverwrite + " to overwrite for device " + uniqueDeviceTag,
                            "The host holds no such record for this device");
                    }
                }
                DateTime now = DateTime.Now;
                now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
                device.LastSaved = now > device.LastSaved ? now : device.LastSaved.AddSeconds(1);
                record.Label = label;
                record.Data = data;
                record.TimeStamp = device.LastSaved.ToString(TimeStampFormat, CultureInfo.InvariantCulture);
                mByTag[device.UniqueDeviceTag] = device;
            }
        }

        private PersistedDevice GetDevice(string dbKey)
        {
            PersistedDevice device;
            if (!mByTag.TryGetValue(dbKey ?? string.Empty, out device))
            {
                throw HostFaults.Operation("Unknown database key " + dbKey, "The host keeps no records under this key");
            }
            return device;
        }

        private PersistentDataRecord GetRecord(string dbKey, string recordId)
        {
            PersistentDataRecord record = GetDevice(dbKey).Records.FirstOrDefault(r => r.RecordId == recordId);
            if (record == null)
            {
                throw HostFaults.Operation("Unknown record " + recordId, "The host holds no such record under key " + dbKey);
            }
            return record;
        }

        /// <summary>
        /// Id, label and time stamp of the records, without their data, in the order kept.
        /// </summary>
        private static PersistentDataRecords Infos(IEnumerable<PersistentDataRecord> records)
        {
            return new PersistentDataRecords
            {
                Records = records.Select(r => new PersistentDataRecord { RecordId = r.RecordId, Label = r.Label, TimeStamp = r.TimeStamp }).ToList()
            };
        }

        private static bool SameType(FADeviceTypeInfo a, FADeviceTypeInfo b)
        {
            return a != null && b != null && a.Vendor == b.Vendor && a.Model == b.Model && a.Revision == b.Revision;
        }

        private static DateTime ParseTimeStamp(string timeStamp)
        {
            return DateTime.ParseExact(timeStamp, TimeStampFormat, CultureInfo.InvariantCulture);
        }
    }
}

// Stand-in for the FAService host: the data acquisition service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FA.DataTypes;
using FAService;
using FAServiceHost.Hosting;
using Fdt;
using Fdt.Dtm.DataAccess;

namespace FAServiceHost.Services
{
    /// <summary>
    /// Reads and writes the data of the devices the host knows, per device tag and acquisition
    /// type. The parameter data of a device starts as the parameters of its instance data; the
    /// values written to a data item are kept and read back. A write tells the session that wrote
    /// that the device was modified in its DTM.
    /// </summary>
    [ServiceBehavior(Name = "FADataAcquisitionServices", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FADataAcquisitionService : IFADataAcquisition
    {
        private readonly ServiceHostRunner mHost;
        private readonly SessionCallbacks<IFADataAcquisitionCallback> mCallbacks = new SessionCallbacks<IFADataAcquisitionCallback>();

        /// <summary>
        /// The values written, by device tag and acquisition type, then by data item id.
        /// </summary>
        private readonly Dictionary<Tuple<string, FADataAcquisitionType>, Dictionary<string, string>> mWritten =
            new Dictionary<Tuple<string, FADataAcquisitionType>, Dictionary<string, string>>();

        public FADataAcquisitionService(ServiceHostRunner host)
        {
            mHost = host;
        }

        public void Initialize(Guid sessionId)
        {
            mCallbacks.Register(sessionId);
        }

        public IAsyncResult BeginGetDataInfo(Guid sessionId, string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType,
            Guid operationId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => new DataInfo
            {
                Items = new FdtList<IdReference>(Data(uniqueDeviceTag, dataAcquisitionType).Keys.Select(id => new IdReference { Id = id }))
            }, callback, asyncState);
        }

        public DataInfo EndGetDataInfo(IAsyncResult asyncResult)
        {
            return CompletedResult.End<DataInfo>(asyncResult);
        }

        /// <summary>
        /// The value of each data item asked for; an item the device does not have is a fault.
        /// </summary>
        public IAsyncResult BeginReadData(Guid sessionId, string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType,
            FdtList<ReadRequest> request, Guid operationId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                Dictionary<string, string> data = Data(uniqueDeviceTag, dataAcquisitionType);
                return new FdtList<ResponseInfo>(request.Select(read =>
                {
                    string value;
                    if (!data.TryGetValue(read.Id, out value))
                    {
                        throw HostFaults.Operation("Unknown data item " + read.Id, "Device " + uniqueDeviceTag + " has no " + dataAcquisitionType + " item " + read.Id);
                    }
                    return new ResponseInfo { Id = read.Id, Value = value };
                }).ToList());
            }, callback, asyncState);
        }

        public FdtList<ResponseInfo> EndReadData(IAsyncResult asyncResult)
        {
            return CompletedResult.End<FdtList<ResponseInfo>>(asyncResult);
        }

        /// <summary>
        /// Keeps each value written and answers with the values the items now hold.
        /// </summary>
        public IAsyncResult BeginWriteData(Guid sessionId, string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType,
            FdtList<WriteRequest> request, Guid operationId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() =>
            {
                mHost.Devices.Get(uniqueDeviceTag);
                FdtList<ResponseInfo> written = new FdtList<ResponseInfo>();
                lock (mWritten)
                {
                    Dictionary<string, string> values = Written(uniqueDeviceTag, dataAcquisitionType);
                    foreach (WriteRequest write in request)
                    {
                        values[write.Id] = write.Value;
                        written.Add(new ResponseInfo { Id = write.Id, Value = write.Value });
                    }
                }
                mCallbacks.Notify(sessionId, cb => cb.OnModifiedInDtm(sessionId, uniqueDeviceTag, true));
                return written;
            }, callback, asyncState);
        }

        public FdtList<ResponseInfo> EndWriteData(IAsyncResult asyncResult)
        {
            return CompletedResult.End<FdtList<ResponseInfo>>(asyncResult);
        }

        /// <summary>
        /// The values written to the device's data of the type, by data item id.
        /// </summary>
        public Dictionary<string, string> GetWritten(string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType)
        {
            lock (mWritten)
            {
                return new Dictionary<string, string>(Written(uniqueDeviceTag, dataAcquisitionType));
            }
        }

        /// <summary>
        /// The device's data of the type by data item id: for parameters, its instance data, then
        /// the values written over it; an FAOperationFault when the host does not know the device.
        /// </summary>
        private Dictionary<string, string> Data(string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType)
        {
            HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
            Dictionary<string, string> data = dataAcquisitionType == FADataAcquisitionType.Parameter
                ? device.Parameters()
                : new Dictionary<string, string>();
            lock (mWritten)
            {
                foreach (KeyValuePair<string, string> value in Written(uniqueDeviceTag, dataAcquisitionType))
                {
                    data[value.Key] = value.Value;
                }
            }
            return data;
        }

        /// <summary>
        /// The values written to the device's data of the type; the caller holds mWritten.
        /// </summary>
        private Dictionary<string, string> Written(string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType)
        {
            Tuple<string, FADataAcquisitionType> key = Tuple.Create(uniqueDeviceTag, dataAcquisitionType);
            Dictionary<string, string> values;
            if (!mWritten.TryGetValue(key, out values))
            {
                values = new Dictionary<string, string>();
                mWritten[key] = values;
            }
            return values;
        }
    }
}

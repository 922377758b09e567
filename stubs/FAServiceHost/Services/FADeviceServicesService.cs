// Stand-in for the FAService host: the device services (functions, reports, transfers, status,
// comparison) of the devices it knows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FA;
using FA.Interfaces.GenericDataTypes;
using FAService;
using FAServiceHost.Hosting;
using Fdt.Dtm;
using Fdt.Dtm.Comparison;
using Fdt.Dtm.Functions;
using Fdt.Dtm.Reporting;

namespace FAServiceHost.Services
{
    /// <summary>
    /// An operation the host ran under a transaction id.
    /// </summary>
    public class DeviceServiceTransaction
    {
        public string Operation { get; set; }

        public Guid SessionId { get; set; }

        public bool Finished { get; set; }

        /// <summary>
        /// A cancel named this transaction, whether or not it could still stop it.
        /// </summary>
        public bool CancelRequested { get; set; }
    }

    /// <summary>
    /// Online services of the devices of the shared registry. Per device the host keeps the data in
    /// the device (at first a copy of the instance data), its status and the functions the device
    /// added; functions, reports and command results are computed from the device's type info, the
    /// request and the instance data. An upload copies the device's data into the instance data
    /// (which is then modified, told to the session), a download the other way; both send their
    /// progress to the session that asked before they complete. Every operation is
    /// kept by transaction id; it finishes within its call (Mono serves one call of a channel at a
    /// time), so a cancel from the caller's own channel names a finished transaction and is
    /// answered with FAOperationCancelFailedFault. Device notices (status, functions, instance data
    /// state, parameter, printed report) are raised by the public methods the tests call (and by an
    /// upload): each is addressed to the session it names and sent on the callback channel of every
    /// session, as one channel may carry notices meant for other sessions; the clients drop those.
    /// </summary>
    [ServiceBehavior(Name = "FADeviceServices", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FADeviceServicesService : IFADeviceServices
    {
        /// <summary>
        /// What the host keeps for one device besides the shared registry's HostDevice.
        /// </summary>
        private class DeviceState
        {
            public Dictionary<string, string> DeviceParameters;
            public string StatusText;
            public List<FunctionItem> AddedFunctions = new List<FunctionItem>();
        }

        private readonly ServiceHostRunner mHost;
        private readonly SessionCallbacks<IFADeviceServicesCallback> mCallbacks = new SessionCallbacks<IFADeviceServicesCallback>();
        private readonly object mLock = new object();
        private readonly Dictionary<string, DeviceState> mStates = new Dictionary<string, DeviceState>();
        private readonly Dictionary<Guid, DeviceServiceTransaction> mTransactions = new Dictionary<Guid, DeviceServiceTransaction>();
        private readonly Dictionary<string, FAInstanceDataInfo> mStoredData = new Dictionary<string, FAInstanceDataInfo>();

        public FADeviceServicesService(ServiceHostRunner host)
        {
            mHost = host;
        }

        public void Initialize(Guid sessionId)
        {
            mCallbacks.Register(sessionId);
        }

        public FunctionInfo GetFunctionInfos(Guid sessionId, string uniqueDeviceTag)
        {
            HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
            return Functions(device);
        }

        public IAsyncResult BeginExecuteCommand(Guid sessionId, string uniqueDeviceTag, int functionId, object inputParameters,
            Guid transactionId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => Run("ExecuteCommand", sessionId, uniqueDeviceTag, transactionId, device =>
            {
                FunctionItem function = Functions(device).Functions.FirstOrDefault(f => f.FunctionId == functionId);
                if (!(function is ExecutableFunction))
                {
                    throw HostFaults.Operation("Unknown command " + functionId, "The device " + uniqueDeviceTag + " has no executable function with this id");
                }
                return new FunctionResult { Output = string.Format("{0}({1}) on {2}", function.Label, inputParameters, uniqueDeviceTag) };
            }), callback, asyncState);
        }

        public FunctionResult EndExecuteCommand(IAsyncResult asyncResult)
        {
            return CompletedResult.End<FunctionResult>(asyncResult);
        }

        public void CancelExecuteCommand(Guid transactionId)
        {
            Cancel(transactionId, "ExecuteCommand");
        }

        public IAsyncResult BeginGenerateReport(Guid sessionId, string uniqueDeviceTag, object functionItem, Guid transactionId,
            AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => Run("GenerateReport", sessionId, uniqueDeviceTag, transactionId,
                device => Report(device, functionItem as FunctionItem)), callback, asyncState);
        }

        public object EndGenerateReport(IAsyncResult asyncResult)
        {
            return CompletedResult.End<object>(asyncResult);
        }

        public void CancelGenerateReport(Guid transactionId)
        {
            Cancel(transactionId, "GenerateReport");
        }

        /// <summary>
        /// One report per function of the device.
        /// </summary>
        public ReportInfo GetAvailableReportInfos(Guid sessionId, string uniqueDeviceTag)
        {
            HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
            return new ReportInfo { Reports = Functions(device).Functions.Select(f => "Report of " + f.Label).ToList() };
        }

        /// <summary>
        /// Copies the data in the device into the instance data, which is then modified.
        /// </summary>
        public IAsyncResult BeginUpload(Guid sessionId, string uniqueDeviceTag, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => Run("Upload", sessionId, uniqueDeviceTag, transactionId, device =>
            {
                DeviceState state = Transfer(device);
                Dictionary<string, string> deviceData;
                lock (mLock)
                {
                    deviceData = new Dictionary<string, string>(state.DeviceParameters);
                }
                lock (device)
                {
                    device.InstanceData = new FAInstanceDataInfo { Parameters = deviceData };
                }
                mCallbacks.Notify(sessionId, cb => cb.OnProgress(uniqueDeviceTag, new FAProgressInfo { Percentage = 100, Message = "Upload" }));
                mCallbacks.NotifyAll(cb => cb.OnInstanceDataStateChanged(sessionId, uniqueDeviceTag, InstanceDataState.Modified));
                return null;
            }), callback, asyncState);
        }

        public void EndUpload(IAsyncResult asyncResult)
        {
            CompletedResult.End(asyncResult);
        }

        public void CancelUpload(Guid transactionId)
        {
            Cancel(transactionId, "Upload");
        }

        /// <summary>
        /// Writes the instance data into the device.
        /// </summary>
        public IAsyncResult BeginDownload(Guid sessionId, string uniqueDeviceTag, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => Run("Download", sessionId, uniqueDeviceTag, transactionId, device =>
            {
                DeviceState state = Transfer(device);
                Dictionary<string, string> instanceData = device.Parameters();
                lock (mLock)
                {
                    state.DeviceParameters = instanceData;
                }
                mCallbacks.Notify(sessionId, cb => cb.OnProgress(uniqueDeviceTag, new FAProgressInfo { Percentage = 100, Message = "Download" }));
                return null;
            }), callback, asyncState);
        }

        public void EndDownload(IAsyncResult asyncResult)
        {
            CompletedResult.End(asyncResult);
        }

        public void CancelDownload(Guid transactionId)
        {
            Cancel(transactionId, "Download");
        }

        public IAsyncResult BeginReadDeviceStatus(Guid sessionId, string uniqueDeviceTag, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => Run("ReadDeviceStatus", sessionId, uniqueDeviceTag, transactionId, device =>
            {
                DeviceState state = State(device);
                lock (mLock)
                {
                    return new DeviceStatus { StatusText = state.StatusText ?? (device.IsLinked ? "Online" : "Offline") };
                }
            }), callback, asyncState);
        }

        public DeviceStatus EndReadDeviceStatus(IAsyncResult asyncResult)
        {
            return CompletedResult.End<DeviceStatus>(asyncResult);
        }

        /// <summary>
        /// A device the host is linked to can be uploaded and downloaded, another one not at all.
        /// </summary>
        public SupportedTransfer GetSupportedTransfer(Guid sessionId, string uniqueDeviceTag)
        {
            return mHost.Devices.Get(uniqueDeviceTag).IsLinked ? SupportedTransfer.UploadAndDownload : SupportedTransfer.None;
        }

        /// <summary>
        /// Compares the given data with the instance data, or with the data stored under dbKey.
        /// </summary>
        public IAsyncResult BeginCompareOfflineData(Guid sessionId, string uniqueDeviceTag, string dbKey, FAInstanceDataInfo dataToBeCompared,
            Guid transactionId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => Run("CompareOfflineData", sessionId, uniqueDeviceTag, transactionId, device =>
            {
                Dictionary<string, string> held;
                if (string.IsNullOrEmpty(dbKey))
                {
                    held = device.Parameters();
                }
                else
                {
                    lock (mLock)
                    {
                        FAInstanceDataInfo stored;
                        if (!mStoredData.TryGetValue(uniqueDeviceTag + "/" + dbKey, out stored))
                        {
                            throw HostFaults.Operation("No data stored under " + dbKey, "Nothing was stored for " + uniqueDeviceTag + " under this key");
                        }
                        held = Parameters(stored);
                    }
                }
                return Compare(held, Parameters(dataToBeCompared));
            }), callback, asyncState);
        }

        public ComparisonResult EndCompareOfflineData(IAsyncResult asyncResult)
        {
            return CompletedResult.End<ComparisonResult>(asyncResult);
        }

        /// <summary>
        /// Cancels an offline or an online comparison.
        /// </summary>
        public void CancelCompareOfflineData(Guid transactionId)
        {
            Cancel(transactionId, "Compare");
        }

        /// <summary>
        /// Compares the instance data with the data in the device.
        /// </summary>
        public IAsyncResult BeginCompareOnlineData(Guid sessionId, string uniqueDeviceTag, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => Run("CompareOnlineData", sessionId, uniqueDeviceTag, transactionId, device =>
            {
                Dictionary<string, string> held = device.Parameters();
                DeviceState state = State(device);
                lock (mLock)
                {
                    return Compare(held, state.DeviceParameters);
                }
            }), callback, asyncState);
        }

        public ComparisonResult EndCompareOnlineData(IAsyncResult asyncResult)
        {
            return CompletedResult.End<ComparisonResult>(asyncResult);
        }

        /// <summary>
        /// The transaction the host ran under the id, or null.
        /// </summary>
        public DeviceServiceTransaction Transaction(Guid transactionId)
        {
            lock (mLock)
            {
                DeviceServiceTransaction transaction;
                mTransactions.TryGetValue(transactionId, out transaction);
                return transaction;
            }
        }

        /// <summary>
        /// A copy of the data in the device.
        /// </summary>
        public Dictionary<string, string> DeviceParameters(string uniqueDeviceTag)
        {
            DeviceState state = State(mHost.Devices.Get(uniqueDeviceTag));
            lock (mLock)
            {
                return new Dictionary<string, string>(state.DeviceParameters);
            }
        }

        /// <summary>
        /// Keeps data of the device under a database key, for comparisons under that key.
        /// </summary>
        public void StoreData(string uniqueDeviceTag, string dbKey, FAInstanceDataInfo data)
        {
            lock (mLock)
            {
                mStoredData[uniqueDeviceTag + "/" + dbKey] = data;
            }
        }

        /// <summary>
        /// A parameter changed in the device: the device's data takes the value and every session is
        /// sent the notice, addressed to the given session.
        /// </summary>
        public void ChangeDeviceParameter(Guid sessionId, string uniqueDeviceTag, string parameter, string value)
        {
            DeviceState state = State(mHost.Devices.Get(uniqueDeviceTag));
            lock (mLock)
            {
                state.DeviceParameters[parameter] = value;
            }
            mCallbacks.NotifyAll(cb => cb.OnParameterChanged(sessionId, uniqueDeviceTag, parameter));
        }

        /// <summary>
        /// The device reports a new status: it is kept for the next read and every session is sent
        /// the notice, addressed to the given session.
        /// </summary>
        public void ChangeDeviceStatus(Guid sessionId, string uniqueDeviceTag, string statusText)
        {
            DeviceState state = State(mHost.Devices.Get(uniqueDeviceTag));
            lock (mLock)
            {
                state.StatusText = statusText;
            }
            mCallbacks.NotifyAll(cb => cb.OnDeviceStatusChanged(sessionId, uniqueDeviceTag, new DeviceStatus { StatusText = statusText }));
        }

        /// <summary>
        /// The device offers one more executable function: every session of the device services is
        /// sent all its functions, addressed to the given session, and so is every session of the
        /// DTM user interface functions.
        /// </summary>
        public void AddFunction(Guid sessionId, string uniqueDeviceTag, string label)
        {
            HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
            FunctionInfo functions;
            lock (mLock)
            {
                functions = Functions(device);
                FunctionItem function = new ExecutableFunction { FunctionId = functions.Functions.Max(f => f.FunctionId) + 1, Label = label };
                State(device).AddedFunctions.Add(function);
                functions.Functions.Add(function);
            }
            mCallbacks.NotifyAll(cb => cb.OnFunctionChanged(sessionId, uniqueDeviceTag, functions));
            mHost.Service<DtmUiContextFunctionsServicesService>().NotifyFunctionsChanged(uniqueDeviceTag, functions);
        }

        /// <summary>
        /// The host prints the report of the function item and sends it to every session, addressed
        /// to the given session.
        /// </summary>
        public void Print(Guid sessionId, string uniqueDeviceTag, FunctionItem functionItem)
        {
            string report = Report(mHost.Devices.Get(uniqueDeviceTag), functionItem);
            mCallbacks.NotifyAll(cb => cb.OnPrint(sessionId, uniqueDeviceTag, report));
        }

        /// <summary>
        /// Runs an operation on a known device under its transaction id and keeps its answer. A
        /// cancel that arrived meanwhile turns the answer into FAOperationCancelledFault.
        /// </summary>
        private object Run(string operation, Guid sessionId, string uniqueDeviceTag, Guid transactionId, Func<HostDevice, object> work)
        {
            HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
            DeviceServiceTransaction transaction = new DeviceServiceTransaction { Operation = operation, SessionId = sessionId };
            lock (mLock)
            {
                mTransactions[transactionId] = transaction;
            }
            object result = null;
            bool cancelRequested;
            try
            {
                result = work(device);
            }
            finally
            {
                lock (mLock)
                {
                    transaction.Finished = true;
                    cancelRequested = transaction.CancelRequested;
                }
            }
            if (cancelRequested)
            {
                throw HostFaults.Cancelled(operation + " of " + uniqueDeviceTag + " was cancelled");
            }
            return result;
        }

        /// <summary>
        /// Records the cancel on the transaction of the operation (or operation family): a running
        /// one then ends in FAOperationCancelledFault, a finished or unknown one answers
        /// FAOperationCancelFailedFault.
        /// </summary>
        private void Cancel(Guid transactionId, string operation)
        {
            lock (mLock)
            {
                DeviceServiceTransaction transaction;
                if (!mTransactions.TryGetValue(transactionId, out transaction) || !transaction.Operation.StartsWith(operation, StringComparison.Ordinal))
                {
                    throw HostFaults.CancelFailed("No " + operation + " transaction " + transactionId);
                }
                transaction.CancelRequested = true;
                if (transaction.Finished)
                {
                    throw HostFaults.CancelFailed(transaction.Operation + " transaction " + transactionId + " has finished");
                }
            }
        }

        /// <summary>
        /// The functions of the device: identify and reset commands and a parameterization user
        /// interface named after its type, then those the device added.
        /// </summary>
        internal FunctionInfo Functions(HostDevice device)
        {
            FADeviceTypeInfo type = device.TypeInfo ?? new FADeviceTypeInfo();
            string name = string.Format("{0} {1} rev {2}", type.Vendor, type.Model, type.Revision);
            List<FunctionItem> functions = new List<FunctionItem>
            {
                new ExecutableFunction { FunctionId = 1, Label = "Identify " + name },
                new ExecutableFunction { FunctionId = 2, Label = "Reset " + name },
                new UiFunction { FunctionId = 3, Label = "Parameterize " + name }
            };
            DeviceState state = State(device);
            lock (mLock)
            {
                functions.AddRange(state.AddedFunctions);
            }
            return new FunctionInfo { Functions = functions };
        }

        /// <summary>
        /// The report of a function of the device: the function and the device's instance data.
        /// </summary>
        private string Report(HostDevice device, FunctionItem functionItem)
        {
            if (functionItem == null || !Functions(device).Functions.Any(f => f.FunctionId == functionItem.FunctionId))
            {
                throw HostFaults.Operation("No report for this function", "The device " + device.UniqueDeviceTag + " has no such function");
            }
            return string.Format("Report of {0} (function {1}) for {2}: {3}", functionItem.Label, functionItem.FunctionId, device.UniqueDeviceTag,
                string.Join("; ", device.Parameters().OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value)));
        }

        /// <summary>
        /// The state the host keeps for the device, created at first use with a copy of its
        /// instance data (the device's lock is taken inside mLock, never the other way round).
        /// </summary>
        private DeviceState State(HostDevice device)
        {
            lock (mLock)
            {
                DeviceState state;
                if (!mStates.TryGetValue(device.UniqueDeviceTag, out state))
                {
                    state = new DeviceState { DeviceParameters = device.Parameters() };
                    mStates.Add(device.UniqueDeviceTag, state);
                }
                return state;
            }
        }

        /// <summary>
        /// The state of a device data can be transferred with; an FAOperationFault when not linked.
        /// </summary>
        private DeviceState Transfer(HostDevice device)
        {
            if (!device.IsLinked)
            {
                throw HostFaults.Operation("Device " + device.UniqueDeviceTag + " is not connected", "Set its communication link first");
            }
            return State(device);
        }

        private static Dictionary<string, string> Parameters(FAInstanceDataInfo data)
        {
            return data == null || data.Parameters == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data.Parameters);
        }

        /// <summary>
        /// One difference per parameter whose values differ (a missing one counts as empty).
        /// </summary>
        private static ComparisonResult Compare(Dictionary<string, string> held, Dictionary<string, string> compared)
        {
            List<string> differences = new List<string>();
            foreach (string name in held.Keys.Union(compared.Keys).OrderBy(n => n))
            {
                string heldValue, comparedValue;
                held.TryGetValue(name, out heldValue);
                compared.TryGetValue(name, out comparedValue);
                if (heldValue != comparedValue)
                {
                    differences.Add(string.Format("{0}: '{1}' held, '{2}' compared", name, heldValue, comparedValue));
                }
            }
            return new ComparisonResult { IsEqual = differences.Count == 0, Differences = differences };
        }
    }
}

// Stand-in for the FAService host: the user interface functions of FDT 1.2 DTMs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using FA;
using FAService.FDT1Services;
using FAService.Interfaces;
using FAServiceHost.Hosting;
using Fdt.Dtm.Functions;

namespace FAServiceHost.Services
{
    /// <summary>
    /// A function executed on a device, as the host keeps it until it is closed.
    /// </summary>
    public class HostExecutedFunction
    {
        public Guid InvokeId { get; internal set; }

        public FunctionItem Function { get; internal set; }

        /// <summary>
        /// The plugin the executing client created to show the function.
        /// </summary>
        public Guid UiPluginId { get; internal set; }

        public bool IsModal { get; internal set; }

        /// <summary>
        /// The session that executed the function; its notices go there.
        /// </summary>
        public Guid SessionId { get; internal set; }

        /// <summary>
        /// Set by OnControlLoaded.
        /// </summary>
        public bool IsLoaded { get; internal set; }

        /// <summary>
        /// True while a command runs.
        /// </summary>
        public bool IsRunning { get; internal set; }

        internal ManualResetEvent CancelRequested { get; } = new ManualResetEvent(false);
    }

    /// <summary>
    /// The functions each device the host knows offers (those the device services give it), and
    /// the functions executed on it, counted until they are closed. A user interface function is shown
    /// by telling the session to display it in the plugin it created; a command runs in the
    /// background for CommandDuration, reporting its start and finish, unless it is cancelled.
    /// The requests carry no session id: the host finds the session by the channel the request
    /// came on, as Initialize registered it.
    /// </summary>
    [ServiceBehavior(Name = "DtmUiContextFunctionsServices", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class DtmUiContextFunctionsServicesService : IDtmUiContextFunctionsServices
    {
        private readonly ServiceHostRunner mHost;
        private readonly SessionCallbacks<IDtmUiContextFunctionsServicesCallback> mCallbacks = new SessionCallbacks<IDtmUiContextFunctionsServicesCallback>();
        private readonly object mLock = new object();
        /// <summary>
        /// The session of each channel, by the channel's session id (under Mono the callback
        /// channel object differs from one request to the next).
        /// </summary>
        private readonly Dictionary<string, Guid> mSessionOfChannel = new Dictionary<string, Guid>();
        private readonly Dictionary<string, List<HostExecutedFunction>> mExecuted = new Dictionary<string, List<HostExecutedFunction>>();

        public DtmUiContextFunctionsServicesService(ServiceHostRunner host)
        {
            mHost = host;
            CommandDuration = TimeSpan.FromMilliseconds(200);
        }

        /// <summary>
        /// How long a command runs when it is not cancelled.
        /// </summary>
        public TimeSpan CommandDuration { get; set; }

        /// <summary>
        /// The device offers other functions from now on (FADeviceServicesService.AddFunction);
        /// every session is told.
        /// </summary>
        internal void NotifyFunctionsChanged(string uniqueDeviceTag, FunctionInfo functionInfo)
        {
            mCallbacks.NotifyAll(cb => cb.OnFunctionChangedEvent(uniqueDeviceTag, functionInfo));
        }

        /// <summary>
        /// The DTM has loaded a document into an executed function; its session is told.
        /// </summary>
        public void LoadDocument(string uniqueDeviceTag, Guid invokeId, Uri documentPath, string mediaType)
        {
            HostExecutedFunction executed = GetExecuted(uniqueDeviceTag, invokeId);
            mCallbacks.Notify(executed.SessionId, cb => cb.OnDocumentReadyEvent(uniqueDeviceTag, documentPath, mediaType, executed.Function.Label));
        }

        /// <summary>
        /// The DTM closes one of its executed functions: the host forgets it (as CloseUiFunction)
        /// and tells its session to remove it, modal or not as it was executed.
        /// </summary>
        public void CloseByDevice(string uniqueDeviceTag, Guid invokeId)
        {
            HostExecutedFunction executed = Close(uniqueDeviceTag, invokeId);
            if (executed.IsModal)
            {
                mCallbacks.Notify(executed.SessionId, cb => cb.OnCloseModalUiFunctionEvent(uniqueDeviceTag, invokeId));
            }
            else
            {
                mCallbacks.Notify(executed.SessionId, cb => cb.OnCloseNonModalUiFunctionEvent(uniqueDeviceTag, invokeId));
            }
        }

        /// <summary>
        /// The functions executed on the device and not closed yet.
        /// </summary>
        public List<HostExecutedFunction> ExecutedFunctions(string uniqueDeviceTag)
        {
            lock (mLock)
            {
                return Executed(uniqueDeviceTag).ToList();
            }
        }

        public void Initialize(Guid sessionId)
        {
            mCallbacks.Register(sessionId);
            lock (mLock)
            {
                mSessionOfChannel[OperationContext.Current.SessionId] = sessionId;
            }
        }

        public FunctionInfo GetFunctions(string uniqueDeviceTag, bool isGetFromMemory)
        {
            return Offered(uniqueDeviceTag);
        }

        public FunctionItem GetFunctionItem(string uniqueDeviceTag, Guid invokeId)
        {
            return GetExecuted(uniqueDeviceTag, invokeId).Function;
        }

        public FunctionItem GetFunctionItemByFunctionId(string uniqueDeviceTag, int functionId)
        {
            return GetOffered(uniqueDeviceTag, functionId);
        }

        /// <summary>
        /// The first user interface function the device offers: the one a frame opens for it.
        /// </summary>
        public FunctionItem GetDefaultFunctionItem(string uniqueDeviceTag, bool isCommunicationSet, bool flag)
        {
            FunctionItem function = Offered(uniqueDeviceTag).Functions.FirstOrDefault(f => f is UiFunction);
            if (function == null)
            {
                throw HostFaults.Operation("No default function for " + uniqueDeviceTag, "The device offers no user interface function");
            }
            return function;
        }

        /// <summary>
        /// Online when the device's communication link is set, offline otherwise.
        /// </summary>
        public FAStatusItem GetDataSourceStatusItem(string uniqueDeviceTag, Guid invokeId)
        {
            HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
            GetExecuted(device, invokeId);
            lock (device)
            {
                return new FAStatusItem { Name = "DataSource", State = device.IsLinked ? "Online" : "Offline" };
            }
        }

        /// <summary>
        /// The device's parameters as name=value, by name.
        /// </summary>
        public FAStatusItem GetParameterSummaryStatusItem(string uniqueDeviceTag, Guid invokeId)
        {
            HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
            GetExecuted(device, invokeId);
            IEnumerable<KeyValuePair<string, string>> parameters = device.Parameters().OrderBy(p => p.Key, StringComparer.Ordinal);
            return new FAStatusItem { Name = "ParameterSummary", State = string.Join("; ", parameters.Select(p => p.Key + "=" + p.Value)) };
        }

        /// <summary>
        /// On while a command of the device runs.
        /// </summary>
        public FAStatusItem GetServiceModeStatusItem(string uniqueDeviceTag, Guid invokeId)
        {
            GetExecuted(uniqueDeviceTag, invokeId);
            lock (mLock)
            {
                return new FAStatusItem { Name = "ServiceMode", State = Executed(uniqueDeviceTag).Any(e => e.IsRunning) ? "On" : "Off" };
            }
        }

        public int GetExecutedFunctionCount(string uniqueDeviceTag)
        {
            mHost.Devices.Get(uniqueDeviceTag);
            lock (mLock)
            {
                return Executed(uniqueDeviceTag).Count;
            }
        }

        /// <summary>
        /// Executes the offered function with the id of the one asked: a user interface function is
        /// displayed in the given plugin; a command starts running in the background.
        /// </summary>
        public void ExecuteFunction(string uniqueDeviceTag, Guid uiPluginId, FunctionItem functionItem, bool isModal)
        {
            if (functionItem == null)
            {
                throw HostFaults.Operation("No function to execute", "The request named no function");
            }
            FunctionItem function = GetOffered(uniqueDeviceTag, functionItem.FunctionId);
            HostExecutedFunction executed = new HostExecutedFunction
            {
                InvokeId = Guid.NewGuid(),
                Function = function,
                UiPluginId = uiPluginId,
                IsModal = isModal,
                SessionId = SessionOfCaller(),
                IsRunning = !(function is UiFunction)
            };
            lock (mLock)
            {
                Executed(uniqueDeviceTag).Add(executed);
            }
            if (function is UiFunction && isModal)
            {
                mCallbacks.Notify(executed.SessionId, cb => cb.OnDisplayModalUiFunctionEvent(uniqueDeviceTag, uiPluginId, function, executed.InvokeId, function.Label));
            }
            else if (function is UiFunction)
            {
                mCallbacks.Notify(executed.SessionId, cb => cb.OnDisplayNonModalUiFunctionEvent(uniqueDeviceTag, uiPluginId, function, executed.InvokeId, function.Label));
            }
            else
            {
                new Thread(() => RunCommand(uniqueDeviceTag, executed)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Stops a running command; it then finishes as cancelled.
        /// </summary>
        public void CancelExecuteCommand(string uniqueDeviceTag, Guid transactionId)
        {
            HostExecutedFunction executed = GetExecuted(uniqueDeviceTag, transactionId);
            lock (mLock)
            {
                if (!executed.IsRunning)
                {
                    throw HostFaults.Operation("No running command " + transactionId, "The function is not a command or has finished");
                }
            }
            executed.CancelRequested.Set();
        }

        /// <summary>
        /// Forgets the executed function; a command still running is cancelled.
        /// </summary>
        public void CloseUiFunction(string uniqueDeviceTag, Guid invokeId)
        {
            Close(uniqueDeviceTag, invokeId);
        }

        /// <summary>
        /// The frame has loaded the function's control; the state of the function's user interface
        /// changes to Loaded, and its session is told.
        /// </summary>
        public void OnControlLoaded(string uniqueDeviceTag, Guid invokeId)
        {
            HostExecutedFunction executed = GetExecuted(uniqueDeviceTag, invokeId);
            lock (mLock)
            {
                executed.IsLoaded = true;
            }
            FAStatusItem state = new FAStatusItem { Name = executed.Function.Label, State = "Loaded" };
            mCallbacks.Notify(executed.SessionId, cb => cb.OnUiStateChangedEvent(uniqueDeviceTag, state));
        }

        private void RunCommand(string uniqueDeviceTag, HostExecutedFunction executed)
        {
            mCallbacks.Notify(executed.SessionId, cb => cb.OnExecuteCommandStartedEvent(uniqueDeviceTag, executed.InvokeId));
            bool cancelled = executed.CancelRequested.WaitOne(CommandDuration);
            lock (mLock)
            {
                executed.IsRunning = false;
            }
            FunctionResult result = cancelled ? null : new FunctionResult { Output = executed.Function.Label + " done on " + uniqueDeviceTag };
            FAOperationStatusInfo status = new FAOperationStatusInfo(cancelled ? OperationStatus.Cancelled : OperationStatus.Successful);
            mCallbacks.Notify(executed.SessionId, cb => cb.OnExecuteCommandFinishedEvent(uniqueDeviceTag, executed.InvokeId, result, status));
        }

        /// <summary>
        /// Forgets the executed function; a command still running is cancelled.
        /// </summary>
        private HostExecutedFunction Close(string uniqueDeviceTag, Guid invokeId)
        {
            HostExecutedFunction executed = GetExecuted(uniqueDeviceTag, invokeId);
            lock (mLock)
            {
                Executed(uniqueDeviceTag).Remove(executed);
            }
            executed.CancelRequested.Set();
            return executed;
        }

        /// <summary>
        /// The session Initialize registered on the channel of the current request (by the
        /// channel's session id), or Guid.Empty.
        /// </summary>
        private Guid SessionOfCaller()
        {
            lock (mLock)
            {
                Guid sessionId;
                mSessionOfChannel.TryGetValue(OperationContext.Current.SessionId, out sessionId);
                return sessionId;
            }
        }

        private FunctionItem GetOffered(string uniqueDeviceTag, int functionId)
        {
            FunctionItem function = Offered(uniqueDeviceTag).Functions.FirstOrDefault(f => f.FunctionId == functionId);
            if (function == null)
            {
                throw HostFaults.Operation("Unknown function " + functionId, "The device " + uniqueDeviceTag + " does not offer it");
            }
            return function;
        }

        private HostExecutedFunction GetExecuted(string uniqueDeviceTag, Guid invokeId)
        {
            return GetExecuted(mHost.Devices.Get(uniqueDeviceTag), invokeId);
        }

        /// <summary>
        /// The open executed function of the known device with the id; an FAOperationFault when
        /// there is none.
        /// </summary>
        private HostExecutedFunction GetExecuted(HostDevice device, Guid invokeId)
        {
            lock (mLock)
            {
                HostExecutedFunction executed = Executed(device.UniqueDeviceTag).FirstOrDefault(e => e.InvokeId == invokeId);
                if (executed == null)
                {
                    throw HostFaults.Operation("Unknown executed function " + invokeId, "No open function of " + device.UniqueDeviceTag + " has this id");
                }
                return executed;
            }
        }

        /// <summary>
        /// The functions the known device offers: those the device services give it.
        /// </summary>
        private FunctionInfo Offered(string uniqueDeviceTag)
        {
            return mHost.Service<FADeviceServicesService>().Functions(mHost.Devices.Get(uniqueDeviceTag));
        }

        /// <summary>
        /// The open executed functions of the device, added when missing. Callers hold the lock.
        /// </summary>
        private List<HostExecutedFunction> Executed(string uniqueDeviceTag)
        {
            List<HostExecutedFunction> executed;
            if (!mExecuted.TryGetValue(uniqueDeviceTag, out executed))
            {
                executed = new List<HostExecutedFunction>();
                mExecuted.Add(uniqueDeviceTag, executed);
            }
            return executed;
        }
    }
}

using Fdt.Dtm.Functions;
using FA.CommonUtil;
using FA.DataTypes;
using FA.Interfaces;
using FAService.Interfaces;
using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using Welbetor.Utility.WpfPluginHost;

namespace FA.ServiceClients.Fdt1Services
{
    /// <summary>
    /// Callbacks run on WCF worker threads and may overlap, because of Multiple concurrency and no
    /// synchronization context. Shared state such as the open-screen table must therefore be
    /// guarded, and FireNotification is relied on to marshal events to the host.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]    
    public class DtmUiContextFunctionsServicesClient : FAServiceClient, FAService.FDT1Services.IDtmUiContextFunctionsServicesCallback, FA.Interfaces.IDtmUiContextFunctions
    {
        private readonly string CLASS_NAME = typeof(DtmUiContextFunctionsServicesClient).FullName;
        /// <summary>
        /// Record of one open UI function, keyed by its invokeId. It keeps what is needed to show
        /// the screen again or to destroy its plugin when it closes.
        /// </summary>
        private class ExecutedUifunction
        {
            public ExecutableFunction FunctionItem { get; private set; }
            public Guid UiPluginId { get; private set; }
            public string UniqueDeviceTag { get; private set; }
            public Guid InvokeId { get; private set; }
            public string Title { get; private set; }

            public ExecutedUifunction(string uniqueDeviceTag, Guid uiPluginId, Guid invokeId, ExecutableFunction functionItem, string title)
            {
                FunctionItem = functionItem;
                UniqueDeviceTag = uniqueDeviceTag;
                UiPluginId = uiPluginId;
                InvokeId = invokeId;
                Title = title;
            }
        }
        #region Constructor
        /// <summary>
        /// The plugin API creates, resolves and destroys the WPF elements that host each UI
        /// function. The table of open screens starts empty.
        /// </summary>
        public DtmUiContextFunctionsServicesClient(Guid sessionId, IFAGeneralServerEventsDispatcher serverEventsDispatcher, SynchronizationContext syncContext,
            ProcessPluginApi uiPluginApi)
            : base(sessionId, serverEventsDispatcher, syncContext)
        {
            this.uiPluginApi = uiPluginApi;
            uiExecutedFunctions = new Dictionary<Guid, ExecutedUifunction>();
        }
        #endregion

        #region Abstract methods implementations
        protected override string GetServiceName()
        {
            return "DtmUiContextFunctionsServices";
        }

        /// <summary>
        /// Reuses a factory already registered for this endpoint and creates and registers one only
        /// when none exists. A registered factory of another contract type also comes back null
        /// from the cast and is replaced for this endpoint.
        /// </summary>
        protected override object CreateBindingFactory(string endPointAddress, System.ServiceModel.Channels.Binding binding)
        {
            DuplexChannelFactory<FAService.FDT1Services.IDtmUiContextFunctionsServices> tcpFactory = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                tcpFactory = WCFConfigHelper.GetChannelFactory(endPointAddress) as DuplexChannelFactory<FAService.FDT1Services.IDtmUiContextFunctionsServices>;
                if (tcpFactory == null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Instantiating duplex channel factory for IFACatalogServices; remoteHostAddress: {0}", endPointAddress), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    // The factory is bound to this instance, so server callbacks land on the
                    // explicit callback methods of this class.
                    tcpFactory = new DuplexChannelFactory<FAService.FDT1Services.IDtmUiContextFunctionsServices>(this, binding, endPointAddress);
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, tcpFactory);
                }
            }
            catch (ArgumentNullException aEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", aEx.GetType().Name, aEx.Source, aEx.TargetSite, aEx.Message), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return tcpFactory;
        }

        /// <summary>
        /// Expects the object made by CreateBindingFactory; any other type makes the cast null and
        /// CreateChannel throws a NullReferenceException, which is logged and rethrown.
        /// </summary>
        protected override object CreateChannel(object tcpFactory, System.ServiceModel.InstanceContext instanceContext)
        {
            FAService.FDT1Services.IDtmUiContextFunctionsServices tcpProxy = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Creating channel for IFACatalogServices"), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                tcpProxy = (tcpFactory as DuplexChannelFactory<FAService.FDT1Services.IDtmUiContextFunctionsServices>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException ioEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ioEx.GetType().Name, ioEx.Source, ioEx.TargetSite, ioEx.Message), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return tcpProxy;
        }

        /// <summary>
        /// Builds and initializes a proxy only when none exists or the current one is not Opened. A
        /// faulted or closed channel is therefore replaced on the next call instead of being
        /// reused.
        /// </summary>
        protected override void InitializeService()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                if (mTcpProxy == null || (mTcpProxy as ICommunicationObject).State != CommunicationState.Opened)
                {
                    // A new InstanceContext wraps this client so callbacks on the new channel
                    // reach the same instance and the same table of open screens.
                    CreateBindingProxy(new InstanceContext(this));
                    Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Initializing IFACatalogServices with sessinId = {0}", mSessionId), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    (mTcpProxy as FAService.FDT1Services.IDtmUiContextFunctionsServices).Initialize(mSessionId);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Every public operation goes through here, so each call first makes sure the channel is
        /// open and the session is initialized.
        /// </summary>
        private FAService.FDT1Services.IDtmUiContextFunctionsServices GetServiceReference()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                InitializeService();
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return mTcpProxy as FAService.FDT1Services.IDtmUiContextFunctionsServices;
        }
        #endregion

        #region Events
        /// <summary>PRQA S 1060 # Event which occurs when the DTM requires the removal of a preiously displayed modal UI Function.</summary>
        public event CloseModalUiFunctionEventHandler CloseModalUiFunctionEvent;

        /// <summary>PRQA S 1060 # Event which occurs when the DTM requires the removal of a preiously displayed non-modal UI Function</summary>
        public event CloseNonModalUiFunctionEventHandler CloseNonModalUiFunctionEvent;

        /// <summary>PRQA S 1060 # Event which is invoked when the DTM requests the host to show a modal UI Function.</summary>
        public event DisplayModalUiFunctionEventHandler DisplayModalUiFunctionEvent;

        /// <summary>PRQA S 1060 # Event which is invoked when the DTM requests the host to show a non-modal/modeless UI Function.</summary>
        public event DisplayNonModalUiFunctionEventHandler DisplayNonModalUiFunctionEvent;

        /// <summary>PRQA S 1060 # Event which occurs every time that a DTM's HTML based document has been loaded.</summary>
        public event DocumentReadyEventHandler DocumentReadyEvent;

        /// <summary>PRQA S 1060 # Event which occurs every time that a transaction finishes.</summary>
        public event ExecuteCommandFinishedEventHandler ExecuteCommandFinishedEvent;

        /// <summary>PRQA S 1060 # Event which occurs every time that a transaction starts.</summary>
        public event ExecuteCommandStartedEventHandler ExecuteCommandStartedEvent;

        /// <summary>PRQA S 1060 # Event which occurs when the status of supported functions changes.</summary>
        public event FunctionChangedEventHandler FunctionChangedEvent;

        /// <summary>PRQA S 1060 # Event which occurs when the state of a UI has changed.</summary>
        public event UiStateChangedEventHandler UiStateChangedEvent;

        #endregion

        #region Callbacks Implementation

        #region Events invokation
        void FAService.FDT1Services.IDtmUiContextFunctionsServicesCallback.OnCloseModalUiFunctionEvent(string uniqueDeviceTag, Guid invokeId)
        {
            // Callback handlers catch and log every exception and never rethrow, so a failing host
            // handler cannot fault the duplex channel back to the server.
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "OnCloseModalUiFunctionEvent");
                FireNotification(CloseModalUiFunctionEvent, new object[] {uniqueDeviceTag, invokeId});
            }
            catch (Exception eEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Exception: {0}", eEx.ToString()), CLASS_NAME, "OnCloseModalUiFunctionEvent");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "OnCloseModalUiFunctionEvent");
            }
        }

        void FAService.FDT1Services.IDtmUiContextFunctionsServicesCallback.OnCloseNonModalUiFunctionEvent(string uniqueDeviceTag, Guid invokeId)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "OnCloseNonModalUiFunctionEvent");
                FireNotification(CloseNonModalUiFunctionEvent, new object[] {uniqueDeviceTag, invokeId});
                
            }
            catch (Exception eEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Exception: {0}", eEx.ToString()), CLASS_NAME, "OnCloseNonModalUiFunctionEvent");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "OnCloseNonModalUiFunctionEvent");
            }
        }

        void FAService.FDT1Services.IDtmUiContextFunctionsServicesCallback.OnDisplayModalUiFunctionEvent(string uniqueDeviceTag, Guid uiPluginId, 
object dtmUiFunction, Guid invokeId, string title)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "OnDisplayModalUiFunctionEvent");
                // The screen is recorded before the host is notified, so a handler that calls
                // CloseUiFunction right away can already find it. If the invokeId is already
                // known, the first record is kept; that is the path ExecuteFunction takes when it
                // replays a stored screen. A dtmUiFunction that is not an ExecutableFunction is
                // stored as null, and the FunctionId lookup in ExecuteFunction passes over that
                // entry.
                AddExecutedFunction(invokeId, new ExecutedUifunction(uniqueDeviceTag, uiPluginId, invokeId, dtmUiFunction as ExecutableFunction, title));
                // The plugin id sent by the server is turned back into the WPF element created for
                // it by CreateUiPlugin; the host receives that element, not the id.
                UIElement uiElement = uiPluginApi.GetUiPlugin(uiPluginId);
                FireNotification(DisplayModalUiFunctionEvent, new object[] { uniqueDeviceTag, uiElement, dtmUiFunction, invokeId, title });
            }
            catch (Exception eEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Exception: {0}", eEx.ToString()), CLASS_NAME, "OnDisplayModalUiFunctionEvent");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "OnDisplayModalUiFunctionEvent");
            }
        }

        void FAService.FDT1Services.IDtmUiContextFunctionsServicesCallback.OnDisplayNonModalUiFunctionEvent(string uniqueDeviceTag, Guid uiPluginId, 
object dtmUiFunction, Guid invokeId, string title)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "OnDisplayNonModalUiFunctionEvent");
                // Same bookkeeping as the modal path: record first, then resolve the plugin
                // element and notify the host. A duplicate invokeId leaves the existing record
                // unchanged.
                AddExecutedFunction(invokeId, new ExecutedUifunction(uniqueDeviceTag, uiPluginId, invokeId, dtmUiFunction as ExecutableFunction, title));
                UIElement uiElement = uiPluginApi.GetUiPlugin(uiPluginId);
                FireNotification(DisplayNonModalUiFunctionEvent, new object[] { uniqueDeviceTag, uiElement
,dtmUiFunction, invokeId, title });
            }
            catch (Exception eEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Exception: {0}", eEx.ToString()), CLASS_NAME, "OnDisplayNonModalUiFunctionEvent");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "OnDisplayNonModalUiFunctionEvent");
            }
        }

        void FAService.FDT1Services.IDtmUiContextFunctionsServicesCallback.OnDocumentReadyEvent(string uniqueDeviceTag, Uri documentPath, string mediaType, string label)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "OnDocumentReadyEvent");
                FireNotification(DocumentReadyEvent, new object[] {uniqueDeviceTag, documentPath, mediaType, label});
            }
            catch (Exception eEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Exception: {0}", eEx.ToString()), CLASS_NAME, "OnDocumentReadyEvent");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "OnDocumentReadyEvent");
            }
        }

        void FAService.FDT1Services.IDtmUiContextFunctionsServicesCallback.OnExecuteCommandFinishedEvent(string uniqueDeviceTag, Guid transactionId, FunctionResult result, FAOperationStatusInfo operationStatusInfo)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "OnExecuteCommandFinishedEvent");
                FireNotification(ExecuteCommandFinishedEvent, new object[] { uniqueDeviceTag, transactionId, result, operationStatusInfo });
            }
            catch (Exception eEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Exception: {0}", eEx.ToString()), CLASS_NAME, "OnExecuteCommandFinishedEvent");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "OnExecuteCommandFinishedEvent");
            }
        }

        void FAService.FDT1Services.IDtmUiContextFunctionsServicesCallback.OnExecuteCommandStartedEvent(string uniqueDeviceTag, Guid transactionId)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "OnExecuteCommandStartedEvent");
                FireNotification(ExecuteCommandStartedEvent, new object[] { uniqueDeviceTag, transactionId });
            }
            catch (Exception eEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Exception: {0}", eEx.ToString()), CLASS_NAME, "OnExecuteCommandStartedEvent");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "OnExecuteCommandStartedEvent");
            }
        }

        void FAService.FDT1Services.IDtmUiContextFunctionsServicesCallback.OnFunctionChangedEvent(string uniqueDeviceTag, FunctionInfo functionInfo)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "OnFunctionChangedEvent");
                FireNotification(FunctionChangedEvent, new object[] { uniqueDeviceTag, functionInfo});
            }
            catch (Exception eEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Exception: {0}", eEx.ToString()), CLASS_NAME, "OnFunctionChangedEvent");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "OnFunctionChangedEvent");
            }
        }

        void FAService.FDT1Services.IDtmUiContextFunctionsServicesCallback.OnUiStateChangedEvent(string uniqueDeviceTag, FAStatusItem statusItem)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "OnUiStateChangedEvent");
                FireNotification(UiStateChangedEvent, new object[] { uniqueDeviceTag, statusItem});
            }
            catch (Exception eEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Exception: {0}", eEx.ToString()), CLASS_NAME, "OnUiStateChangedEvent");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "OnUiStateChangedEvent");
            }
        }
        #endregion

        #endregion
        private ProcessPluginApi uiPluginApi;
        /// <summary>
        /// Keyed by invokeId. Entries are added by display callbacks and removed only by
        /// CloseUiFunction; the server's close events just forward to the host and leave entries in
        /// place.
        /// </summary>
        Dictionary<Guid, ExecutedUifunction>  uiExecutedFunctions;
        /// <summary>
        /// Guarded by the table's own lock because display callbacks and public calls can run on
        /// different threads. A duplicate invokeId is ignored rather than thrown.
        /// </summary>
        private void AddExecutedFunction(Guid invokeId, ExecutedUifunction uiFunc)
        {
            lock (uiExecutedFunctions)
            {
                if (!uiExecutedFunctions.ContainsKey(invokeId))
                {
                    uiExecutedFunctions.Add(invokeId, uiFunc);
                }
            }
        }

        /// <summary>
        /// Removing an unknown invokeId does nothing, so closing twice is harmless here.
        /// </summary>
        private void RemoveExecutedFunction(Guid invokeId)
        {
            lock (uiExecutedFunctions)
            {
                if (uiExecutedFunctions.ContainsKey(invokeId))
                {
                    uiExecutedFunctions.Remove(invokeId);
                }
            }
        }

        /// <summary>
        /// Returns null when the invokeId is unknown; callers must check for that.
        /// </summary>
        private ExecutedUifunction GetExecutedFunction(Guid invokeId)
        {
            ExecutedUifunction uiFunction = null;
            lock (uiExecutedFunctions)
            {
                uiExecutedFunctions.TryGetValue(invokeId, out uiFunction);
            }
            return uiFunction;
        }

        #region IDtmUiContextFunctions Implementations
        /// <summary>
        ///     Cancels a command transaction that was started for the device.
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique device tag (device address).</param>
        /// <param name="transactionId">The id of the transaction to cancel.</param>
        /// <exception cref="ApplicationErrorException">ApplicationErrorException.</exception>
        public void CancelExecuteCommand(string uniqueDeviceTag, Guid transactionId)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "CancelExecuteCommand");
                // Throws if the channel cannot be opened or initialized; GetServiceReference logs
                // the failure and rethrows it.
                GetServiceReference().CancelExecuteCommand(uniqueDeviceTag, transactionId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultEx)
            {
                // Server faults are reported to the host through FireError with an empty source
                // and then rethrown, so the caller still sees the original FaultException. This
                // pattern repeats in every public operation below.
                FireError(String.Empty, faultEx.Detail.Error);
                throw;
            }
            catch (Exception genEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", genEx.GetType().Name, genEx.Source, genEx.TargetSite, genEx.Message), CLASS_NAME, "CancelExecuteCommand");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "CancelExecuteCommand");
            }
        }

        /// <summary>
        ///     Used to close a UI Function which was executed with InvokeUiFunction method.
        ///     FDT specifies the immediate execution of the command—no callback occurs. If possible errors,
        ///     an ApplicationErrorException exception is thrown.       
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique device tag(device address).</param>
        /// <param name="invokeId">The unique InvokeId that was returned when InvokeUiFunction was called to execute the UIFunction.</param>
        /// <exception cref="ApplicationErrorException">ApplicationErrorException.</exception>
        public void CloseUiFunction(string uniqueDeviceTag, Guid invokeId)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "CloseUiFunction");
                GetServiceReference().CloseUiFunction(uniqueDeviceTag, invokeId);
                // Runs only after the server call returns, so a fault from the server leaves the
                // local entry and the UI plugin in place. GetExecutedFunction returns null for an
                // invokeId this client never recorded, and then reading UiPluginId throws a
                // NullReferenceException that the generic catch logs and rethrows, after the
                // server has already closed the function.
                Guid uiPluginId = GetExecutedFunction(invokeId).UiPluginId;
                // The plugin is destroyed before its entry is removed; if DestroyUiPlugin throws,
                // the entry stays in the table and a later ExecuteFunction for the same device and
                // function will try to show it again.
                uiPluginApi.DestroyUiPlugin(uiPluginId);
                RemoveExecutedFunction(invokeId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultEx)
            {
                FireError(String.Empty, faultEx.Detail.Error);
                throw;
            }
            catch (Exception genEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", genEx.GetType().Name, genEx.Source, genEx.TargetSite, genEx.Message), CLASS_NAME, "CloseUiFunction");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "CloseUiFunction");
            }
        }

        /// <summary>
        ///     Used to execute a command, typically defined as part of an Action.
        ///     This method normally starts a transaction but can also return a FunctionItem, 
        ///     which invokes the UI to open a modal/modeless dialog. FDT corresponds to the 
        ///     commandCallback() method with command parameter as of FDT 1.2.
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique device tag (device address).</param>
        /// <param name="functionItem">The function item to execute.</param>
        /// <param name="isModal">true to display the UI Function modally.</param>
        /// <exception cref="ApplicationErrorException">ApplicationErrorException.</exception>
        public void ExecuteFunction(string uniqueDeviceTag, FunctionItem functionItem, bool isModal)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "ExecuteFunction");
                // An ExecutableFunction that already has an open screen for the same device is
                // reused instead of asking the server for a new one. Device tags match
                // case-insensitively, so "Dev1" and "DEV1" count as the same device, and the first
                // match is taken if several qualify. Any other kind of FunctionItem, or an empty
                // table, always goes to the server. The Count read and the Values scan run under
                // the lock that Add and Remove take, as callbacks arrive on other threads.
                ExecutedUifunction currentUiFunction;
                lock (uiExecutedFunctions)
                {
                    currentUiFunction = (functionItem as ExecutableFunction) != null && uiExecutedFunctions.Count > 0
                        ? uiExecutedFunctions.Values.FirstOrDefault(e => e.UniqueDeviceTag.Equals(uniqueDeviceTag, StringComparison.InvariantCultureIgnoreCase)
                        && e.FunctionItem != null && e.FunctionItem.FunctionId == (functionItem as ExecutableFunction).FunctionId): null;
                }
                // No open screen matched, so a fresh plugin id is created and handed to the
                // server. The server is expected to answer through OnDisplayModalUiFunctionEvent
                // or OnDisplayNonModalUiFunctionEvent with that same plugin id.
                if (currentUiFunction == null)
                {
                    Guid uiPluginId = uiPluginApi.CreateUiPlugin();
                    try
                    {
                        GetServiceReference().ExecuteFunction(uniqueDeviceTag, uiPluginId, functionItem, isModal);
                    }
                    catch
                    {
                        // No screen will show the plugin when the server refuses the function.
                        uiPluginApi.DestroyUiPlugin(uiPluginId);
                        throw;
                    }
                }
                else if (isModal)
                {
                    ((FAService.FDT1Services.IDtmUiContextFunctionsServicesCallback)this).OnDisplayModalUiFunctionEvent(uniqueDeviceTag, currentUiFunction.UiPluginId, 
currentUiFunction.FunctionItem, currentUiFunction.InvokeId, currentUiFunction.Title);
                }
                else
                {
                    ((FAService.FDT1Services.IDtmUiContextFunctionsServicesCallback)this).OnDisplayNonModalUiFunctionEvent(uniqueDeviceTag, currentUiFunction.UiPluginId, 
currentUiFunction.FunctionItem, currentUiFunction.InvokeId, currentUiFunction.Title);
                }
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultEx)
            {
                FireError(String.Empty, faultEx.Detail.Error);
                throw;
            }
            catch (Exception genEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", genEx.GetType().Name, genEx.Source, genEx.TargetSite, genEx.Message), CLASS_NAME, "ExecuteFunction");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "ExecuteFunction");
            }
        }

        /// <summary>
        ///     Returns the data source status item of the specified ActiveDTM to be used for presentation in a UI function.
        ///     If there is no DataSourceSummary, a null value is returned.
        ///     If the current mode is SERVICEMODE, the ServiceModeStatusClassId of the DataSourceSummary is used instead of the StatusClassId, to get the correct image. 
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique device tag (device address).</param>
        /// <param name="invokeId">The unique InvokeId that was returned when executing the UIFunction.</param>
        /// <returns></returns>
        /// <exception cref="ApplicationErrorException">ApplicationErrorException.</exception>
        public FAStatusItem GetDataSourceStatusItem(string uniqueDeviceTag, Guid invokeId)
        {
            // Null is a valid result, passed through from the server when no status item exists.
            FAStatusItem dataSourceStatusSummaryItem = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "GetDataSourceStatusItem");
                dataSourceStatusSummaryItem = GetServiceReference().GetDataSourceStatusItem(uniqueDeviceTag, invokeId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultEx)
            {
                FireError(String.Empty, faultEx.Detail.Error);
                throw;
            }
            catch (Exception genEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", genEx.GetType().Name, genEx.Source, genEx.TargetSite, genEx.Message), CLASS_NAME, "GetDataSourceStatusItem");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "GetDataSourceStatusItem");
            }
            return dataSourceStatusSummaryItem;
        }

        /// <summary>
        ///     Returns the number of executed functions of the device.
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique device tag (device address).</param>
        /// <exception cref="ApplicationErrorException">ApplicationErrorException.</exception>
        public int GetExecutedFunctionCount(string uniqueDeviceTag)
        {
            // Stays 0 only when the call throws, and then the exception propagates, so callers
            // never get this default back.
            int executedFunctionCount = 0;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "GetExecutedFunctionCount");
                executedFunctionCount = GetServiceReference().GetExecutedFunctionCount(uniqueDeviceTag);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultEx)
            {
                FireError(String.Empty, faultEx.Detail.Error);
                throw;
            }
            catch (Exception genEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", genEx.GetType().Name, genEx.Source, genEx.TargetSite, genEx.Message), CLASS_NAME, "GetExecutedFunctionCount");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "GetExecutedFunctionCount");
            }
            return executedFunctionCount;
        }

        /// <summary>
        ///     Returns the FunctionItem the specified DTM is currently using to create UI Functions.
        ///     A DTM can have several FunctionItems but InvokeUiFunction uses one FunctionItem only. 
        ///     FDT can have several execution engines on several machines invoking the DTM. One machine can create
        ///     several execution engines accessing the same DTM. But only one execution engine is allowed to create a
        ///     UI Function at a time.
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique device tag (device address).</param>
        /// <param name="invokeId">The unique InvokeId that was returned when executing the UIFunction.</param>
        /// <returns></returns>
        /// <exception cref="ApplicationErrorException">ApplicationErrorException.</exception>
        public FunctionItem GetFunctionItem(string uniqueDeviceTag, Guid invokeId)
        {
            FunctionItem functionItem = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "GetFunctionItem");
                functionItem = GetServiceReference().GetFunctionItem(uniqueDeviceTag, invokeId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultEx)
            {
                FireError(String.Empty, faultEx.Detail.Error);
                throw;
            }
            catch (Exception genEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", genEx.GetType().Name, genEx.Source, genEx.TargetSite, genEx.Message), CLASS_NAME, "GetFunctionItem");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "GetFunctionItem");
            }
            return functionItem;
        }

        /// <summary>
        ///     Returns a FunctionItem containing information about an available UI Function which 
        ///     can be called by InvokeUiFunction. FDT can have several DTMs but only one FunctionItem
        ///     is returned for each DTM. One DTM can have several UI Functions identified by diffrent 
        ///     FunctionIds. FunctionIds are unique within a DTM or can be used as a GUID with the DtmFunction.
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique device tag (device address).</param>
        /// <param name="functionId">The functionId to use to identify which FunctionItem to return.</param>
        /// <returns></returns>
        /// <exception cref="ApplicationErrorException">ApplicationErrorException.</exception>
        public FunctionItem GetFunctionItem(string uniqueDeviceTag, int functionId)
        {
            FunctionItem functionItem = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "GetFunctionItem");
                // The service exposes a separately named operation for lookup by function id,
                // because this overload and the invokeId overload share one client-side name.
                functionItem = GetServiceReference().GetFunctionItemByFunctionId(uniqueDeviceTag, functionId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultEx)
            {
                FireError(String.Empty, faultEx.Detail.Error);
                throw;
            }
            catch (Exception genEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", genEx.GetType().Name, genEx.Source, genEx.TargetSite, genEx.Message), CLASS_NAME, "GetFunctionItem");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "GetFunctionItem");
            }
            return functionItem;
        }

        /// <summary>
        ///     Returns the information about the functions available for the device.
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique device tag (device address).</param>
        /// <param name="isGetFromMemory"></param>
        /// <returns></returns>
        /// <exception cref="ApplicationErrorException">ApplicationErrorException.</exception>
        public FunctionInfo GetFunctions(string uniqueDeviceTag, bool isGetFromMemory = true)
        {
            FunctionInfo functionInfo = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "GetFunctions");
                // isGetFromMemory defaults to true and is passed to the server unchanged.
                functionInfo = GetServiceReference().GetFunctions(uniqueDeviceTag, isGetFromMemory);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultEx)
            {
                FireError(String.Empty, faultEx.Detail.Error);
                throw;
            }
            catch (Exception genEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", genEx.GetType().Name, genEx.Source, genEx.TargetSite, genEx.Message), CLASS_NAME, "GetFunctions");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "GetFunctions");
            }
            return functionInfo;
        }

        /// <summary>
        ///     This method gets a summary of parameter using the ParameterSummary derived from FieldSummary defined by the DTM.
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique device tag (device address).</param>
        /// <param name="invokeId">The unique InvokeId that was returned when executing the UIFunction.</param>
        /// <returns></returns>
        /// <exception cref="ApplicationErrorException">ApplicationErrorException.</exception>
        public FAStatusItem GetParameterSummaryStatusItem(string uniqueDeviceTag, Guid invokeId)
        {
            FAStatusItem parameterSummaryItem = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "GetParameterSummaryStatusItem");
                parameterSummaryItem = GetServiceReference().GetParameterSummaryStatusItem(uniqueDeviceTag, invokeId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultEx)
            {
                FireError(String.Empty, faultEx.Detail.Error);
                throw;
            }
            catch (Exception genEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", genEx.GetType().Name, genEx.Source, genEx.TargetSite, genEx.Message), CLASS_NAME, "GetParameterSummaryStatusItem");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "GetParameterSummaryStatusItem");
            }
            return parameterSummaryItem;
        }

        /// <summary>
        ///     This method returns the service mode icon of the selected device.
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique device tag (device address).</param>
        /// <param name="invokeId">The unique InvokeId that was returned when executing the UIFunction.</param>
        /// <exception cref="ApplicationErrorException">ApplicationErrorException.</exception>
        public FAStatusItem GetServiceModeStatusItem(string uniqueDeviceTag, Guid invokeId)
        {
            FAStatusItem serviceModeSummaryItem = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "GetServiceModeStatusItem");
                serviceModeSummaryItem = GetServiceReference().GetServiceModeStatusItem(uniqueDeviceTag, invokeId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultEx)
            {
                FireError(String.Empty, faultEx.Detail.Error);
                throw;
            }
            catch (Exception genEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", genEx.GetType().Name, genEx.Source, genEx.TargetSite, genEx.Message), CLASS_NAME, "GetServiceModeStatusItem");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "GetServiceModeStatusItem");
            }
            return serviceModeSummaryItem;
        }

        /// <summary>
        ///     Returns the default FunctionItem of the specified DTM.
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique device tag (device address).</param>
        /// <param name="isCommunicationSet">
        ///     true: To create the default function item and set the communication parameters. Online Parameters are also added to the image.
        ///     false: To create the default function item without setting the communication parameters
        ///     and adding the Online parameters. GetFunctions() and IsConfigChanged() method in Online device DTMs uses this option to check the device connection.
        /// </param>
        /// <param name="flag"></param>
        /// <returns></returns>
        /// <exception cref="ApplicationErrorException">ApplicationErrorException.</exception>
        public FunctionItem GetDefaultFunctionItem(string uniqueDeviceTag, bool isCommunicationSet, bool flag = false)
        {
            FunctionItem functionItem = null;
            try
            {
                // Trace and error entries for this method are logged under the name
                // "LaunchDtmUiFunction", so log searches must use that name.
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "LaunchDtmUiFunction");
                functionItem = GetServiceReference().GetDefaultFunctionItem(uniqueDeviceTag, isCommunicationSet, flag);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultEx)
            {
                FireError(String.Empty, faultEx.Detail.Error);
                throw;
            }
            catch (Exception genEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", genEx.GetType().Name, genEx.Source, genEx.TargetSite, genEx.Message), CLASS_NAME, "LaunchDtmUiFunction");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "LaunchDtmUiFunction");
            }
            return functionItem;
        }

        /// <summary>
        ///     Called by the UI shell to indicate that the UI Function was successfully loaded 
        ///     and that the DTM has access to all relevant resources such as current focus, etc.
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique device tag (device address).</param>
        /// <param name="invokeId">The unique InvokeId that was returned when InvokeUiFunction was called to execute the UIFunction.</param>
        /// <exception cref="ApplicationErrorException">ApplicationErrorException.</exception>
        public void OnControlLoaded(string uniqueDeviceTag, Guid invokeId)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function started"), CLASS_NAME, "OnControlLoaded");
                GetServiceReference().OnControlLoaded(uniqueDeviceTag, invokeId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultEx)
            {
                FireError(String.Empty, faultEx.Detail.Error);
                throw;
            }
            catch (Exception genEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", genEx.GetType().Name, genEx.Source, genEx.TargetSite, genEx.Message), CLASS_NAME, "OnControlLoaded");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ended"), CLASS_NAME, "OnControlLoaded");
            }
        }
        #endregion
    }
}

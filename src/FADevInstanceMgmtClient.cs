/*
 * Client side of a duplex WCF service that manages device instances, each keyed by a unique device
 * tag. It starts check-and-prepare, load, reload, unload, connect and disconnect operations
 * asynchronously, runs two lookups and two instance-info calls as blocking requests, and turns
 * replies and service-initiated callbacks into .NET events. Every operation gets the proxy through
 * GetServiceReference, which calls InitializeService. InitializeService rebuilds the channel from
 * a per-endpoint cached DuplexChannelFactory and sends Initialize with the session id whenever the
 * proxy is missing or not open. Each asynchronous call passes the device tag as its async state,
 * so the matching completion method can raise its event with the tag, a success flag and an
 * FAOperationStatusInfo. Service faults go to FireError, and several paths also raise the
 * operation's event with a FAILED status.
 */
using System;
using System.Threading;
using FA.CommonUtil;
using FA.DataTypes;
using FAService.FaultContracts;
using FAService.Interfaces;
using Fdt.Dtm;
using Logging;
using System.ServiceModel;
using System.Reflection;
using FA.FdtFacilitation;


namespace FA.ServiceClients
{
    /// <summary>
    /// Callback operations on this object may run concurrently on WCF threads and are not
    /// marshalled to a SynchronizationContext. Anything this class does directly inside a callback,
    /// such as invoking SetCommunicationCompletedEvent, therefore runs on that WCF thread.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FADevInstanceMgmtClient : FAServiceClient, IDtmLifeCycle, IDtmConnectionManagement, FAService.IFADevInstanceMgmtCallback
    {
        /// <summary>
        /// Full type name passed as the source-class argument to every Logger call in this class.
        /// </summary>
        private readonly string CLASS_NAME = typeof(FADevInstanceMgmtClient).FullName;

        /// <summary>
        /// Does no work beyond the base constructor and opens no channel. The proxy is built later,
        /// by InitializeService, on the first service call made through GetServiceReference.
        /// </summary>
        public FADevInstanceMgmtClient(Guid sessionId, 
            IFAGeneralServerEventsDispatcher serverEventsDispatcher, SynchronizationContext syncContext)
            : base(sessionId, serverEventsDispatcher, syncContext)
        {
        }

        /// <summary>
        /// Gets the Name of the Service. The value of this property is used to lookup service configuration 
        /// in the config file.
        /// </summary>
        /// <returns>String: Name of service</returns>
        protected override string GetServiceName()
        {
            return "FADevInstanceMgmt";
        }

        /// <summary>
        /// Creates a binding factory based on the binding type.
        /// Client should create only one instance of a factory for each endpoint address that they intend to communicate with.
        /// </summary>
        protected override object CreateBindingFactory(string endPointAddress, System.ServiceModel.Channels.Binding binding)
        {
            // The cache is keyed only by endpoint address, so every client instance talking to the
            // same address shares one factory. The cast requires any cached entry for that address
            // to be a DuplexChannelFactory of IFADevInstanceMgmt.
            DuplexChannelFactory<FAService.IFADevInstanceMgmt> tcpFactory = (DuplexChannelFactory<FAService.IFADevInstanceMgmt>)WCFConfigHelper.GetChannelFactory(endPointAddress);

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionStartMessage), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // Only a client that finds no cached factory builds one; later clients for the
                // same address take the registered instance from the lookup above.
                if (tcpFactory == null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Instantiating duplex channel factory for IFADevInstanceMgmt; remoteHostAddress: {0}", endPointAddress),
                        CLASS_NAME, "CreateTcpFactory");
                    // The factory gets this instance as its callback object. CreateChannel below
                    // passes an explicit InstanceContext, and that context decides where callbacks
                    // for each channel are delivered.
                    tcpFactory = new DuplexChannelFactory<FAService.IFADevInstanceMgmt>(this, binding, endPointAddress);
                    // Cache the factory object for further use by other instances of client proxy.
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, tcpFactory);
                }
            }
            catch (ArgumentNullException ex)
            {
                // Both handlers log the same message and rethrow the original exception unchanged.
                // The entries are labelled CreateTcpFactory rather than with this method's own
                // name.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "CreateTcpFactory");
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "CreateTcpFactory");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionEndMessage), CLASS_NAME, "CreateTcpFactory");
            }
            return tcpFactory;
        }
        /// <summary>
        /// Creates an instance of the proxy for FADevInstanceMgmt Service.
        /// Client should create only one instance of proxy for a service type per each instance of the application.
        /// </summary>
        protected override object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            FAService.IFADevInstanceMgmt tcpProxy = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionStartMessage), 
                    CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);

                // The as-cast yields null for any object that is not this factory type. The call
                // then throws NullReferenceException, which the general handler below logs and
                // rethrows.
                tcpProxy = (tcpFactory as DuplexChannelFactory<FAService.IFADevInstanceMgmt>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionEndMessage), 
                    CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            return tcpProxy;
        }
        /// <summary>
        /// Makes sure mTcpProxy is an open channel that has been initialized for this session. It
        /// is called on every service operation through GetServiceReference.
        /// </summary>
        protected override void InitializeService()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionStartMessage), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);

                // The proxy is rebuilt when it doesn't exist yet or its channel is in any state
                // other than Opened, for example Faulted after a communication error, or Closed.
                // An Opened proxy is reused without contacting the service.
                if (mTcpProxy == null || (mTcpProxy as ICommunicationObject).State != CommunicationState.Opened)
                {
                    // A new InstanceContext wrapping this client makes this object the callback
                    // target on the rebuilt channel. The Initialize call below goes through
                    // mTcpProxy, so this step must leave mTcpProxy set.
                    CreateBindingProxy(new InstanceContext(this));
                    // Initialize is sent with mSessionId on every newly built channel, before
                    // GetServiceReference hands that channel to any other operation.
                    Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Initializing IFADevInstanceMgmt with sessinId = {0}", mSessionId),
                        this.CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    (mTcpProxy as FAService.IFADevInstanceMgmt).Initialize(mSessionId);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // Failures from building, opening or initializing the channel are logged here and
                // rethrown. GetServiceReference logs them again, so one failure produces two error
                // entries.
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionEndMessage), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Every service call obtains its proxy here. Each call therefore first runs the
        /// channel-state check in InitializeService and may rebuild and reinitialize the channel.
        /// Any failure during that is logged a second time here and rethrown to the operation.
        /// </summary>
        private FAService.IFADevInstanceMgmt GetServiceReference()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionStartMessage), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                InitializeService();
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionEndMessage), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            // Returns the proxy as the service contract type; callers call methods on the result
            // straight away.
            return mTcpProxy as FAService.IFADevInstanceMgmt;
        }

        #region FAService.Interfaces.IFADevInstanceMgmt Members

        // Public Events
        public event FunctionCompletedHandler DtmLoadedEvent;
        /// <summary>
        /// DtmReLoadedEvent, DtmLoadedEvent above, DtmUnLoadedEvent and
        /// CheckAndPrepareLoadCompletedEvent are raised through FireNotification with three
        /// arguments. These are the device tag, a success flag, and an FAOperationStatusInfo whose
        /// error is null on success.
        /// </summary>
        public event FunctionCompletedHandler DtmReLoadedEvent;
        public event FunctionCompletedHandler DtmUnLoadedEvent;
        public event FunctionCompletedHandler CheckAndPrepareLoadCompletedEvent;
        /// <summary>
        /// Raised from the service callback OnPresentationStateChanged with the tag and
        /// OnlineState, only when the notification's session matches this client's session.
        /// </summary>
        public event PresentationStateChangedHandler PresentationStateChangedEvent;
        /// <summary>
        /// Raised from OnCommunicationInProgress with the tag and the isCommunicating flag, after
        /// the same session check.
        /// </summary>
        public event CommunicationInProgressHandler CommunicationInProgressEvent;
        /// <summary>
        /// Invoked directly rather than through FireNotification. Its bool return value decides
        /// whether OnSetCommunicationLink passes the error on to FireError.
        /// </summary>
        public event CommunicationCompleted SetCommunicationCompletedEvent;
        /// <summary>
        /// Invoked directly by OnUnsetCommunicationLink on every completion; its return value is
        /// ignored.
        /// </summary>
        public event CommunicationCompleted UnsetCommunicationCompletedEvent;
        /// <summary>
        /// Raised from OnCommunicationLinkStatusChanged with the tag and whether the link is now
        /// set.
        /// </summary>
        public event CommunicationSetHandler CommunicationSetEvent;
        // Public methods
        
        public void CheckAndPrepareLoad(string uniqueDeviceTag, string deviceDisplayLabel,
            FADevicePathInfo devicePathInfo, FADeviceTypeInfo typeInfo, FADtmInfo dtmInfo,
            FAInstanceConfig instanceConfig, FAInstanceDataInfo instanceDataInfo)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Network,
                    string.Format(BeginFunctionStartMessage + " - SessionID: {0} - UDT: {1}", 
                    this.mSessionId.ToString(), uniqueDeviceTag), this.CLASS_NAME, "CheckAndPrepareLoad");

                #region IFADevInstanceMgmt Service Interface

                // Begin returns without waiting for the service. The tag travels as async state,
                // so OnCheckAndPrepareLoadCompleted can name the device in its event without any
                // per-call bookkeeping in this class.
                GetServiceReference().BeginCheckAndPrepareLoad(mSessionId, uniqueDeviceTag, deviceDisplayLabel,
                    devicePathInfo, typeInfo, dtmInfo, instanceConfig, instanceDataInfo,
                    new AsyncCallback(OnCheckAndPrepareLoadCompleted), uniqueDeviceTag);

                #endregion
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "CheckAndPrepareLoad");

                // A fault raised while starting the call is reported on
                // CheckAndPrepareLoadCompletedEvent, as the completion callback reports it.
                FireError(uniqueDeviceTag, ex.Detail.Error);
                FireNotification(CheckAndPrepareLoadCompletedEvent, new object[] { uniqueDeviceTag, false, new FAOperationStatusInfo(OperationStatus.FAILED, ex.Detail.Error) });
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "CheckAndPrepareLoad");
                // Non-fault errors while starting, such as a failure to rebuild the channel in
                // GetServiceReference, are rethrown to the caller. No completion event is raised
                // for them.
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(BeginFunctionEndMessage + " - SessionID: {0} - UDT: {1}",
                    this.mSessionId.ToString(), uniqueDeviceTag), this.CLASS_NAME, "CheckAndPrepareLoad");
            }
        }

        /// <summary>
        /// Runs on a WCF thread, so every exception is caught here; any other exception is logged
        /// and raises the completion event with a FAILED status as well.
        /// </summary>
        private void OnCheckAndPrepareLoadCompleted(IAsyncResult asyncResult)
        {
            Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(EndFunctionStartMessage),
                this.CLASS_NAME, "OnCheckAndPrepareLoadCompleted");
            // Recovers the tag given to BeginCheckAndPrepareLoad. The as-cast yields null, not an
            // exception, if the state is not a string.
            string uniqueDeviceTag = asyncResult.AsyncState as string;

            try
            {
                #region IFADevInstanceMgmt Service Interface

                // End rethrows, on this thread, any fault or error from the operation. It is
                // reached through GetServiceReference, so the channel-state check and a possible
                // rebuild run before End is called.
                GetServiceReference().EndCheckAndPrepareLoad(asyncResult);
                FireNotification(CheckAndPrepareLoadCompletedEvent, new object[] { uniqueDeviceTag, true, new FAOperationStatusInfo(OperationStatus.SUCCEEDED, null) });

                #endregion
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Check and prepare failed : {0}", ex.Message),
                    this.CLASS_NAME, "OnCheckAndPrepareLoadCompleted");
                // Only service faults are sent to FireError. The generic handler below raises the
                // event but does not call FireError.
                FireError(uniqueDeviceTag, ex.Detail.Error);

                FireNotification(CheckAndPrepareLoadCompletedEvent, new object[] { uniqueDeviceTag, false, new FAOperationStatusInfo(OperationStatus.FAILED, ex.Detail.Error) });
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Check and prepare failed : {0}", ex.Message),
                    this.CLASS_NAME, "OnCheckAndPrepareLoadCompleted");
                // Non-fault exceptions are wrapped as a COMMUNICATION error with INFORMATION
                // criticality. The wrapper carries the exception message and stack trace, with an
                // empty string in the fourth argument.
                ErrorInfo error = new ErrorInfo(ErrorType.COMMUNICATION, "Check and prepare failed", ex.Message, "", ex.StackTrace, ErrorCriticality.INFORMATION);
                FireNotification(CheckAndPrepareLoadCompletedEvent, new object[] { uniqueDeviceTag, false, new FAOperationStatusInfo(OperationStatus.FAILED, error) });
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(EndFunctionEndMessage),
                    this.CLASS_NAME, "OnCheckAndPrepareLoadCompleted");
            }
        }


        /// <summary>
        /// The outcome is reported through DtmLoadedEvent, either from OnLoadSequenceCompleted or,
        /// when the service rejects the start with a fault, from the handler below.
        /// </summary>
        public void Load(string uniqueDeviceTag)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Network,
                    string.Format(BeginFunctionStartMessage + " - SessionID: {0} - UDT: {1}", 
                    this.mSessionId.ToString(), uniqueDeviceTag), this.CLASS_NAME, "Load");

                #region IFADevInstanceMgmt Service Interface

                // Each call starts a separate service operation. Nothing here tracks loads in
                // flight, so a second Load for the same tag before the first completes results in
                // two DtmLoadedEvent notifications.
                GetServiceReference().BeginLoadInstance(mSessionId, uniqueDeviceTag,
                    new AsyncCallback(OnLoadSequenceCompleted), uniqueDeviceTag);

                #endregion
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "Load");
                FireError(uniqueDeviceTag, ex.Detail.Error);

                // Failure to start the load is reported with the same arguments as the completion
                // path.
                FireNotification(DtmLoadedEvent, new object[] { uniqueDeviceTag, false, new FAOperationStatusInfo(OperationStatus.FAILED, ex.Detail.Error) });
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "Load");
                // As in CheckAndPrepareLoad, errors other than service faults propagate to the
                // caller and raise no event.
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(BeginFunctionEndMessage),
                    this.CLASS_NAME, "Load");
            }
        }

        private void OnLoadSequenceCompleted(IAsyncResult asyncResult)
        {
            Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(EndFunctionStartMessage),
                this.CLASS_NAME, "OnLoadSequenceCompleted");
            // The tag is the one passed as state to BeginLoadInstance.
            string uniqueDeviceTag = asyncResult.AsyncState as string;

            try
            {
                #region IFADevInstanceMgmt Service Interface

                // A successful End means the service finished the load. The event then carries
                // true and a SUCCEEDED status with no error.
                GetServiceReference().EndLoadInstance(asyncResult);
                FireNotification(DtmLoadedEvent, new object[] { uniqueDeviceTag, true, new FAOperationStatusInfo(OperationStatus.SUCCEEDED, null) });

                #endregion
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Failed to load DTM : {0}", ex.Message),
                    this.CLASS_NAME, "OnLoadSequenceCompleted");
                // FireError is called before the FAILED event is fired, for the same tag and with
                // the same ErrorInfo.
                FireError(uniqueDeviceTag, ex.Detail.Error);

                FireNotification(DtmLoadedEvent, new object[] { uniqueDeviceTag, false, new FAOperationStatusInfo(OperationStatus.FAILED, ex.Detail.Error) });
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Failed to load DTM : {0}", ex.Message),
                    this.CLASS_NAME, "OnLoadSequenceCompleted");
                // Wrapped the same way as in the check-and-prepare completion, with a
                // load-specific summary text.
                ErrorInfo error = new ErrorInfo(ErrorType.COMMUNICATION, "Failed to load DTM", ex.Message, "", ex.StackTrace, ErrorCriticality.INFORMATION);
                FireNotification(DtmLoadedEvent, new object[] { uniqueDeviceTag, false, new FAOperationStatusInfo(OperationStatus.FAILED, error) });
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(EndFunctionEndMessage),
                    this.CLASS_NAME, "OnLoadSequenceCompleted");
            }
        }

        /// <summary>
        /// Passes new instance data and DTM info along with the tag. The result is reported through
        /// DtmReLoadedEvent by OnReloadSequenceCompleted or by the fault handler below.
        /// </summary>
        public void Reload(string uniqueDeviceTag, FAInstanceDataInfo instanceDataInfo, FADtmInfo dtmInfo)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Network,
                    string.Format(BeginFunctionStartMessage + " - SessionID: {0} - UDT: {1}", 
                    this.mSessionId.ToString(), uniqueDeviceTag), this.CLASS_NAME, "Reload");

                #region IFADevInstanceMgmt Service Interface

                GetServiceReference().BeginReloadInstance(mSessionId, uniqueDeviceTag, instanceDataInfo,
                    dtmInfo, new AsyncCallback(OnReloadSequenceCompleted), uniqueDeviceTag);

                #endregion
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "Reload");
                FireError(uniqueDeviceTag, ex.Detail.Error);

                // Sent with the same three arguments as the completion path.
                FireNotification(DtmReLoadedEvent, new object[] { uniqueDeviceTag, false, new FAOperationStatusInfo(OperationStatus.FAILED, ex.Detail.Error) });
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "Reload");
                // Non-fault start errors reach the caller with no DtmReLoadedEvent.
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(BeginFunctionEndMessage + " - SessionID: {0} - UDT: {1}",
                    this.mSessionId.ToString(), uniqueDeviceTag), this.CLASS_NAME, "Reload");
            }
        }

        private void OnReloadSequenceCompleted(IAsyncResult asyncResult)
        {
            // Recovered before the try, so the tag is available to every handler below.
            string uniqueDeviceTag = asyncResult.AsyncState as string;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(EndFunctionStartMessage),
                    this.CLASS_NAME, "OnReloadSequenceCompleted");
                #region IFADevInstanceMgmt Service Interface

                // Success means the service accepted the new instance data. The event reports true
                // with a SUCCEEDED status.
                GetServiceReference().EndReloadInstance(asyncResult);
                FireNotification(DtmReLoadedEvent, new object[] { uniqueDeviceTag, true, new FAOperationStatusInfo(OperationStatus.SUCCEEDED, null) });

                #endregion
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnReloadSequenceCompleted");
                FireError(uniqueDeviceTag, ex.Detail.Error);

                FireNotification(DtmReLoadedEvent, new object[] { uniqueDeviceTag, false, new FAOperationStatusInfo(OperationStatus.FAILED, ex.Detail.Error) });
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnReloadSequenceCompleted");
                // Non-fault exceptions become a COMMUNICATION error with INFORMATION criticality,
                // carrying the exception message and stack trace.
                ErrorInfo error = new ErrorInfo(ErrorType.COMMUNICATION, "Failed to reload DTM", ex.Message, "", ex.StackTrace, ErrorCriticality.INFORMATION);
                FireNotification(DtmReLoadedEvent, new object[] { uniqueDeviceTag, false, new FAOperationStatusInfo(OperationStatus.FAILED, error) });
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(EndFunctionEndMessage),
                    this.CLASS_NAME, "OnReloadSequenceCompleted");
            }
        }


        public void Unload(string uniqueDeviceTag)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Network,
                    string.Format(BeginFunctionStartMessage + " - SessionID: {0} - UDT: {1}",
                    this.mSessionId.ToString(), uniqueDeviceTag), this.CLASS_NAME, "Unload");

                #region IFADevInstanceMgmt Service Interface

                // On success the outcome comes later through DtmUnLoadedEvent, raised by
                // OnUnloadSequenceCompleted.
                GetServiceReference().BeginUnloadInstance(mSessionId, uniqueDeviceTag, new AsyncCallback(OnUnloadSequenceCompleted), uniqueDeviceTag);

                #endregion
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // Unlike Load and Reload, a fault while starting the unload is sent to FireError
                // and rethrown to the caller. It is not logged and raises no DtmUnLoadedEvent.
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "Unload");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(BeginFunctionEndMessage + " - SessionID: {0} - UDT: {1}",
                    this.mSessionId.ToString(), uniqueDeviceTag), this.CLASS_NAME, "Unload");
            }
        }

        private void OnUnloadSequenceCompleted(IAsyncResult asyncResult)
        {
            string uniqueDeviceTag = asyncResult.AsyncState as string;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(EndFunctionStartMessage),
                    this.CLASS_NAME, "OnUnloadSequenceCompleted");
                #region IFADevInstanceMgmt Service Interface

                // A successful End raises DtmUnLoadedEvent with true and a SUCCEEDED status.
                GetServiceReference().EndUnloadInstance(asyncResult);
                FireNotification(DtmUnLoadedEvent, new object[] { uniqueDeviceTag, true, new FAOperationStatusInfo(OperationStatus.SUCCEEDED, null) });

                #endregion
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnUnloadSequenceCompleted");
                FireError(uniqueDeviceTag, ex.Detail.Error);

                FireNotification(DtmUnLoadedEvent, new object[] { uniqueDeviceTag, false, new FAOperationStatusInfo(OperationStatus.FAILED, ex.Detail.Error) });
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnUnloadSequenceCompleted");
                // Non-fault completion errors are wrapped as COMMUNICATION errors with INFORMATION
                // criticality and raise only the event, with no FireError.
                ErrorInfo error = new ErrorInfo(ErrorType.COMMUNICATION, "Failed to unload DTM", ex.Message, "", ex.StackTrace, ErrorCriticality.INFORMATION);
                FireNotification(DtmUnLoadedEvent, new object[] { uniqueDeviceTag, false, new FAOperationStatusInfo(OperationStatus.FAILED, error) });
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(EndFunctionEndMessage),
                    this.CLASS_NAME, "OnUnloadSequenceCompleted");
            }
        }

        public Fdt.Dtm.TypeInfo GetTypeInfo(string uniqueDeviceTag)
        {
            Fdt.Dtm.TypeInfo typeInfo = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug,
                    string.Format(FunctionStartMessage + " - UDT: {0}", uniqueDeviceTag), this.CLASS_NAME, "GetTypeInfo");

                #region IFADevInstanceMgmt Service Interface

                // A plain request/reply call: the calling thread waits for the service, and the
                // result is returned as received.
                typeInfo = GetServiceReference().GetTypeInfo(mSessionId, uniqueDeviceTag);

                #endregion
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // Faults are both sent to FireError and rethrown, so callers get the error
                // notification and must also handle the exception.
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "GetTypeInfo");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionEndMessage + " - UDT: {0}", uniqueDeviceTag),
                    this.CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return typeInfo;
        }

        public DtmContextInfo GetDtmContextInfo(string uniqueDeviceTag, FADeviceTypeInfo typeInfo)
        {
            DtmContextInfo dtmContextInfo = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug,
                    string.Format(FunctionStartMessage + " - UDT: {0}", uniqueDeviceTag), this.CLASS_NAME, "GetDtmContextInfo");

                #region IFADevInstanceMgmt Service Interface

                // Begin with no callback or state, followed at once by End, makes this a blocking
                // call. End waits on the calling thread until the reply arrives.
                IAsyncResult result = GetServiceReference().BeginGetDtmContextInfo(mSessionId, uniqueDeviceTag,
                    typeInfo, null, null);
                // GetServiceReference is called again here, so the channel-state check runs a
                // second time between Begin and End.
                dtmContextInfo = GetServiceReference().EndGetDtmContextInfo(result);

                #endregion
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // As in GetTypeInfo, a fault is reported through FireError and then rethrown to
                // the caller.
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "GetDtmContextInfo");
                throw;
            }
            finally
            {

                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionEndMessage + " - UDT: {0}", uniqueDeviceTag),
                    this.CLASS_NAME, "GetDtmContextInfo");
            }
            return dtmContextInfo;
        }

        public void AddBLInstanceInfo(BLInstanceInfo instanceInfo)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(FunctionStartMessage + " - SessionID: {0}", 
                    this.mSessionId.ToString()), this.CLASS_NAME, "AddBLInstanceInfo");
                // A blocking call with no FireError path: service faults are logged and rethrown
                // like any other exception.
                GetServiceReference().AddBLInstanceInfo(mSessionId, instanceInfo);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.CLASS_NAME, "AddBLInstanceInfo");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(FunctionEndMessage + " - SessionID: {0}", 
                    this.mSessionId.ToString()), this.CLASS_NAME, "AddBLInstanceInfo");
            }

        }

        public void RemoveBLInstanceInfo(string BLKey)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(FunctionStartMessage + " - SessionID: {0} - BLKey: {1}", 
                    this.mSessionId.ToString(), BLKey), this.CLASS_NAME, "RemoveBLInstanceInfo");
                // Same error handling as AddBLInstanceInfo. The key appears in the start and end
                // log lines but not in the error entry.
                GetServiceReference().RemoveBLInstanceInfo(mSessionId, BLKey);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.CLASS_NAME, "RemoveBLInstanceInfo");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(FunctionEndMessage + " - SessionID: {0} - BLKey: {1}", 
                    this.mSessionId.ToString(), BLKey), this.CLASS_NAME, "RemoveBLInstanceInfo");
            }
        }

        #endregion

        #region FAService.Interfaces.IFADevInstanceMgmtCallback Members

        /// <summary>
        /// Called by the service over the callback channel. Notifications whose session id does not
        /// pass IsEqualSession for this client are dropped without raising an event.
        /// </summary>
        public void OnPresentationStateChanged(Guid sessionId, string uniqueDeviceTag, OnlineState onlineState)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug,
                    string.Format(FunctionStartMessage + " - UDT: {0}", uniqueDeviceTag), this.CLASS_NAME, "OnPresentationStateChanged");

                if (IsEqualSession(sessionId))
                {
                    FireNotification(PresentationStateChangedEvent, new object[] { uniqueDeviceTag, onlineState });
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including those from event subscribers, are logged and not rethrown,
                // so they do not propagate out of the callback dispatch.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnPresentationStateChanged");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionEndMessage + " - UDT: {0}", uniqueDeviceTag),
                    this.CLASS_NAME, "OnPresentationStateChanged");
            }
        }

        public void OnCommunicationInProgress(Guid sessionId, string uniqueDeviceTag, bool isCommunicating)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionStartMessage + " - UDT: {0}", uniqueDeviceTag),
                    this.CLASS_NAME, "OnCommunicationInProgress");

                // Same session filter as OnPresentationStateChanged. Only matching notifications
                // raise CommunicationInProgressEvent.
                if (IsEqualSession(sessionId))
                {
                    FireNotification(CommunicationInProgressEvent, new object[] { uniqueDeviceTag, isCommunicating });
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here as well.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnCommunicationInProgress");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionEndMessage + " - UDT: {0}", uniqueDeviceTag),
                    this.CLASS_NAME, "OnCommunicationInProgress");
            }
        }


        public void SetCommunicationLink(string uniqueDeviceTag)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, 
                    string.Format(BeginFunctionStartMessage + " - SessionID: {0} - UDT: {1}", mSessionId.ToString(), uniqueDeviceTag),
                    this.CLASS_NAME, "SetCommunicationLink");
                // The outcome is delivered to SetCommunicationCompletedEvent by
                // OnSetCommunicationLink; this method returns before the connect finishes.
                GetServiceReference().BeginConnect(mSessionId, uniqueDeviceTag, new AsyncCallback(OnSetCommunicationLink), uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // A fault while starting the connect goes to FireError and is rethrown. It is not
                // logged and raises no completion event.
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "SetCommunicationLink");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, 
                    string.Format(BeginFunctionEndMessage + " - SessionID: {0} - UDT: {1}", mSessionId.ToString(), uniqueDeviceTag),
                    this.CLASS_NAME, "SetCommunicationLink");
            }
        }

        private void OnSetCommunicationLink(IAsyncResult asyncResult)
        {
            FAOperationStatusInfo result = new FAOperationStatusInfo();
            // The tag comes from AsyncState.ToString() here instead of an as-cast; it is the
            // string passed as state to BeginConnect.
            string uniqueDeviceTag = asyncResult.AsyncState.ToString();
            // Stays false unless a SetCommunicationCompletedEvent handler returns true. With no
            // subscribers, a failure is only logged.
            bool fireError = false;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(EndFunctionStartMessage),
                    this.CLASS_NAME, "OnSetCommunicationLink");
                // On success, result keeps the value from FAOperationStatusInfo's parameterless
                // constructor, which is what the event then receives.
                GetServiceReference().EndConnect(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnSetCommunicationLink");
                // The fault is not sent to FireError here. The subscriber decides through its
                // return value whether it is reported.
                result = new FAOperationStatusInfo(OperationStatus.FAILED, ex.Detail.Error);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnSetCommunicationLink");

                ErrorInfo error = new ErrorInfo(ErrorType.COMMUNICATION, string.Format("Set Communication Failed"),
                    ex.Message, string.Format(""), ex.StackTrace, ErrorCriticality.INFORMATION);

                result= new FAOperationStatusInfo(OperationStatus.FAILED, error);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(EndFunctionEndMessage),
                    this.CLASS_NAME, "OnSetCommunicationLink");
            }
            // The handler runs on the WCF callback thread after the try/finally, so an exception
            // it throws is not caught or logged here. With several subscribers, the delegate
            // returns the value of the last one invoked.
            if (SetCommunicationCompletedEvent != null)
                fireError = SetCommunicationCompletedEvent(uniqueDeviceTag, result);
            // Example: a fault leaves result FAILED with the fault's ErrorInfo, and a handler
            // returning true passes that ErrorInfo to FireError. After a success, FireError gets
            // whatever Error the parameterless FAOperationStatusInfo holds.
            if (fireError) FireError(uniqueDeviceTag, result.Error);
        }

        public void UnsetCommunicationLink(string uniqueDeviceTag)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Network,
                    string.Format(BeginFunctionStartMessage + "  - SessionID: {0} - UDT: {1}", this.mSessionId.ToString(), uniqueDeviceTag), 
                    this.CLASS_NAME, "UnsetCommunicationLink");
                // The outcome reaches UnsetCommunicationCompletedEvent through
                // OnUnsetCommunicationLink.
                GetServiceReference().BeginDisconnect(mSessionId, uniqueDeviceTag, new AsyncCallback(OnUnsetCommunicationLink), uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // As in SetCommunicationLink, a fault while starting the disconnect goes to
                // FireError and is rethrown, with no completion event.
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, 
                    string.Format(BeginFunctionEndMessage + "  - SessionID: {0} - UDT: {1}", this.mSessionId.ToString(), uniqueDeviceTag),
                    this.CLASS_NAME, "UnsetCommunicationLink");
            }
        }

        private void OnUnsetCommunicationLink(IAsyncResult asyncResult)
        {
            FAOperationStatusInfo result =new FAOperationStatusInfo();
            string uniqueDeviceTag = asyncResult.AsyncState.ToString(); 
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(EndFunctionStartMessage),
                    this.CLASS_NAME, "OnUnsetCommunicationLink");
                GetServiceReference().EndDisconnect(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // Unlike OnSetCommunicationLink, a fault goes to FireError straight away, whatever
                // the event subscribers return, and is not logged.
                FireError(uniqueDeviceTag, ex.Detail.Error);

                result = new FAOperationStatusInfo(OperationStatus.FAILED, ex.Detail.Error);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnUnsetCommunicationLink");

                // Non-fault errors are logged and wrapped as a COMMUNICATION error with
                // INFORMATION criticality, without calling FireError.
                ErrorInfo error = new ErrorInfo(ErrorType.COMMUNICATION, string.Format("Unset Communication Failed"),
                    ex.Message, string.Format(""), ex.StackTrace, ErrorCriticality.INFORMATION);

                result = new FAOperationStatusInfo(OperationStatus.FAILED, error);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Network, string.Format(EndFunctionEndMessage),
                    this.CLASS_NAME, "OnUnsetCommunicationLink");
            }
            // Raised once per completion, whether it succeeded or failed, on the WCF callback
            // thread. On success, result is the parameterless-constructed value.
            if (UnsetCommunicationCompletedEvent != null)
                UnsetCommunicationCompletedEvent(uniqueDeviceTag, result);
        }

        #endregion

        #region FAService.Interfaces.IFADevInstanceMgmtCallback Members

        /// <summary>
        /// Called by the service when a device's communication link is set or cleared.
        /// </summary>
        public void OnCommunicationLinkStatusChanged(Guid sessionId, string uniqueDeviceTag, bool isCommunicationSet)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionStartMessage + " - UDT: {0} - IsCommunicationSet: {1}",
                    uniqueDeviceTag, isCommunicationSet), this.CLASS_NAME, "OnCommunicationLinkStatusChanged");

                // Notifications for other sessions are dropped. A matching one raises
                // CommunicationSetEvent with the tag and the new link state.
                if (IsEqualSession(sessionId))
                {
                    FireNotification(CommunicationSetEvent, new object[] { uniqueDeviceTag, isCommunicationSet});
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, like the other callback methods, so the exception does not
                // leave the callback dispatch.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format(FunctionExceptionMessage,
                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnCommunicationLinkStatusChanged");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format(FunctionEndMessage + " - UDT: {0} - IsCommunicationSet: {1}", uniqueDeviceTag,
                    isCommunicationSet), this.CLASS_NAME, "OnCommunicationLinkStatusChanged");
            }
        }

        #endregion
    }
}

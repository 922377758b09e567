/*
 * Client for a duplex WCF scan service. ScanRequest and StatusUpdateRequest start asynchronous
 * server calls and return at once. OnScanCompleted and OnStatusUpdateCompleted finish those calls
 * and raise ScanResponseReceived or StatusResponseReceived with the outcome. Each request first
 * goes through GetServiceReference, which runs InitializeService, so a missing or non-open proxy
 * is rebuilt and re-initialized with the session id before use. The proxy comes from a duplex
 * channel factory cached per endpoint address, with this client as the callback target, so the
 * server can also push OnProgress, which is passed on as ProgressCallbackReceived. A
 * ScanAsyncObject rides along as the async state of each begin call, so the completion handler can
 * tag its event with the project, transaction and device.
 */
using System;
using FA.CommonUtil;
using FA.DataTypes;
using FAService.DataContracts;
using FAService.FaultContracts;
using FAService.Interfaces;
using Logging;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;



namespace FA.ServiceClients
{
    /// <summary>
    /// WCF may dispatch server callbacks such as OnProgress on several threads at once. With
    /// UseSynchronizationContext off, they are not marshalled to the constructing thread's context,
    /// so ProgressCallbackReceived handlers run on whatever thread WCF uses.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FAScanServiceClient : FAServiceClient, IScanService, FAService.IFANetworkScanServiceCallback
    {
		#region DECLARATIONS

		/// <summary>
		/// Raised by OnScanCompleted when a scan finishes: with data and SUCCESSFUL on success, and
		/// with null data and ERROR or CANCELLED otherwise. A failure inside ScanRequest itself
		/// raises nothing and is reported only by its false return.
		/// </summary>
		public event ScanResponseEvent ScanResponseReceived;
        /// <summary>
        /// Raised from the finally block of OnStatusUpdateCompleted, so failed updates report too,
        /// carrying an empty list rather than null data.
        /// </summary>
        public event ScanResponseEvent StatusResponseReceived;
        /// <summary>
        /// Raised directly from the server's OnProgress callback, with the device tag and progress
        /// info passed through unchanged.
        /// </summary>
        public event ProgressCallbackHandler ProgressCallbackReceived;
        /// <summary>
        /// Source name for the log entries of the public and private members; the protected
        /// overrides log under the service interface name instead.
        /// </summary>
        private readonly string CLASS_NAME = typeof(FAScanServiceClient).FullName;

		#endregion //DECLARATIONS.

		#region ICTOR

		/// <summary>
		/// Adds no state of its own: the session id, dispatcher and synchronization context all go
		/// to the base class.
		/// </summary>
		public FAScanServiceClient(Guid sessionId, IFAGeneralServerEventsDispatcher serverEventsDispatcher, SynchronizationContext syncContext)
            : base(sessionId, serverEventsDispatcher, syncContext)
        {

        }

		#endregion //ICTOR.

		#region PROTECTED METHODS

		/// <summary>
		/// Fixed service name handed to the base class through this override.
		/// </summary>
		protected override string GetServiceName()
        {
            return "FAScanService";
        }

        /// <summary>
        /// Returns the duplex factory registered for endPointAddress in WCFConfigHelper, or else
        /// creates one and registers it, so later proxies for the same address reuse it. Every
        /// exception is logged and rethrown.
        /// </summary>
        protected override object CreateBindingFactory(string endPointAddress, Binding binding)
        {
            DuplexChannelFactory<FAService.IFANetworkScanService> tcpChannelFactory = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Function STARTED"), "IFANetworkScanService", "CreateTcpFactory()");

                // The as cast yields null both when nothing is registered and when the registered
                // factory is of another type; in either case a new factory is created below.
                tcpChannelFactory = WCFConfigHelper.GetChannelFactory(endPointAddress) as
                    DuplexChannelFactory<FAService.IFANetworkScanService>;

                if (tcpChannelFactory == null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Instantiating duplex channel factory for IFANetworkScanService; remoteHostAddress: {0}", endPointAddress), "IFANetworkScanService", "CreateTcpFactory()");

                    // Uses this client as the duplex callback object for the factory.
                    tcpChannelFactory = new DuplexChannelFactory<FAService.IFANetworkScanService>(this, binding, endPointAddress);

                    // Runs only after the constructor succeeds, so a failed creation leaves no
                    // entry for the address.
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, tcpChannelFactory);
                }
            }
            catch (ArgumentNullException argException)
            {
                // Both catch blocks log type, source, target site and message the same way, then
                // rethrow the original exception with its stack, so callers see the failure
                // unchanged.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", argException.GetType().Name,
                                                                                             argException.Source,
                                                                                            argException.TargetSite,
                                                                                            argException.Message), "IFANetworkScanService", "CreateTcpFactory()");
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                            ex.Source,
                                                                                           ex.TargetSite,
                                                                                           ex.Message), "IFANetworkScanService", "CreateTcpFactory()");

                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Function ENDED"), "IFANetworkScanService", "CreateTcpFactory()");
            }
            return tcpChannelFactory;
        }

        /// <summary>
        /// Opens a channel on the given factory with the supplied callback context. If tcpFactory
        /// is not a DuplexChannelFactory of the scan service, the as cast gives null and the call
        /// throws NullReferenceException, which the general catch logs and rethrows.
        /// </summary>
        protected override object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            FAService.IFANetworkScanService tcpChannel = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Function STARTED"), "IFANetworkScanService", "CreateChannel()");

                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Creating channel for IFANetworkScanService"), "IFANetworkScanService", "CreateChannel()");

                tcpChannel = (tcpFactory as DuplexChannelFactory<FAService.IFANetworkScanService>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException invalidOperationException)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", invalidOperationException.GetType().Name,
                                                                                              invalidOperationException.Source,
                                                                                             invalidOperationException.TargetSite,
                                                                                             invalidOperationException.Message), "IFANetworkScanService", "CreateChannel()");
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                            ex.Source,
                                                                                           ex.TargetSite,
                                                                                           ex.Message), "IFANetworkScanService", "CreateChannel()");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Function ENDED"), "IFANetworkScanService", "CreateChannel()");
            }
            return tcpChannel;
        }

        /// <summary>
        /// Builds and initializes the proxy only when there is none or it is in any state other
        /// than Opened (Created, Opening, Faulted, Closing or Closed), so a faulted channel is
        /// replaced on the next call. An open proxy is left untouched, and Initialize is not sent
        /// again.
        /// </summary>
        protected override void InitializeService()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Function STARTED"), "IFANetworkScanService", "InitializeService()");

                if (mTcpProxy == null || (mTcpProxy as ICommunicationObject).State != CommunicationState.Opened)
                {
                    // A fresh InstanceContext around this client becomes the callback context for
                    // the new channel. The next step casts mTcpProxy and calls it, so this call
                    // must leave mTcpProxy holding the scan service proxy.
                    CreateBindingProxy(new InstanceContext(this));

                    // Sends the session id on the new channel before the scan, status or cancel
                    // call that triggered the rebuild goes out.
                    Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Initializing IFANetworkScanService with sessinId = {0}", mSessionId), "IFANetworkScanService", "InitializeService()");

                    (mTcpProxy as FAService.IFANetworkScanService).Initialize(mSessionId);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                            ex.Source,
                                                                                           ex.TargetSite,
                                                                                           ex.Message), "IFANetworkScanService", "InitializeService()");

                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Function ENDED"), "IFANetworkScanService", "InitializeService()");
            }
        }

        #endregion //PROTECTED METHODS.

        /// <summary>
        /// Returns the scan service proxy after InitializeService has checked it, so every public
        /// call re-checks the channel state. A failure is logged both here and in
        /// InitializeService, then rethrown.
        /// </summary>
        private FAService.IFANetworkScanService GetServiceReference()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Function STARTED"), CLASS_NAME, "GetServiceReference");
                InitializeService();
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                          ex.Source,
                                                                                         ex.TargetSite,
                                                                                         ex.Message), CLASS_NAME, "GetServiceReference");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Function ENDED"), CLASS_NAME, "GetServiceReference");
            }
            return mTcpProxy as FAService.IFANetworkScanService;
        }

        #region IScanService Members

        /// <summary>
        /// Begins execution of the scan request.
        /// </summary>
        /// <returns>False, if there is an exception while making the call.</returns>
        public bool ScanRequest(Guid transactionId, Guid projectId, List<string> channelIds, string uniqueDeviceTag, bool showOnlyProjectDevices)
        {
            // Stays false unless BeginScan returns without throwing. True means only that the call
            // started; the outcome arrives later through OnScanCompleted and ScanResponseReceived.
            bool isRequestStarted = false;
            // The transaction id is stored as its default Guid string, hyphenated 8-4-4-4-12 hex
            // digits, and that string is the InvokeId listeners receive with the scan response.
            ScanAsyncObject scanObject = new ScanAsyncObject(projectId, transactionId.ToString(), uniqueDeviceTag);
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, string.Format("BeginFunction STARTED - SessionID: {0} - UDT: {1} - ProjectId: {2} - TransactionId: {3}", mSessionId.ToString(),
                                                                                                                uniqueDeviceTag,
                                                                                                                projectId,
                                                                                                                transactionId.ToString()), CLASS_NAME, "ScanRequest()");
                // GetServiceReference may rebuild and re-initialize the proxy first, so a failure
                // there lands in the catch blocks below just like a failure of BeginScan itself.
                GetServiceReference().BeginScan(mSessionId, transactionId, projectId, channelIds, uniqueDeviceTag, showOnlyProjectDevices, new AsyncCallback(OnScanCompleted), scanObject);
                isRequestStarted = true;
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // Begin-time failures are logged and turned into a false return; no
                // ScanResponseReceived event is raised for them.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                            ex.Source,
                                                                                           ex.TargetSite,
                                                                                           ex.Message), CLASS_NAME, "ScanRequest()");
                isRequestStarted = false;
                FAOperationStatusInfo statusInfo = new FAOperationStatusInfo(OperationStatus.ERROR, ex.Detail.Error);

            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                          ex.Source,
                                                                                         ex.TargetSite,
                                                                                         ex.Message), CLASS_NAME, "ScanRequest()");
                ErrorInfo errorInfo = new ErrorInfo(ErrorType.SystemInteralError, "Scan request Failed", ex.Message, "", ex.StackTrace
                    , ErrorCriticality.Low);
                FAOperationStatusInfo statusInfo = new FAOperationStatusInfo(OperationStatus.ERROR, errorInfo);
                isRequestStarted = false;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, string.Format("BeginFunction ENDED - SessionID: {0} - UDT: {1} - ProjectId: {2} - TransactionId: {3}", mSessionId.ToString(),
                                                                                                                uniqueDeviceTag,
                                                                                                                projectId,
                                                                                                                transactionId.ToString()), CLASS_NAME, "ScanRequest()");
            }
            return isRequestStarted;
        }
        
        /// <summary>
        /// Completion callback for BeginScan, run by WCF when the call finishes. It calls EndScan
        /// to collect the device list or the server's fault, then maps the outcome to SUCCESSFUL
        /// with data, ERROR with the fault's error, CANCELLED for a cancellation fault, or ERROR
        /// with a built ErrorInfo for anything else.
        /// </summary>
        void OnScanCompleted(IAsyncResult asyncResult)
        {
            Logger.LogInternalMessage(InternalLogCategory.BeginFunction, string.Format("EndFunction STARTED"), CLASS_NAME, "OnScanCompleted()");
            // If the state is not a ScanAsyncObject this is null, and every event below is
            // suppressed, though EndScan still runs.
            ScanAsyncObject scanAsyncObj = asyncResult.AsyncState as ScanAsyncObject;
            FAOperationStatusInfo statusInfo = null;

            try
            {
                // EndScan takes the same asyncResult WCF passed in and either returns the devices
                // or rethrows the server's fault here, on the callback thread.
                List<FADeviceScanInfo> scanData = GetServiceReference().EndScan(asyncResult);

                // With no listener the results are dropped, but the scan has still been ended.
                if (ScanResponseReceived != null && scanAsyncObj != null)
                {
                    statusInfo = new FAOperationStatusInfo(OperationStatus.SUCCESSFUL);
                    // Raised through FireNotification, which catches what a listener throws, so
                    // the catch blocks below never raise a second response for this scan.
                    FireNotification(ScanResponseReceived, scanAsyncObj.ProjectId, scanAsyncObj.UniqueDeviceTag, scanAsyncObj.InvokeId, scanData, statusInfo);
                }
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // The server's own ErrorInfo is forwarded as is. The two fault catches do not log,
                // unlike the general one below.
                if (ScanResponseReceived != null && scanAsyncObj != null)
                {
                    statusInfo = new FAOperationStatusInfo(OperationStatus.ERROR, ex.Detail.Error);
                    FireNotification(ScanResponseReceived, scanAsyncObj.ProjectId,scanAsyncObj.UniqueDeviceTag, scanAsyncObj.InvokeId, null, statusInfo);
                }
            }
            catch (FaultException<FAOperationCancelledFault>)
            {
                // A FAOperationCancelledFault is reported as CANCELLED, with no error info and
                // null data.
                if (ScanResponseReceived != null && scanAsyncObj != null)
                {
                    statusInfo = new FAOperationStatusInfo(OperationStatus.CANCELLED);
                    FireNotification(ScanResponseReceived, scanAsyncObj.ProjectId, scanAsyncObj.UniqueDeviceTag, scanAsyncObj.InvokeId, null, statusInfo);
                }
            }
            catch (Exception ex)
            {
                // Any other exception is logged and wrapped in an ErrorInfo of type
                // SystemInteralError with low criticality, carrying its message and stack trace.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                             ex.Source,
                                                                                            ex.TargetSite,
                                                                                            ex.Message), CLASS_NAME, "OnScanCompleted()");

                if (ScanResponseReceived != null && scanAsyncObj != null)
                {
                    ErrorInfo errorInfo = new ErrorInfo(ErrorType.SystemInteralError, "Scan request Failed", ex.Message, "", ex.StackTrace
                        , ErrorCriticality.Low);

                    statusInfo = new FAOperationStatusInfo(OperationStatus.ERROR, errorInfo);
                    FireNotification(ScanResponseReceived, scanAsyncObj.ProjectId, scanAsyncObj.UniqueDeviceTag, scanAsyncObj.InvokeId, null, statusInfo);
                }
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, string.Format("EndFunction ENDED"), CLASS_NAME, "OnScanCompleted()");
            }
        }

        /// <summary>
        /// Server-pushed progress callback of the duplex contract. It is forwarded synchronously to
        /// ProgressCallbackReceived on the WCF callback thread; with no subscriber the update is
        /// dropped.
        /// </summary>
        public void OnProgress(string uniqueDeviceTag, FAProgressInfo progressInfo)
        {
            Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Function STARTED - UDT: {0}", uniqueDeviceTag), CLASS_NAME, "OnProgress()");
            if (ProgressCallbackReceived != null)
            {
                ProgressCallbackReceived(uniqueDeviceTag, progressInfo);
            }
        }

        /// <summary>
        /// Sends the cancel synchronously on the same proxy. Unlike the request methods it has no
        /// catch, so a proxy or server failure propagates to the caller and the ENDED log entry is
        /// skipped.
        /// </summary>
        public void CancelScan(Guid transactionId)
        {
            Logger.LogInternalMessage(InternalLogCategory.BeginFunction, string.Format("Function STARTED - TransactionId: {0}", transactionId), CLASS_NAME, "CancelScan()");
            GetServiceReference().CancelScan(transactionId);
            Logger.LogInternalMessage(InternalLogCategory.BeginFunction, string.Format("Function ENDED - TransactionId: {0}", transactionId), CLASS_NAME, "CancelScan()");
        }
        
        /// <summary>
        /// Begins execution of the status update.
        /// </summary>
        /// <returns>False, if there is an exception while making the call.</returns>
        public bool StatusUpdateRequest(Guid transactionId, Guid projectId, string uniqueDeviceTag)
        {            
            // Starts as true and is cleared only in a catch, so the returned flag means the same
            // as in ScanRequest.
            bool isRequestStarted = true;
            // Passed as the async state; OnStatusUpdateCompleted reads the project, transaction
            // and tag from it for StatusResponseReceived.
            ScanAsyncObject scanAsyncObj = new ScanAsyncObject(projectId, transactionId.ToString(), uniqueDeviceTag);
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, string.Format("BeginFunction STARTED - SessionID: {0} - TransactionId: {1} - ProjectId:{2} - UniqueDeviceTag:{3}",mSessionId.ToString(), transactionId.ToString(), projectId, uniqueDeviceTag), CLASS_NAME, "AutoUpdateRequest()");
                // As with BeginScan, a proxy rebuild failure in GetServiceReference is handled by
                // the same catch blocks.
                GetServiceReference().BeginStatusUpdate(mSessionId, transactionId, projectId, uniqueDeviceTag, new AsyncCallback(OnStatusUpdateCompleted), scanAsyncObj);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // Logged only; no StatusResponseReceived is raised for a request that never
                // started.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                            ex.Source,
                                                                                           ex.TargetSite,
                                                                                           ex.Message), CLASS_NAME, "AutoUpdateRequest()");

                FAOperationStatusInfo statusInfo = new FAOperationStatusInfo(OperationStatus.ERROR, ex.Detail.Error);
                isRequestStarted = false;

            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                          ex.Source,
                                                                                         ex.TargetSite,
                                                                                         ex.Message), CLASS_NAME, "AutoUpdateRequest()");
                ErrorInfo errorInfo = new ErrorInfo(ErrorType.SystemInteralError, "StatusUpdate Failed", ex.Message, "", ex.StackTrace
                    , ErrorCriticality.Low);
                FAOperationStatusInfo statusInfo = new FAOperationStatusInfo(OperationStatus.ERROR, errorInfo);
                isRequestStarted = false;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, string.Format("BeginFunction ENDED - SessionID: {0} - TransactionId: {1} - ProjectId:{2} - UniqueDeviceTag:{3}",mSessionId.ToString(), transactionId.ToString(), projectId, uniqueDeviceTag), CLASS_NAME, "AutoUpdateRequest()");
            }
            return isRequestStarted;
        }        

        /// <summary>
        /// Ends the status update and raises StatusResponseReceived from the finally block for each
        /// outcome caught here. For example, if EndStatusUpdate throws a fault, statusData keeps
        /// its initial empty list and statusInfo is ERROR with the fault's error, so listeners get
        /// an empty list, not null.
        /// </summary>
        void OnStatusUpdateCompleted(IAsyncResult asyncResult)
        {
            Logger.LogInternalMessage(InternalLogCategory.BeginFunction, string.Format("EndFunction STARTED"), CLASS_NAME, "OnStatusUpdateCompleted()");
            ScanAsyncObject scanAsyncObj = asyncResult.AsyncState as ScanAsyncObject;
            FAOperationStatusInfo statusInfo = null;
            // Starts as an empty list so a failed update reports an empty result; on success it is
            // replaced by whatever EndStatusUpdate returns.
            List<FADeviceScanInfo> statusData = new List<FADeviceScanInfo>();
            try
            {
                statusData = GetServiceReference().EndStatusUpdate(asyncResult);
                statusInfo = new FAOperationStatusInfo(OperationStatus.SUCCESSFUL);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                             ex.Source,
                                                                                            ex.TargetSite,
                                                                                            ex.Message), CLASS_NAME, "OnStatusUpdateCompleted()");
                statusInfo = new FAOperationStatusInfo(OperationStatus.ERROR, ex.Detail.Error);
            }
            catch (Exception ex)
            {
                // A cancellation fault has no catch of its own here. It lands in this block and is
                // reported as ERROR with a built ErrorInfo, not as CANCELLED.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                             ex.Source,
                                                                                            ex.TargetSite,
                                                                                            ex.Message), CLASS_NAME, "OnStatusUpdateCompleted()");
                ErrorInfo errorInfo = new ErrorInfo(ErrorType.SystemInteralError, "StatusUpdate Failed", ex.Message, "", ex.StackTrace
                    , ErrorCriticality.Low);
                statusInfo = new FAOperationStatusInfo(OperationStatus.ERROR, errorInfo);
            }
            finally
            {
                if (StatusResponseReceived != null)
                {
                    // There is no null check on the async state here, unlike OnScanCompleted.
                    // FireNotification reads the event once, so a listener leaving in between
                    // is harmless.
                    FireNotification(StatusResponseReceived, scanAsyncObj.ProjectId, scanAsyncObj.UniqueDeviceTag, scanAsyncObj.InvokeId, statusData, statusInfo);
                }
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, string.Format("EndFunction ENDED"), CLASS_NAME, "OnStatusUpdateCompleted()");
            }
        }

        #endregion
    }
}

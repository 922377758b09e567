/*
 * Acts as the session-bound client of a duplex WCF device service: outgoing calls go through a
 * proxy that is rebuilt on demand, and server callbacks come back into this same object and are
 * raised as .NET events. Every operation first calls GetServiceReference, whose InitializeService
 * recreates the proxy and calls Initialize again whenever the proxy is missing or not Opened. Long
 * operations start with a Begin call and return a transaction Guid made on the client at once.
 * Their completion method calls End and raises a notification carrying that Guid and a status.
 * Non-compare operations are registered with AddTransaction so completions can recover the Guid,
 * and the completion removes them. Because of the CallbackBehavior settings, callbacks may run
 * concurrently on service threads rather than on a synchronization context.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;

using FA;
using FAService;
using FAService.FaultContracts;
using FA.CommonUtil;
using Logging;

using Fdt.Dtm;
using Fdt.Dtm.Functions;
using FA.Interfaces.GenericDataTypes;
using Fdt.Dtm.Reporting;
using Fdt.Dtm.Comparison;
using System.ServiceModel.Description;

namespace FA.ServiceClients
{
    /// <summary>
    /// Represents the client object for the IFADeviceServices duplex
    /// service contract
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FADeviceServicesClient : FAServiceClient, IDtmGeneralEvents,
                                                IDtmFunctions, IDtmFunctionsExt,
                                                IDtmReporting, IDtmOnlineOperations, 
                                                IDtmCompare, IFADeviceServicesCallback,
                                                 IDtmOnparameterChanged
    {
        /// <summary>
        /// current class name
        /// </summary>
        private readonly string CLASS_NAME = typeof(FADeviceServicesClient).FullName;
        #region Events
        
        /// <summary>
        /// This event shall be raised whenever the instance data state has changed.
        /// </summary>
        public event InstanceDataStateNotificationHandler InstanceDataStateChangedEvent;
        
        /// <summary>
        /// This event shall be raised whenever the functions of the Device DTM has changed.
        /// </summary>
        public event FunctionChangedHandler FunctionChangedEvent;
        
        /// <summary>
        /// This event shall be raised whenever ExecuteCommand has completed.
        /// </summary>
        public event ExecuteCommandNotificationDelegate ExecuteCommandNotificationEvent;
       
        /// <summary>
        /// This event shall be raised whenever generating the report has finished.
        /// </summary>
        public event GenerateReportNotificationDelegate GenerateReportNotificationEvent;
    
        /// <summary>
        /// This event shall be raised whenever upload operation has finished.
        /// </summary>
        public event UploadNotificationDelegate UploadNotificationEvent;
       
        /// <summary>
        /// This event shall be raised whenever download operation has finished.
        /// </summary>
        public event DownloadNotificationDelegate DownloadNotificationEvent;
        
        /// <summary>
        /// This event shall be raised whenever a device status has changed.
        /// </summary>
        public event DeviceStatusChangedHandler DeviceStatusChangedEvent;
        
        /// <summary>
        /// This event shall be raised whenever ReadDeviceStatus has finished.
        /// </summary>
        public event DeviceStatusNotificationDelegate DeviceStatusNotificationEvent;
        
        /// <summary>
        /// This event shall be raised whenever CompareOfflineData has finished.
        /// </summary>
        public event CompareResponseEvent CompareResponseReceived;

        /// <summary>
        /// This event shall be raised from FDT frames whenever FDT DTM provides progress.
        /// </summary>
        public event ProgressCallbackHandler ProgressCallbackReceived;

        /// <summary>
        /// This event shall be raised whenever a parameter has changed.
        /// </summary>
        public event OnparameterChangeDelegate OnParameterChangeEvent;

        #endregion Events

        #region Constructor

        /// <summary>
        /// The three arguments go straight to FAServiceClient; beyond the event fields and
        /// CLASS_NAME this class declares no state of its own.
        /// </summary>
        public FADeviceServicesClient(Guid sessionId, IFAGeneralServerEventsDispatcher serverEventsDispatcher, System.Threading.SynchronizationContext syncContext)
            : base(sessionId, serverEventsDispatcher, syncContext)
        {
        }

        #endregion Constructor

        #region IFADeviceServiceClient (base) methods

        /// <summary>
        /// Supplies the service name the base class asks for through this override; the string is
        /// fixed, so every instance reports the same name whatever its session.
        /// </summary>
        protected override string GetServiceName()
        {
            return "FADeviceServices";
        }

        /// <summary>
        /// Keeps one duplex channel factory per endpoint address. WCFConfigHelper is asked first,
        /// and a new factory is built only when that gives nothing usable; the new factory is then
        /// registered under the same address. The lookup runs before the try, so an exception from
        /// it is not logged here. Every log line inside uses the name CreateTcpFactory rather than
        /// this method's name.
        /// </summary>
        protected override object CreateBindingFactory(string endPointAddress, Binding binding)
        {
            // The as-cast turns a registered factory of any other contract type into null, which
            // then takes the same path as a missing factory and leads to a fresh one being built.
            DuplexChannelFactory<IFADeviceServices> tcpFactory = WCFConfigHelper.GetChannelFactory(endPointAddress) as DuplexChannelFactory<IFADeviceServices>;

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "CreateTcpFactory");

                if (tcpFactory == null)
                {
                    Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Instantiating duplex channel factory for IFADeviceServices; remoteHostAddress: {0}", endPointAddress), CLASS_NAME, "CreateTcpFactory");

                    // Passing this makes the client object itself the receiver of the
                    // IFADeviceServicesCallback calls, such as OnPrint and OnDeviceStatusChanged,
                    // on channels made by this factory.
                    tcpFactory = new DuplexChannelFactory<IFADeviceServices>(this, binding, endPointAddress);

                    // Once registered, the factory is what a later GetChannelFactory lookup for
                    // the same address returns, so the next call takes the reuse path above.
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, tcpFactory);
                }
            }
            catch (ArgumentNullException ae)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ae.GetType().Name, ae.Source, ae.TargetSite, ae.Message), CLASS_NAME, "CreateTcpFactory");
                throw;
            }
            catch (Exception e)
            {
                // Any exception from building or registering the factory is logged and rethrown
                // unchanged, and the finally block still writes the end line.
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CreateTcpFactory");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "CreateTcpFactory");
            }

            // Returned as object because the base hook is untyped; CreateChannel casts it back to
            // DuplexChannelFactory<IFADeviceServices>.
            return tcpFactory;
        }

        /// <summary>
        /// Asks the factory passed in, expected to be the one CreateBindingFactory returned, for a
        /// channel tied to the given instance context, so that callbacks on this channel reach the
        /// object wrapped by that context.
        /// </summary>
        protected override object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            IFADeviceServices tcpProxy = null;

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "CreateChannel");

                // If tcpFactory is not a DuplexChannelFactory<IFADeviceServices>, the as-cast
                // yields null and this call throws NullReferenceException, which the general catch
                // logs and rethrows.
                tcpProxy = (tcpFactory as DuplexChannelFactory<IFADeviceServices>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException ioe)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ioe.GetType().Name, ioe.Source, ioe.TargetSite, ioe.Message), CLASS_NAME, "CreateChannel");
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CreateChannel");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "CreateChannel");
            }

            return tcpProxy;
        }

        /// <summary>
        /// Reconnects lazily. When there is no proxy, or its channel is in any state other than
        /// Opened (Created, Faulted, Closed and so on), a new proxy is built with a new
        /// InstanceContext around this object and Initialize is called again. An Opened proxy is
        /// left alone, so running this before every operation costs only the state check.
        /// </summary>
        protected override void InitializeService()
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "InitializeService");

                if (mTcpProxy == null || (mTcpProxy as ICommunicationObject).State != CommunicationState.Opened)
                {
                    // CreateBindingProxy must leave the new proxy in mTcpProxy, because the
                    // Initialize call below reads it from there.
                    CreateBindingProxy(new InstanceContext(this));

                    // Initialize is sent for every rebuilt proxy, not only the first one, and
                    // always carries the same mSessionId.
                    Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Initializing IFADeviceServices with sessinId = {0}", mSessionId), CLASS_NAME, "InitializeService");

                    (mTcpProxy as IFADeviceServices).Initialize(mSessionId);
                }
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "InitializeService");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "InitializeService");
            }
        }

        #endregion IFADeviceServiceClient (base) methods

        #region IFADeviceServiceClient methods

        /// <summary>
        /// Single way to obtain the proxy: every other service call in this class, End calls
        /// included, goes through it, so any of them may trigger the reconnect in
        /// InitializeService.
        /// </summary>
        private IFADeviceServices GetServiceReference()
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "GetServiceReference");

                // A failure here is logged both inside InitializeService and by the catch below
                // before it is rethrown, so one failure produces two error lines.
                InitializeService();
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "GetServiceReference");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "GetServiceReference");
            }

            return (IFADeviceServices)mTcpProxy;
        }

        public void OnPrint(Guid sessionId,  string uniqueDeviceTag, string report) 
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "OnPrint");

                // A server-pushed print report has no transaction, so Guid.Empty is used. Like the
                // other callbacks, this one raises only the reports of its own session.
                if (IsEqualSession(sessionId))
                {
                    FireNotification(GenerateReportNotificationEvent, uniqueDeviceTag, Guid.Empty, report, new FAOperationStatusInfo(OperationStatus.Successful));
                }
            }
            catch (Exception e)
            {
                // Callback exceptions are logged and not rethrown, so a failing handler does not
                // turn into an error on the service's callback call; the other callbacks below
                // follow the same rule.
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnPrint");           
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "OnPrint");            
            }
        }

        /// <summary>
        /// Forwards a server-side device status change to DeviceStatusChangedEvent. Unlike the
        /// result of GetDeviceStatus, it carries no transaction id and no operation status. A
        /// callback carrying another session's id is dropped, and only the start and end lines are
        /// logged for it.
        /// </summary>
        public void OnDeviceStatusChanged(Guid sessionId, string uniqueDeviceTag, Fdt.Dtm.DeviceStatus deviceStatus)
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "OnDeviceStatusChanged");

                if (IsEqualSession(sessionId))
                {
                    FireNotification(DeviceStatusChangedEvent, uniqueDeviceTag, deviceStatus);
                }
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnDeviceStatusChanged");
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "OnDeviceStatusChanged");
            }
        }

        /// <summary>
        /// Forwards a changed function list for one device to FunctionChangedEvent; the
        /// FunctionInfo is the same type GetFunctions returns and is handed on as received.
        /// </summary>
        public void OnFunctionChanged(Guid sessionId, string uniqueDeviceTag, Fdt.Dtm.Functions.FunctionInfo functions)
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "OnFunctionChanged");

                if (IsEqualSession(sessionId))
                {
                    FireNotification(FunctionChangedEvent, uniqueDeviceTag, functions);
                }
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnFunctionChanged");
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "OnFunctionChanged");
            }
        }

        /// <summary>
        /// Same pattern as the other callbacks: session check, then one event with the device tag
        /// and the new instance data state.
        /// </summary>
        public void OnInstanceDataStateChanged(Guid sessionId, string uniqueDeviceTag, InstanceDataState instanceDataState)
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "OnInstanceDataStateChanged");

                if (IsEqualSession(sessionId))
                {
                    FireNotification(InstanceDataStateChangedEvent, uniqueDeviceTag, instanceDataState);
                }
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnInstanceDataStateChanged");
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "OnInstanceDataStateChanged");
            }
        }

        /// <summary>
        /// Progress reports carry no session id and go to FireProgressCallback without the
        /// IsEqualSession filter the other callbacks apply, so this client passes on every progress
        /// report it receives.
        /// </summary>
        public void OnProgress(string uniqueDeviceTag, FAProgressInfo progressInfo)
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "OnProgress");
                FireProgressCallback(uniqueDeviceTag, progressInfo);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnProgress");
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "OnProgress");
            }
        }

        /// <summary>
        /// Forwards a parameter change to OnParameterChangeEvent; the parameter arrives as a plain
        /// string and is not parsed here.
        /// </summary>
        public void OnParameterChanged(Guid sessionId, string uniqueDeviceTag, string parameter)
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "OnParameterChanged");

                if (IsEqualSession(sessionId))
                {
                    FireNotification(OnParameterChangeEvent, uniqueDeviceTag, parameter);
                }
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnParameterChanged");
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "OnParameterChanged");
            }
        }

        #endregion IFADeviceServiceCallback interface methods

        #region IFADeviceServices interface methods

        /// <summary>
        /// Synchronous call: the function list comes back on the calling thread, and no transaction
        /// is registered.
        /// </summary>
        public FunctionInfo GetFunctions(string uniqueDeviceTag)
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "GetFunctions");

                // A rebuilt proxy has already been initialized before this request goes out,
                // because GetServiceReference runs InitializeService first.
                IFADeviceServices tcpProxy = GetServiceReference();

                return tcpProxy.GetFunctionInfos(mSessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> fe)
            {
                // The fault's error is raised before the fault is rethrown.
                FireError(uniqueDeviceTag, fe.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                // Every other exception, including faults with other detail types, is logged and
                // rethrown but not passed to FireError; the FAOperationFault case above is not
                // written to the error log.
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "GetFunctions");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "GetFunctions");
            }
        }

        /// <summary>
        /// Starts a device function asynchronously and returns the transaction id at once. The
        /// result later arrives through ExecuteCommandNotificationEvent with the same id, and that
        /// id is also what CancelExecuteCommand takes.
        /// </summary>
        public Guid ExecuteCommand(string uniqueDeviceTag, int functionId, object inputParameters)
        {
            // Created before the try so that one value is returned to the caller, sent to the
            // server and stored by AddTransaction.
            Guid transactionId = Guid.NewGuid();

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "ExecuteCommand");

                IAsyncResult asyncResult = null;

                try
                {
                    IFADeviceServices tcpProxy = GetServiceReference();

                    // The device tag travels as the async state so that OnExecuteCommandCompleted
                    // can name the device; the transaction id goes to the server as an argument as
                    // well.
                    asyncResult = tcpProxy.BeginExecuteCommand(mSessionId, uniqueDeviceTag, functionId, inputParameters, transactionId, OnExecuteCommandCompleted, uniqueDeviceTag);
                }
                catch (Exception e)
                {
                    Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "ExecuteCommand");
                    // A failure in GetServiceReference or Begin is logged here and again by the
                    // outer catch, which rethrows it; a FaultException<FAOperationFault> is also
                    // passed to FireError there. AddTransaction is skipped, so no transaction is
                    // registered for a call that never started.
                    throw;
                }

                // The transaction is registered only after Begin returns; a completion that runs
                // before this point waits in GetTransactionId until it is added.
                AddTransaction(transactionId, asyncResult);
            }
            catch (FaultException<FAOperationFault> fe)
            {
                FireError(uniqueDeviceTag, fe.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "ExecuteCommand");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "ExecuteCommand");
            }

            // Reached only when Begin and AddTransaction succeeded; every failure above leaves by
            // rethrowing, so the caller never gets an id for a command that was not started.
            return transactionId;
        }

        /// <summary>
        /// Completion for ExecuteCommand, run by the proxy when the call ends. It raises
        /// ExecuteCommandNotificationEvent from the finally block whatever happened: a result with
        /// the parameterless status, a cancellation, a server fault, or any other error.
        /// </summary>
        private void OnExecuteCommandCompleted(IAsyncResult asyncResult)
        {
            FunctionResult functionResult = null;

            // Stays the parameterless status unless a catch below replaces it; the upload and
            // download completions assign the same parameterless form when End returns normally.
            FAOperationStatusInfo opStatus = new FAOperationStatusInfo();

            // These defaults are what the notification carries if a step fails before assigning
            // them: an empty tag, Guid.Empty as the id and a null result.
            string uniqueDeviceTag = string.Empty;

            Guid transactionId = Guid.Empty;

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "OnExecuteCommandCompleted");

                // The async state is the device tag given to BeginExecuteCommand; the as-cast
                // gives null if it is anything else.
                uniqueDeviceTag = asyncResult.AsyncState as string;

                // Read before End so the id is known even when End throws; if this lookup throws,
                // End is not called and the notification goes out with Guid.Empty.
                transactionId = GetTransactionId(asyncResult);

                // End is where the server's outcome surfaces: a cancellation fault, an operation
                // fault and any other exception each lead to a different catch below.
                functionResult = GetServiceReference().EndExecuteCommand(asyncResult);
            }
            catch (FaultException<FAOperationCancelledFault> fce)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", fce.GetType().Name, fce.Source, fce.TargetSite, fce.Message), CLASS_NAME, "OnExecuteCommandCompleted");
                // A cancelled command is written to the error log but reported as Cancelled, with
                // no ErrorInfo.
                opStatus = new FAOperationStatusInfo(OperationStatus.Cancelled);
            }
            catch (FaultException<FAOperationFault> fe)
            {
                // The server's ErrorInfo is both raised through FireError and placed in the Failed
                // status, so handlers of either see the same error.
                FireError(uniqueDeviceTag, fe.Detail.Error);
                opStatus = new FAOperationStatusInfo(OperationStatus.Failed, fe.Detail.Error);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnExecuteCommandCompleted");
                // Other failures get an ErrorInfo built here, of type General and criticality
                // Critical, with the exception message and stack trace as its details.
                opStatus = new FAOperationStatusInfo(OperationStatus.Failed, new ErrorInfo(FA.ErrorType.General, "ExecuteCommand process has failed.", e.Message, "", e.StackTrace, FA.ErrorCriticality.Critical));
            }
            finally
            {
                // The notification is raised first and the transaction removed afterwards, on
                // every path including failures and cancellations.
                FireNotification(ExecuteCommandNotificationEvent, uniqueDeviceTag, transactionId, functionResult, opStatus);
                RemoveTransaction(transactionId);

                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "OnExecuteCommandCompleted");
            }
        }

        /// <summary>
        /// Asks the server to cancel the command with this id and leaves the local transaction list
        /// untouched. If the server then ends the call with FAOperationCancelledFault,
        /// OnExecuteCommandCompleted reports Cancelled.
        /// </summary>
        public void CancelExecuteCommand(Guid transactionId)
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "CancelExecuteCommand");

                IFADeviceServices tcpProxy = GetServiceReference();

                tcpProxy.CancelExecuteCommand(transactionId);
            }
            catch (FaultException<FAOperationCancelFailedFault> cre)
            {
                // A refusal to cancel is only logged; the caller gets no exception and learns
                // nothing from this call.
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("Cancel ExecuteCommand process failed: {0} on {1}:{2} -- {3}", cre.GetType().Name, cre.Source, cre.TargetSite, cre.Message), CLASS_NAME, "CancelExecuteCommand");
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CancelExecuteCommand");
                // Any other failure, such as a connection error from GetServiceReference, is
                // rethrown to the caller.
                throw e;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "CancelExecuteCommand");
            }
        }

        /// <summary>
        /// Same pattern as ExecuteCommand: the id is made here, Begin runs with the device tag as
        /// async state, then AddTransaction; the report arrives through
        /// GenerateReportNotificationEvent. A failure to start is logged and rethrown, with no
        /// FireError and no notification.
        /// </summary>
        public Guid GenerateReport(string uniqueDeviceTag, object functionItem)
        {
            Guid transactionId = Guid.NewGuid();

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "GenerateReport");

                IFADeviceServices tcpProxy = GetServiceReference();

                IAsyncResult asyncResult = tcpProxy.BeginGenerateReport(mSessionId, uniqueDeviceTag, functionItem, transactionId, OnGenerateReportCompleted, uniqueDeviceTag);

                // Registered after Begin, in the same order as in ExecuteCommand.
                AddTransaction(transactionId, asyncResult);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "GenerateReport");

                throw e;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "GenerateReport");
            }

            return transactionId;
        }

        /// <summary>
        /// Unlike CancelExecuteCommand, CancelUpload and CancelDownload, this lets every exception
        /// reach the caller after logging it, cancel-refusal faults included.
        /// </summary>
        public void CancelGenerateReport(Guid transactionId)
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "CancelGenerateReport");

                IFADeviceServices tcpProxy = GetServiceReference();

                tcpProxy.CancelGenerateReport(transactionId);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CancelGenerateReport");
                throw e;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "CancelGenerateReport");
            }
        }

        /// <summary>
        /// Synchronous query for the reports a device offers; a fault is logged and rethrown,
        /// without FireError.
        /// </summary>
        public ReportInfo GetAvailableReportInfos(string uniqueDeviceTag)
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "GetAvailableReportInfos");

                IFADeviceServices tcpProxy = GetServiceReference();

                return tcpProxy.GetAvailableReportInfos(mSessionId, uniqueDeviceTag);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "GetAvailableReportInfos");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "GetAvailableReportInfos");
            }
        }

        /// <summary>
        /// Completion for GenerateReport. It raises GenerateReportNotificationEvent as Successful
        /// with the server's response, or, when an exception occurs, as Failed with a null response
        /// and an ErrorInfo of type General and criticality Critical. Every exception, a
        /// cancellation fault included, is reported as Failed.
        /// </summary>
        private void OnGenerateReportCompleted(IAsyncResult asyncResult)
        {
            try
            {
                IFADeviceServices tcpProxy = GetServiceReference();

                // If EndGenerateReport throws, control goes straight to the catch, which raises the
                // failed report and removes the transaction.
                object response = tcpProxy.EndGenerateReport(asyncResult);

                // Tag and id are read only after End has returned; the catch block reads them
                // again itself.
                string uniqueDeviceTag = asyncResult.AsyncState as string;

                Guid transactionId = GetTransactionId(asyncResult);

                // The response is passed on as the untyped object End returned, unconverted.
                FireNotification(GenerateReportNotificationEvent, uniqueDeviceTag, transactionId, response, new FAOperationStatusInfo(OperationStatus.Successful));

                RemoveTransaction(transactionId);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnGenerateReportCompleted");

                // Looked up again because the try block's variable is out of scope here; the
                // transaction is removed on this failure path too.
                Guid transactionId = GetTransactionId(asyncResult);

                FireNotification(GenerateReportNotificationEvent, asyncResult.AsyncState as string, transactionId, null, new FAOperationStatusInfo(OperationStatus.Failed, new ErrorInfo(FA.ErrorType.General, "Failed to generate report.", e.Message, "", e.StackTrace, FA.ErrorCriticality.Critical)));

                RemoveTransaction(transactionId);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "OnGenerateReportCompleted");
            }
        }

        /// <summary>
        /// Completion shared by the offline and online compares: the CompareAsyncState given to
        /// Begin decides which End to call and supplies the dbKey, tag and id for
        /// CompareResponseReceived. The id comes from that state rather than from GetTransactionId,
        /// and nothing is removed afterwards, because the compare methods never call
        /// AddTransaction.
        /// </summary>
        private void OnComparisonCompleted(IAsyncResult asyncResult)
        {
            // All three fields come from the CompareAsyncState given to BeginCompareOfflineData
            // or BeginCompareOnlineData.
            // They are read before the try block, so a different state type would throw a
            // NullReferenceException here and no compare notification would be raised.
            string uniqueDeviceTag = (asyncResult.AsyncState as CompareAsyncState).UniqueDeviceTag;

            string dbKey = (asyncResult.AsyncState as CompareAsyncState).DBKey;

            Guid transactionId = (asyncResult.AsyncState as CompareAsyncState).TransactionId;

            try
            {
                IFADeviceServices tcpProxy = GetServiceReference();

                // IsOnline is false unless CompareOnlineData set it, so both CompareOfflineData
                // overloads end with EndCompareOfflineData.
                ComparisonResult comparisonResult = (asyncResult.AsyncState as CompareAsyncState).IsOnline
                    ? tcpProxy.EndCompareOnlineData(asyncResult) : tcpProxy.EndCompareOfflineData(asyncResult);

                // In this notification dbKey comes before the device tag, an argument order the
                // other notifications do not use.
                FireNotification(CompareResponseReceived, dbKey, uniqueDeviceTag, transactionId, 
                    comparisonResult, new FAOperationStatusInfo(OperationStatus.Successful));
            }
            catch (Exception e)
            {
                // This Failed status carries no ErrorInfo; the exception details appear only in
                // the log line below.
                FireNotification(CompareResponseReceived, dbKey, uniqueDeviceTag, transactionId, 
                    null, new FAOperationStatusInfo(OperationStatus.Failed));

                // Both log lines in this method are tagged OnGenerateReportCompleted, so compare
                // completions appear under that name in the log.
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnGenerateReportCompleted");
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "OnGenerateReportCompleted");
            }
        }

        /// <summary>
        /// Starts an upload and returns its id. A failure to start is not thrown: it is logged and
        /// reported at once through UploadNotificationEvent as Failed, and the id is still
        /// returned. A caller can therefore receive the failure notification for an id before
        /// Upload has returned that id.
        /// </summary>
        public Guid Upload(string uniqueDeviceTag)
        {
            Guid transactionId = Guid.NewGuid();

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "Upload");

                IFADeviceServices tcpProxy = GetServiceReference();

                // The device tag is the async state, read back by OnUploadCompleted.
                IAsyncResult asyncResult = tcpProxy.BeginUpload(mSessionId, uniqueDeviceTag, transactionId, OnUploadCompleted, uniqueDeviceTag);

                AddTransaction(transactionId, asyncResult);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "Upload");

                // This ErrorInfo keeps only the stack trace; the exception message is not
                // included, unlike the one built in OnUploadCompleted.
                FireNotification(UploadNotificationEvent, uniqueDeviceTag, transactionId, new FAOperationStatusInfo(OperationStatus.Failed, new ErrorInfo(FA.ErrorType.General, "Upload failed", "", "", e.StackTrace, FA.ErrorCriticality.Critical)));
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "Upload");
            }

            // Returned whether or not Begin succeeded.
            return transactionId;
        }

        /// <summary>
        /// Completion for Upload. The id and tag are read before the try, so the finally block can
        /// use them; UploadNotificationEvent is raised there for every outcome, and
        /// RemoveTransaction follows it.
        /// </summary>
        private void OnUploadCompleted(IAsyncResult asyncResult)
        {
            FAOperationStatusInfo opStatus = null;

            Guid transactionId = GetTransactionId(asyncResult);

            string uniqueDeviceTag = asyncResult.AsyncState as string;

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "OnUploadCompleted");

                GetServiceReference().EndUpload(asyncResult);

                // The parameterless status is what an upload whose End returned normally reports.
                opStatus = new FAOperationStatusInfo();
            }
            catch (FaultException<FAOperationCancelledFault> fce)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", fce.GetType().Name, fce.Source, fce.TargetSite, fce.Message), CLASS_NAME, "OnUploadCompleted");

                // A cancellation fault maps to Cancelled with no ErrorInfo; any other exception,
                // other faults included, becomes Failed.
                opStatus = new FAOperationStatusInfo(OperationStatus.Cancelled);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnUploadCompleted");

                opStatus = new FAOperationStatusInfo(OperationStatus.Failed, new ErrorInfo(FA.ErrorType.General, "Failed to upload from device.", e.Message, "", e.StackTrace, FA.ErrorCriticality.Critical));
            }
            finally
            {
                FireNotification(UploadNotificationEvent, uniqueDeviceTag, transactionId, opStatus);

                RemoveTransaction(transactionId);

                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "OnUploadCompleted");
            }
        }

        /// <summary>
        /// Requests cancellation on the server. Every exception is logged and swallowed, so the
        /// caller cannot tell from this call whether the cancel reached the server. A cancellation
        /// fault that ends the upload then shows as Cancelled in OnUploadCompleted.
        /// </summary>
        public void CancelUpload(Guid transactionId)
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "CancelUpload");

                IFADeviceServices tcpProxy = GetServiceReference();

                tcpProxy.CancelUpload(transactionId);
            }
            catch (FaultException<FAOperationCancelFailedFault> cre)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("Cancel upload process failed: {0} on {1}:{2} -- {3}", cre.GetType().Name, cre.Source, cre.TargetSite, cre.Message), CLASS_NAME, "CancelUpload");
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CancelUpload");
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "CancelUpload");
            }
        }

        /// <summary>
        /// Mirror of Upload in the download direction: a failure to start is reported through
        /// DownloadNotificationEvent as Failed, and the id is returned anyway.
        /// </summary>
        public Guid Download(string uniqueDeviceTag)
        {
            Guid transactionId = Guid.NewGuid();

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "Download");

                IFADeviceServices tcpProxy = GetServiceReference();

                IAsyncResult asyncResult = tcpProxy.BeginDownload(mSessionId, uniqueDeviceTag, transactionId, OnDownloadCompleted, uniqueDeviceTag);

                AddTransaction(transactionId, asyncResult);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "Download");

                // As in Upload, the ErrorInfo keeps only the stack trace, not the exception
                // message.
                FireNotification(DownloadNotificationEvent, uniqueDeviceTag, transactionId, new FAOperationStatusInfo(OperationStatus.Failed, new ErrorInfo(FA.ErrorType.General, "Download failed", "", "", e.StackTrace, FA.ErrorCriticality.Critical)));
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "Download");
            }

            return transactionId;
        }

        /// <summary>
        /// Same shape as OnUploadCompleted, raising DownloadNotificationEvent: the parameterless
        /// status when End returns, Cancelled for a cancellation fault, Failed otherwise, then
        /// removal.
        /// </summary>
        private void OnDownloadCompleted(IAsyncResult asyncResult)
        {
            FAOperationStatusInfo opStatus = null;

            Guid transactionId = GetTransactionId(asyncResult);

            string uniqueDeviceTag = asyncResult.AsyncState as string;

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "OnDownloadCompleted");

                GetServiceReference().EndDownload(asyncResult);

                opStatus = new FAOperationStatusInfo();
            }
            catch (FaultException<FAOperationCancelledFault> fce)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", fce.GetType().Name, fce.Source, fce.TargetSite, fce.Message), CLASS_NAME, "OnDownloadCompleted");

                opStatus = new FAOperationStatusInfo(OperationStatus.Cancelled);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnDownloadCompleted");

                opStatus = new FAOperationStatusInfo(OperationStatus.Failed, new ErrorInfo(FA.ErrorType.General, "Failed to download to device", e.Message, "", e.StackTrace, FA.ErrorCriticality.Critical));
            }
            finally
            {
                FireNotification(DownloadNotificationEvent, uniqueDeviceTag, transactionId, opStatus);

                RemoveTransaction(transactionId);

                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "OnDownloadCompleted");
            }
        }

        /// <summary>
        /// Like CancelUpload, it logs every exception and swallows it.
        /// </summary>
        public void CancelDownload(Guid transactionId)
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "CancelDownload");

                IFADeviceServices tcpProxy = GetServiceReference();

                tcpProxy.CancelDownload(transactionId);
            }
            catch (FaultException<FAOperationCancelFailedFault> cre)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("Cancel download process failed: {0} on {1}:{2} -- {3}", cre.GetType().Name, cre.Source, cre.TargetSite, cre.Message), CLASS_NAME, "CancelDownload");
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CancelDownload");
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "CancelDownload");
            }
        }

        /// <summary>
        /// Starts an asynchronous status read and returns its id. The status arrives through
        /// DeviceStatusNotificationEvent, not DeviceStatusChangedEvent, which this class raises
        /// only from OnDeviceStatusChanged. A failure to start is rethrown.
        /// </summary>
        public Guid GetDeviceStatus(string uniqueDeviceTag)
        {
            Guid transactionId = Guid.NewGuid();

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "GetDeviceStatus");

                IFADeviceServices tcpProxy = GetServiceReference();

                // The device tag is the async state, read back in OnReadDeviceStatusCompleted.
                IAsyncResult asyncResult = tcpProxy.BeginReadDeviceStatus(mSessionId, uniqueDeviceTag, transactionId, OnReadDeviceStatusCompleted, uniqueDeviceTag);

                AddTransaction(transactionId, asyncResult);
            }
            catch(Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "GetDeviceStatus");
                // Nothing is registered, no notification is raised, and the exception reaches the
                // caller.
                throw e;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "GetDeviceStatus");
            }

            return transactionId;
        }

        /// <summary>
        /// Completion for GetDeviceStatus, with two try levels. The outer try catches failures in
        /// the id lookup, FireNotification or RemoveTransaction; it only logs them, so the steps
        /// after the one that failed are skipped.
        /// </summary>
        void OnReadDeviceStatusCompleted(IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "OnReadDeviceStatusCompleted");

                Fdt.Dtm.DeviceStatus deviceStatus = null;

                // Left as the parameterless status unless End fails.
                FAOperationStatusInfo opStatus = new FAOperationStatusInfo();

                try
                {
                    Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Calling EndReadDeviceStatus"), CLASS_NAME, "OnReadDeviceStatusCompleted");

                    // If EndReadDeviceStatus throws, the notification still goes out, with a null
                    // status and a Failed status info.
                    deviceStatus = GetServiceReference().EndReadDeviceStatus(asyncResult);
                }
                catch (Exception e)
                {
                    Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnReadDeviceStatusCompleted");

                    // A Failed status with an ErrorInfo built here, of type General and
                    // criticality Critical, from the exception's message and stack trace.
                    opStatus = new FAOperationStatusInfo(OperationStatus.Failed, new ErrorInfo(FA.ErrorType.General, "Failed to read device status.", e.Message, "", e.StackTrace, FA.ErrorCriticality.Critical));
                }

                // Tag and id are read after End and outside the inner try; by this point End has
                // either returned or been turned into a Failed status.
                string uniqueDeviceTag = asyncResult.AsyncState as string;

                Guid transactionId = GetTransactionId(asyncResult);

                // deviceStatus is still null here whenever End failed.
                FireNotification(DeviceStatusNotificationEvent, uniqueDeviceTag, transactionId, deviceStatus, opStatus);

                RemoveTransaction(transactionId);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "OnReadDeviceStatusCompleted");
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "OnReadDeviceStatusCompleted");
            }
        }

        /// <summary>
        /// Synchronous query that never throws: any failure is logged and SupportedTransfer.None is
        /// returned, so a caller cannot tell a connection error from a device that supports no
        /// transfer.
        /// </summary>
        public SupportedTransfer GetSupportedTransfer(string uniqueDeviceTag)
        {
            try
            {
                IFADeviceServices tcpProxy = GetServiceReference();

                return tcpProxy.GetSupportedTransfer(mSessionId, uniqueDeviceTag);
            }
            catch(Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "GetSupportedTransfer");
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "GetSupportedTransfer");
            }

            return SupportedTransfer.None;
        }

        /// <summary>
        /// Class that contains details about the CompareOfflineData and CompareOnlineData :AsyncResult
        /// </summary>
        private class CompareAsyncState
        {
            /// <summary>
            /// This property represents dbKey attribute
            /// Holds the is of the dbkey 
            /// </summary>
            public String DBKey { get; set; }

            /// <summary>
            /// This property represents the unique device tag attribute
            /// Holds the device Id string
            /// </summary>
            public String UniqueDeviceTag { get; set; }

            /// <summary>
            /// transaction ID for the compare instance
            /// </summary>
            public Guid TransactionId { get; set; }

            /// <summary>
            /// True for CompareOnlineData, whose result EndCompareOnlineData gives
            /// </summary>
            public bool IsOnline { get; set; }
        }

        /// <summary>
        /// Starts an offline compare against dbKey. The CompareAsyncState carries dbKey, tag and id
        /// to OnComparisonCompleted, which raises CompareResponseReceived. The IAsyncResult is
        /// dropped and no transaction is registered, so the returned id is the only handle, both
        /// for CancelCompare and for matching the response.
        /// </summary>
        public Guid CompareOfflineData(string uniqueDeviceTag, FA.FAInstanceDataInfo dataToBeCompared, string dbKey)
        {
            Guid transactionId = Guid.NewGuid();

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function started"), CLASS_NAME, "CompareOfflineData");

                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Calling BeginCompareOfflineData"), CLASS_NAME, "CompareOfflineData");

                try
                {
                    // create a class object with the required details for the comparison informations
                    CompareAsyncState asyncState = new CompareAsyncState() { DBKey = dbKey, UniqueDeviceTag = uniqueDeviceTag, TransactionId = transactionId };

                    IFADeviceServices tcpProxy = GetServiceReference();

                    // End is not called in this method; OnComparisonCompleted calls it when the
                    // compare finishes.
                    tcpProxy.BeginCompareOfflineData(mSessionId, uniqueDeviceTag, dbKey, dataToBeCompared, transactionId, OnComparisonCompleted, asyncState);
                }
                catch (Exception e)
                {
                    Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CompareOfflineData");
                    // The exception rethrown here is logged again by the outer catch before it
                    // reaches the caller.
                    throw e;
                }

                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Calling EndCompareOnlineData"), CLASS_NAME, "CompareOfflineData");
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CompareOfflineData");
                throw e;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "CompareOfflineData");
            }

            return transactionId;
        }

        /// <summary>
        /// Overload without a key: the server receives string.Empty as the key, but DBKey in the
        /// state stays null, so CompareResponseReceived gets a null dbKey rather than an empty one.
        /// </summary>
        public Guid CompareOfflineData(string uniqueDeviceTag, FA.FAInstanceDataInfo dataToBeCompared)
        {
            Guid transactionId = Guid.NewGuid();

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Calling BeginCompareOfflineData"), CLASS_NAME, "CompareOfflineData");

                try
                {
                    CompareAsyncState asyncState = new CompareAsyncState();
                    asyncState.UniqueDeviceTag = uniqueDeviceTag;
                    asyncState.TransactionId = transactionId;

                    IFADeviceServices tcpProxy = GetServiceReference();

                    tcpProxy.BeginCompareOfflineData(mSessionId, uniqueDeviceTag, string.Empty, dataToBeCompared, transactionId, OnComparisonCompleted, asyncState);
                }
                catch (Exception e)
                {
                    Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CompareOfflineData");
                    throw e;
                }

                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Calling EndCompareOnlineData"), CLASS_NAME, "CompareOfflineData");
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CompareOfflineData");
                throw e;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "CompareOfflineData");
            }

            return transactionId;
        }

        /// <summary>
        /// Sends the id straight to the server, with no logging or error handling, so every
        /// exception reaches the caller. The same CancelCompareOfflineData call is made for ids
        /// from CompareOnlineData; the client keeps no record of which kind of compare an id
        /// belongs to.
        /// </summary>
        public void CancelCompare(Guid transactionId)
        {
            IFADeviceServices tcpProxy = GetServiceReference();

            tcpProxy.CancelCompareOfflineData(transactionId);
        }

        /// <summary>
        /// Starts a compare of the device's online data. Only the session, tag and id are sent,
        /// with no data or key, and the result comes back through OnComparisonCompleted via
        /// EndCompareOnlineData.
        /// </summary>
        public Guid CompareOnlineData(string uniqueDeviceTag)
        {
            Guid transactionId = Guid.NewGuid();

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Calling BeginCompareOnlineData"), CLASS_NAME, "CompareOnlineData");

                try
                {
                    // The proxy is fetched before the state is built, the reverse of the offline
                    // overloads; neither step depends on the other.
                    IFADeviceServices tcpProxy = GetServiceReference();

                    // As for the offline compare, the completion raises CompareResponseReceived, here
                    // with a null dbKey.
                    CompareAsyncState asyncState = new CompareAsyncState() { UniqueDeviceTag = uniqueDeviceTag, TransactionId = transactionId, IsOnline = true };
                    tcpProxy.BeginCompareOnlineData(mSessionId, uniqueDeviceTag, transactionId, OnComparisonCompleted, asyncState);
                }
                catch (Exception e)
                {
                    Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CompareOnlineData");
                    throw e;
                }

                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Calling EndCompareOnlineData"), CLASS_NAME, "CompareOnlineData");
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CompareOnlineData");
                throw e;
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Detailed, String.Format("Function ended"), CLASS_NAME, "CompareOnlineData");
            }

            // Returned only if Begin did not throw; as with the offline compares, nothing is
            // registered with AddTransaction.
            return transactionId;
        }

        #endregion IFADeviceServices interface methods
    }
}

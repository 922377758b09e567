/*
 * Client side of a duplex WCF service that forwards connect, disconnect, transaction, abort and
 * cancel requests for devices identified by a unique device tag, all within one session id. Every
 * operation first goes through GetServiceReference, which rebuilds the proxy and re-sends the
 * session id whenever the proxy is missing or not open. The overrides supply a duplex channel
 * factory, reused per endpoint address through WCFConfigHelper, and channels created from it with
 * this object as the callback target. Connect, disconnect and transaction requests are begun
 * asynchronously. Their completion callbacks raise the matching response event on success, or
 * ErrorResponseReceived with a failure status, and a failure while starting a request raises the
 * same error event synchronously. Abort callbacks are registered per tag on connect, removed when
 * a disconnect completes, and looked up by OnAbort; the map holding them is locked because
 * callbacks may run concurrently.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Logging;
using FA.CommonUtil;
using System.Threading;
using Fdt.Communication;
using System.ServiceModel.Channels;
using FAService.FaultContracts;
using FAService;

namespace FA.ServiceClients
{
    /// <summary>
    /// Multiple concurrency with no synchronization context lets service callbacks run on several
    /// worker threads at once instead of being queued onto the caller's context; that is why the
    /// abort callback map below is locked.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FACommunicationServicesClient : FAServiceClient, ICommunicationServices, IFACommunicationServicesCallback
    {
        #region Private Data Members
        /// <summary>
        /// Full type name passed as the source of every log entry written by this class.
        /// </summary>
        private readonly string CLASS_NAME = typeof(FACommunicationServicesClient).FullName;
        #endregion

        #region Constructors
        /// <summary>
        /// Passes everything to the base class; this class adds no state beyond the abort callback
        /// map.
        /// </summary>
        public FACommunicationServicesClient(Guid sessionId, IFAGeneralServerEventsDispatcher serverEventsDispatcher, SynchronizationContext syncContext)
            : base(sessionId, serverEventsDispatcher, syncContext)
        {
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Fixed service name this client reports to the base class.
        /// </summary>
        protected override string GetServiceName()
        {
            return "FACommunicationServices";
        }

        /// <summary>
        /// Returns the duplex factory for endPointAddress, creating and registering one only when
        /// WCFConfigHelper has none, so later calls for the same address reuse it. The factory is
        /// built with this object as the callback instance, so server callbacks on its channels
        /// come back to this client.
        /// </summary>
        protected override object CreateBindingFactory(string endPointAddress, Binding binding)
        {
            DuplexChannelFactory<IFACommunicationServices> bindingFactory = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function STARTED"), CLASS_NAME, "CreateTcpFactory()");
                // A cached factory of another type fails this cast with InvalidCastException,
                // which the general catch logs and rethrows; a null result falls through to
                // creation.
                bindingFactory = (DuplexChannelFactory<IFACommunicationServices>)WCFConfigHelper.GetChannelFactory(endPointAddress);
                if (bindingFactory == null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Instantiating duplex channel factory for IFACommunicationServices; remoteHostAddress: {0}", endPointAddress), CLASS_NAME, "CreateTcpFactory()");
                    bindingFactory = new DuplexChannelFactory<IFACommunicationServices>(this, binding, endPointAddress);
                    // Registered only after construction succeeds, so a failed construction leaves
                    // nothing cached and the next call tries again.
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, bindingFactory);
                }
            }
            catch (ArgumentNullException ane)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ane.GetType().Name, ane.Source, ane.TargetSite, ane.Message), CLASS_NAME, "CreateTcpFactory()");
                // Both catches log and rethrow, so callers see the original exception; the finally
                // block still writes the ENDED entry.
                throw;
            }			            
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "CreateTcpFactory()");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ENDED"), CLASS_NAME, "CreateTcpFactory()");
            }
            return bindingFactory;
        }

        /// <summary>
        /// Creates a channel from the factory returned by CreateBindingFactory, tied to the given
        /// instance context so callbacks on that channel reach the context's object.
        /// </summary>
        protected override object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            IFACommunicationServices tcpChannel = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function STARTED"), CLASS_NAME, "CreateChannel()");
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Creating channel for IFACommunicationServices"), CLASS_NAME, "CreateChannel()");
                // Because of the as cast, a tcpFactory of any other type becomes null and
                // CreateChannel then throws NullReferenceException, which lands in the general
                // catch, is logged and is rethrown.
                tcpChannel = (tcpFactory as DuplexChannelFactory<IFACommunicationServices>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException ioe)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ioe.GetType().Name, ioe.Source, ioe.TargetSite, ioe.Message), CLASS_NAME, "CreateChannel()");
                throw;
            }            
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "CreateChannel()");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ENDED"), CLASS_NAME, "CreateChannel()");
            }
            return tcpChannel;
        }

        /// <summary>
        /// Brings the proxy up on demand and can be called before every operation: when the proxy
        /// is already open it does nothing.
        /// </summary>
        protected override void InitializeService()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function STARTED"), CLASS_NAME, "InitializeService()");                
                // Any state other than Opened, such as Created, Faulted or Closed, triggers a
                // rebuild, so a proxy faulted by an earlier error is replaced on the next call
                // instead of being reused.
                if (mTcpProxy == null || ((ICommunicationObject)mTcpProxy).State != CommunicationState.Opened)
                {
                    // The new InstanceContext wraps this object, so duplex callbacks for the
                    // rebuilt proxy are dispatched to this client.
                    CreateBindingProxy(new InstanceContext(this));
                    // Initialize is sent right after the rebuild and before any other operation on
                    // the new proxy, so each new channel first passes the session id to the
                    // service.
                    Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Initializing IFACommunicationServices with sessinId = {0}", mSessionId), CLASS_NAME, "InitializeService()");
                    ((IFACommunicationServices)mTcpProxy).Initialize(mSessionId);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "InitializeService()");
                // Rethrown so that GetServiceReference, and through it each public operation, sees
                // the failure.
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ENDED"), CLASS_NAME, "InitializeService()");
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Single way of reaching the service. Every public operation and completion callback calls
        /// it, so each one may reconnect a proxy that was closed or faulted. It returns the proxy
        /// as it stands after InitializeService; failures are logged again here and rethrown to the
        /// caller's catch blocks.
        /// </summary>
        private IFACommunicationServices GetServiceReference()
        {                                    
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function STARTED"), CLASS_NAME, "GetServiceReference()");
                InitializeService();
            }            
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "GetServiceReference()");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ENDED"), CLASS_NAME, "GetServiceReference()");
            }
            return (IFACommunicationServices)mTcpProxy;
        }
        #endregion

        #region ICommunicationServices Members

        /// <summary>
        /// Connect, disconnect and transaction results are reported only through these events. The
        /// bool returned by the request methods says only whether the begin call was issued.
        /// </summary>
        public event ConnectResponseEvent ConnectResponseReceived;
        public event DisconnectResponseEvent DisconnectResponseReceived;
        public event TransactionResponseEvent TransactionResponseReceived;
        public event ErrorResponseEvent ErrorResponseReceived;

        /// <summary>
        /// Starts a connect and returns true once the begin call has been issued; the outcome
        /// arrives later from OnConnectRequestCompleted. A false return means the begin failed, and
        /// in that case ErrorResponseReceived is also raised, if subscribed, before returning.
        /// </summary>
        public bool ConnectRequest(string uniqueDeviceTag, string invokeId, ConnectRequest request, FAAbortCallback abortCallback)
        {
            bool isSuccess = true;
            FAOperationStatusInfo statusInfo = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("BeginFunction STARTED - SessionID: {0} - UDT: {1} - InvokeID: {2}", mSessionId.ToString(), uniqueDeviceTag, invokeId), CLASS_NAME, "ConnectRequest()");
                // The state object carries the invoke id and tag to the completion callback, which
                // has no other way to know which request finished.
                CSAsyncObject asyncObject = new CSAsyncObject(invokeId, uniqueDeviceTag, true);
                // The abort callback is registered before the begin call so that an abort arriving
                // while the connect is in flight can find it. A later connect for the same tag
                // replaces it, also when the earlier connect or disconnect failed.
                AddAbortCallback(uniqueDeviceTag, abortCallback);
                // OnConnectRequestCompleted reads this CSAsyncObject back from AsyncState. If
                // GetServiceReference throws here, the request never starts and no completion
                // callback runs.
                GetServiceReference().BeginConnect(mSessionId, uniqueDeviceTag, invokeId, request, null, OnConnectRequestCompleted, asyncObject);                
            }
            catch (FaultException<FAOperationFault> faEx)
            {
                // A typed fault from the service carries its own ErrorInfo, which is used as is
                // and is not logged here.
                statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, faEx.Detail.Error);
                isSuccess = false;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "ConnectRequest()");
                // Any other failure, for example a null uniqueDeviceTag rejected by the abort map,
                // is wrapped in a CommunicationError warning carrying the exception message and
                // stack trace.
                ErrorInfo err = new ErrorInfo(ErrorType.CommunicationError, string.Format("Connect request Failed"), ex.Message, string.Format(""), ex.StackTrace, ErrorCriticality.Warning);
                statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, err);
                isSuccess = false;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("BeginFunction ENDED - SessionID: {0} - UDT: {1} - InvokeID: {2}", mSessionId.ToString(), uniqueDeviceTag, invokeId), CLASS_NAME, "ConnectRequest()");
            }
            // Runs on both paths; on success statusInfo is still null, so this only writes a debug
            // entry and raises nothing.
            OnErrorResponseReceived(uniqueDeviceTag, invokeId, statusInfo, ErrorReceivedFrom.ConnectRequest);
            return isSuccess;
        }                

        /// <summary>
        /// Starts a disconnect in the same way as ConnectRequest but registers no abort callback;
        /// the tag's callback is removed only when the disconnect completes.
        /// </summary>
        public bool DisconnectRequest(string uniqueDeviceTag, string invokeId, DisconnectRequest request)
        {            
            bool isSuccess = true;
            FAOperationStatusInfo statusInfo = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("BeginFunction STARTED - SessionID: {0} - UDT: {1} - InvokeID: {2}", mSessionId.ToString(), uniqueDeviceTag, invokeId), CLASS_NAME, "DisconnectRequest()");
                CSAsyncObject asyncObject = new CSAsyncObject(invokeId, uniqueDeviceTag, false);
                GetServiceReference().BeginDisconnect(mSessionId, uniqueDeviceTag, request, null, OnDisconnectRequestCompleted, asyncObject);                            
            }
            catch (FaultException<FAOperationFault> faEx)
            {
                statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, faEx.Detail.Error);
                isSuccess = false;
            }
            catch (CommunicationException ce)
            {
                // The typed fault catch above must stay first, since FaultException<T> derives
                // from CommunicationException.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ce.GetType().Name, ce.Source, ce.TargetSite, ce.Message), CLASS_NAME, "TransactionRequest()");
                // A channel failure with a known communication reference is reported as an abort
                // rather than as an error. A request with a non-empty CommunicationReference goes
                // to OnAbort and leaves statusInfo null, so no ErrorResponseReceived follows,
                // while a null request or a Guid.Empty reference takes the error branch.
                Guid communicationRef = request == null ? Guid.Empty : request.CommunicationReference;
                if (!Guid.Empty.Equals(communicationRef))
                {                    
                    OnAbort(uniqueDeviceTag, new FAAbortMessage(communicationRef));                    
                }
                else
                {
                    ErrorInfo err = new ErrorInfo(ErrorType.CommunicationError, string.Format("Disconnect request Failed"), ce.Message, string.Format(""), ce.StackTrace, ErrorCriticality.Warning);
                    statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, err);
                }
                isSuccess = false;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "DisconnectRequest()");
                ErrorInfo err = new ErrorInfo(ErrorType.CommunicationError, string.Format("Disconnect request Failed"), ex.Message, string.Format(""), ex.StackTrace, ErrorCriticality.Warning);
                statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, err);
                isSuccess = false;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("BeginFunction ENDED - SessionID: {0} - UDT: {1} - InvokeID: {2}", mSessionId.ToString(), uniqueDeviceTag, invokeId), CLASS_NAME, "DisconnectRequest()");
            }
            // As in ConnectRequest, a null statusInfo after success or after the abort branch
            // means nothing is raised.
            OnErrorResponseReceived(uniqueDeviceTag, invokeId, statusInfo, ErrorReceivedFrom.DisconnectRequest);
            return isSuccess;
        }

        /// <summary>
        /// Synchronous call that returns null on any failure. Faults and other exceptions are only
        /// logged, so callers must treat null as a failed query and not as an empty list.
        /// </summary>
        public List<FABusCategory> GetSupportedProtocols(string uniqueDeviceTag)
        {
            List<FABusCategory> supportedProtocols = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function STARTED - UDT: {0}", uniqueDeviceTag), CLASS_NAME, "GetSupportedProtocols()");
                supportedProtocols = GetServiceReference().GetSupportedProtocols(mSessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> faultEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", faultEx.GetType().Name, faultEx.Source, faultEx.TargetSite, faultEx.Message), CLASS_NAME, "GetSupportedProtocols()");
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "GetSupportedProtocols()");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ENDED - UDT: {0}", uniqueDeviceTag), CLASS_NAME, "GetSupportedProtocols()");
            }
            return supportedProtocols;
        }

        /// <summary>
        /// Starts a transaction for the request list and follows ConnectRequest's pattern for the
        /// bool return and the error event; results arrive through TransactionResponseReceived or
        /// ErrorResponseReceived.
        /// </summary>
        public bool TransactionRequest(string uniqueDeviceTag, string invokeId, List<TransactionRequest> request, Guid communicationReference)
        {           
            bool isSuccess = true;
            FAOperationStatusInfo statusInfo = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("BeginFunction STARTED - SessionID: {0} - UDT: {1} - InvokeID: {2} - CommunicationReference: {3}", mSessionId.ToString(), uniqueDeviceTag, invokeId, communicationReference.ToString()), CLASS_NAME, "TransactionRequest()");
                CSAsyncObject asyncObject = new CSAsyncObject(invokeId, uniqueDeviceTag, false);
                GetServiceReference().BeginCommunicationRequest(mSessionId, uniqueDeviceTag, invokeId, request, communicationReference, null, OnTransactionRequestCompleted, asyncObject);               
            }
            catch (FaultException<FAOperationFault> faEx)
            {
                statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, faEx.Detail.Error);
                isSuccess = false;
            }
            catch (CommunicationException ce)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ce.GetType().Name, ce.Source, ce.TargetSite, ce.Message), CLASS_NAME, "TransactionRequest()");
                // Every channel failure here becomes an abort for communicationReference. Unlike
                // DisconnectRequest there is no Guid.Empty check, so the abort message carries
                // whatever reference the caller passed, and statusInfo stays null so no error
                // event is raised.
                OnAbort(uniqueDeviceTag, new FAAbortMessage(communicationReference));                
                isSuccess = false;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "TransactionRequest()");
                ErrorInfo err = new ErrorInfo(ErrorType.CommunicationError, string.Format("Transaction request Failed"), ex.Message, string.Format(""), ex.StackTrace, ErrorCriticality.Warning);
                statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, err); 
                isSuccess = false;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("BeginFunction ENDED - SessionID: {0} - UDT: {1} - InvokeID: {2} - CommunicationReference: {3}", mSessionId.ToString(), uniqueDeviceTag, invokeId, communicationReference.ToString()), CLASS_NAME, "TransactionRequest()");
            }

            OnErrorResponseReceived(uniqueDeviceTag, invokeId, statusInfo, ErrorReceivedFrom.Transaction);
            return isSuccess;
        }

        /// <summary>
        /// Sends the abort synchronously and returns nothing. Any failure, including a failure to
        /// reconnect the proxy, is logged and swallowed, so the caller cannot tell whether the
        /// service received it.
        /// </summary>
        public void Abort(string uniqueDeviceTag, FAAbortRequest abortRequest)
        {            
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function STARTED - SessionID: {0} - UDT: {1}", mSessionId.ToString(), uniqueDeviceTag), CLASS_NAME, "Abort()");
                GetServiceReference().Abort(mSessionId, uniqueDeviceTag, abortRequest);
            }            
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "Abort()");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ENDED - SessionID: {0} - UDT: {1}", mSessionId.ToString(), uniqueDeviceTag), CLASS_NAME, "Abort()");
            }
        }
        /// <summary>
        /// Returns true only when CancelRequest returned without throwing. It sends just the invoke
        /// id, without the session id or device tag, and any exception yields false after being
        /// logged.
        /// </summary>
        public bool CancelTransaction(string invokeId)
        {
            bool isCancelSuccess = false;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function STARTED - SessionID: {0} - InvokeID: {1}", mSessionId.ToString(), invokeId), CLASS_NAME, "CancelTransaction()");
                GetServiceReference().CancelRequest(invokeId);
                isCancelSuccess = true;
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("isCancelSuccess is true"), CLASS_NAME, "CancelTransaction()");
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} {1} on {2}:{3} -- {4}",invokeId, ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "CancelTransaction()");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ENDED - SessionID: {0} - InvokeID: {1}", mSessionId.ToString(), invokeId), CLASS_NAME, "CancelTransaction()");
            }
            return isCancelSuccess;
        }

        /// <summary>
        /// Delivers an abort message to the callback that ConnectRequest registered for the tag. It
        /// is public and is also called locally by DisconnectRequest and TransactionRequest when
        /// the channel fails.
        /// </summary>
        public void OnAbort(string uniqueDeviceTag, FAAbortMessage abortMessage)
        {
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function STARTED - SessionID: {0} - UDT: {1}", mSessionId.ToString(), uniqueDeviceTag), CLASS_NAME, "OnAbort()");
            // The lookup returns null when no connect registered a callback for the tag or a
            // completed disconnect already removed it; that null is passed on to FireNotification
            // unchanged.
            FAAbortCallback abortCallback = GetAbortCallback(uniqueDeviceTag);
            FireNotification(abortCallback, new object[] { abortMessage });
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ENDED - SessionID: {0} - UDT: {1}", mSessionId.ToString(), uniqueDeviceTag), CLASS_NAME, "OnAbort()");
        }
        #endregion

        #region async callbacks

        /// <summary>
        /// Completion callback for BeginConnect, which may run on a thread other than the one that
        /// called ConnectRequest. A non-null response goes to ConnectResponseReceived; anything
        /// else becomes a failure status sent through ErrorResponseReceived.
        /// </summary>
        private void OnConnectRequestCompleted(IAsyncResult asyncResult)
        {
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("EndFunction STARTED"), CLASS_NAME, "OnConnectRequestCompleted()");
            // The state is the CSAsyncObject created in ConnectRequest. The method relies on it
            // being non-null, since it is also dereferenced after the try block.
            CSAsyncObject asyncObject = asyncResult.AsyncState as CSAsyncObject;
            FAOperationStatusInfo statusInfo = null;
            try
            {
                // EndConnect rethrows any fault the service returned, and the catches below turn
                // it into a failure status.
                ConnectResponse response = GetServiceReference().EndConnect(asyncResult);
                if (response != null)
                {
                    // If FireNotification throws, the exception is caught below too, so an error
                    // notification then follows the response notification.
                    FireNotification(ConnectResponseReceived, new object[] { asyncObject.UniqueDeviceTag, asyncObject.InvokeId, response });
                }
                else
                {
                    // A null response counts as a failure but carries no ErrorInfo.
                    statusInfo = new FAOperationStatusInfo(OperationStatus.Failure);
                }                
            }
            catch (FaultException<FAOperationFault> faEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", faEx.GetType().Name, faEx.Source, faEx.TargetSite, faEx.Message), CLASS_NAME, "OnConnectRequestCompleted()");
                statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, faEx.Detail.Error);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnConnectRequestCompleted()");
                ErrorInfo err = new ErrorInfo(ErrorType.CommunicationError, string.Format("Connect request Failed"), ex.Message, string.Format(""), ex.StackTrace, ErrorCriticality.Warning);
                statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, err);
            }            
            OnErrorResponseReceived(asyncObject.UniqueDeviceTag, asyncObject.InvokeId, statusInfo, ErrorReceivedFrom.ConnectRequest);
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("EndFunction ENDED"), CLASS_NAME, "OnConnectRequestCompleted()");
        }

        /// <summary>
        /// Same flow as OnConnectRequestCompleted for disconnect results, with the added step of
        /// dropping the tag's abort callback.
        /// </summary>
        private void OnDisconnectRequestCompleted(IAsyncResult asyncResult)
        {
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("EndFunction STARTED"), CLASS_NAME, "OnDisconnectRequestCompleted()");
            CSAsyncObject asyncObject = asyncResult.AsyncState as CSAsyncObject;
            FAOperationStatusInfo statusInfo = null;
            try
            {
                DisconnectResponse response = GetServiceReference().EndDisconnect(asyncResult);
                // Removed only after EndDisconnect returns, even when the response is null. If
                // EndDisconnect throws, the callback stays registered until a later disconnect
                // completes or a new connect replaces it.
                RemoveAbortCallback(asyncObject.UniqueDeviceTag);
                if (response != null)
                {
                    FireNotification(DisconnectResponseReceived, new object[] { asyncObject.UniqueDeviceTag, asyncObject.InvokeId, response });
                }
                else
                {
                    statusInfo = new FAOperationStatusInfo(OperationStatus.Failure); 
                }
            }
            catch (FaultException<FAOperationFault> faEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", faEx.GetType().Name, faEx.Source, faEx.TargetSite, faEx.Message), CLASS_NAME, "OnDisconnectRequestCompleted()");
                statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, faEx.Detail.Error);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnDisconnectRequestCompleted()");
                ErrorInfo err = new ErrorInfo(ErrorType.CommunicationError, string.Format("Disconnect request Failed"), ex.Message, string.Format(""), ex.StackTrace, ErrorCriticality.Warning);
                statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, err);
            }            
            OnErrorResponseReceived(asyncObject.UniqueDeviceTag, asyncObject.InvokeId, statusInfo, ErrorReceivedFrom.DisconnectRequest);
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("EndFunction ENDED"), CLASS_NAME, "OnDisconnectRequestCompleted()");
        }


        /// <summary>
        /// Same flow as OnConnectRequestCompleted for transaction results; the whole response list
        /// for the request list is passed on as one notification.
        /// </summary>
        private void OnTransactionRequestCompleted(IAsyncResult asyncResult)
        {
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("EndFunction STARTED"), CLASS_NAME, "OnTransactionRequestCompleted()");
            CSAsyncObject asyncObject = asyncResult.AsyncState as CSAsyncObject;
            FAOperationStatusInfo statusInfo = null;
            try
            {
                List<TransactionResponse> response = GetServiceReference().EndCommunicationRequest(asyncResult);
                if (response != null)
                {
                    FireNotification(TransactionResponseReceived, new object[] { asyncObject.UniqueDeviceTag, asyncObject.InvokeId, response });
                }
                else
                {
                    statusInfo = new FAOperationStatusInfo(OperationStatus.Failure);
                }
            }
            catch (FaultException<FAOperationFault> faEx)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", faEx.GetType().Name, faEx.Source, faEx.TargetSite, faEx.Message), CLASS_NAME, "OnTransactionRequestCompleted()");
                statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, faEx.Detail.Error);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "OnTransactionRequestCompleted()");
                ErrorInfo err = new ErrorInfo(ErrorType.CommunicationError, string.Format("Transaction request Failed"), ex.Message, string.Format(""), ex.StackTrace, ErrorCriticality.Warning);
                statusInfo = new FAOperationStatusInfo(OperationStatus.Failure, err);
            }            
            OnErrorResponseReceived(asyncObject.UniqueDeviceTag, asyncObject.InvokeId, statusInfo, ErrorReceivedFrom.Transaction);
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("EndFunction ENDED"), CLASS_NAME, "OnTransactionRequestCompleted()");
        }

        /// <summary>
        /// Raises ErrorResponseReceived only when there is a failure status and at least one
        /// subscriber; otherwise it writes debug entries saying which of the two was missing.
        /// Success paths call it with a null statusInfo, so for them it raises nothing.
        /// </summary>
        private void OnErrorResponseReceived(string uniqueDeviceTag, string invokeId, FAOperationStatusInfo statusInfo, ErrorReceivedFrom receivedFrom)
        {
            if (statusInfo == null)
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("statusInfo is null"), CLASS_NAME, "OnErrorResponseReceived()");
            if (ErrorResponseReceived == null)
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("ErrorResponseReceived is null"), CLASS_NAME, "OnErrorResponseReceived()");
            if (statusInfo != null && ErrorResponseReceived != null)
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("FireNotification(ErrorResponseReceived - UDT: {0} - InvokeId: {1}, statusInfo, ErrorType: {2})", uniqueDeviceTag, invokeId, receivedFrom.ToString()), CLASS_NAME, "OnErrorResponseReceived()");
                FireNotification(ErrorResponseReceived, new object[] { uniqueDeviceTag, invokeId, statusInfo, receivedFrom });
            }
        }               				
        #endregion

        #region Private Members
        /// <summary>
        /// Holds one abort callback per unique device tag, keyed with the default case-sensitive
        /// string comparison. A null tag is rejected with ArgumentNullException by each helper that
        /// touches the map.
        /// </summary>
        readonly Dictionary<string, FAAbortCallback> mAbortCallbackMap = new Dictionary<string, FAAbortCallback>();

        /// <summary>
        /// The map is created with the client, so every thread locks the same one, and shared by
        /// the add, get and remove helpers.
        /// </summary>
        private Dictionary<string, FAAbortCallback> AbortCallbackMap
        {
            get 
            {
                return mAbortCallbackMap;
            }            
        }

        /// <summary>
        /// A duplicate device tag gets the new callback, so the latest connect wins. Access is
        /// locked because connect requests and completion callbacks can run on different threads
        /// at the same time.
        /// </summary>
        private void AddAbortCallback(string uniqueDeviceTag, FAAbortCallback abortCallback)
        {
            // All three helpers lock the dictionary itself, and any new access to the map must
            // take the same lock.
            lock (AbortCallbackMap)
            {
                AbortCallbackMap[uniqueDeviceTag] = abortCallback;
            }
        }

        /// <summary>
        /// Returns null for an unknown tag instead of throwing, so OnAbort can be called for any
        /// tag.
        /// </summary>
        private FAAbortCallback GetAbortCallback(string uniqueDeviceTag)
        {
            FAAbortCallback abortCallback = null;
            lock (AbortCallbackMap)
            {
                if (AbortCallbackMap.ContainsKey(uniqueDeviceTag))
                {
                    abortCallback = AbortCallbackMap[uniqueDeviceTag];
                }
            }  
            return abortCallback;     
        }

        /// <summary>
        /// Removing an absent tag does nothing, so a repeated disconnect completion for the same
        /// tag leaves the map unchanged.
        /// </summary>
        private void RemoveAbortCallback(string uniqueDeviceTag)
        {
            lock (AbortCallbackMap)
            {
                if (AbortCallbackMap.ContainsKey(uniqueDeviceTag))
                {
                    AbortCallbackMap.Remove(uniqueDeviceTag);
                }
            }            
        }
        #endregion
    }
}

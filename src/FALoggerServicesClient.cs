/*
 * Acts as the client side of a duplex logging service. It sends UI audit, internal and trace log
 * entries to the service, and it raises local events when the service pushes business-layer audit
 * or trace entries back. The session id, the proxy field and the error and notification helpers
 * are inherited from the base class. This class supplies the service name and builds the duplex
 * channel factory and channel. Every outgoing call goes through GetServiceReference, whose
 * InitializeService creates the proxy and sends it the session id on first use only. Incoming
 * callbacks raise events only when IsEqualSession accepts their session id.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

using FA.PackageServer;
using FAService;
using FA.CommonUtil;
using FA;

namespace FA.ServiceClients
{
    /// <summary>
    /// Client to connect to FALoggerServices.
    /// Callbacks from the service can arrive on several threads at once and are not marshalled
    /// to the caller's synchronization context, so the event handlers behind them must cope
    /// with concurrent calls from worker threads.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FALoggerServicesClient : FAServiceClient, IFrameLogger, IFALoggerServiceCallback
    {
        readonly string CLASS_NAME = typeof(FALoggerServicesClient).FullName;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="sessionId">session Id</param>
        /// <param name="serverEventsDispatcher">IFAGeneralServerEventsDispatcher</param>
        /// <param name="syncContext">Synchronization context</param>
        public FALoggerServicesClient(Guid sessionId, IFAGeneralServerEventsDispatcher serverEventsDispatcher, System.Threading.SynchronizationContext syncContext)
            : base(sessionId, serverEventsDispatcher, syncContext)
        {
        }

        /// <summary>
        /// GetService Name
        /// </summary>
        /// <returns>Service name</returns>
        protected override string GetServiceName()
        {
            // Constant returned to the base class on every call; it is the only place this class
            // gives its service name.
            return "FALoggerServices";
        }

        /// <summary>
        /// CreateBindingFactory
        /// </summary>
        /// <param name="endPointAddress">endPointAddress</param>
        /// <param name="binding">Binding</param>
        /// <returns>Binding Factory</returns>
        protected override object CreateBindingFactory(string endPointAddress, Binding binding)
        {
            //Create channel factory only if it doesn't exist in cache
            DuplexChannelFactory<IFALoggerServices> tcpFactory = (DuplexChannelFactory<IFALoggerServices>)WCFConfigHelper.GetChannelFactory(endPointAddress);
            // The cache lookup and the cast above sit outside this try, so an exception from them
            // bypasses the logging in these handlers. One example is a factory of a different type
            // registered under the same address.
            try
            {
                // Every log entry in this class is tagged with the runtime type's full name and
                // the current method name found through reflection, so a subclass would log under
                // its own type name.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                //Create channel factory only if it doesn't exist in cache
                if (null == tcpFactory)
                {
                    // Reached only on a cache miss for this address; a hit skips creation and
                    // returns the shared factory as is.
                    Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Instantiating duplex channel factory for IFALoggerServices; remoteHostAddress: {0}", endPointAddress), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    // The factory keeps this instance as its default callback object, but
                    // CreateChannel passes an explicit InstanceContext, so callbacks reach
                    // whichever object that context wraps. Once registered, the factory is handed
                    // to any later client asking for the same address, which is why the cast above
                    // expects exactly this contract type there.
                    tcpFactory = new DuplexChannelFactory<IFALoggerServices>(this, binding, endPointAddress);

                    //Register the tcpFactory here
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, tcpFactory);
                }
            }
            catch (ArgumentNullException ane)
            {
                // ArgumentNullException, for example from a null binding or address passed to the
                // factory constructor, is logged in the same format as the general branch below.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ane.GetType().Name, ane.Source, ane.TargetSite, ane.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including one from registering the factory, is logged with
                // type, source, target site and message, then rethrown.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                // Runs on success and on rethrow alike, so each Function started entry is paired
                // with Function ended.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
            // Either the cached factory or the newly registered one; it is returned as object to
            // fit the override, and CreateChannel casts it back.
            return tcpFactory;
        }

        /// <summary>
        /// CreateChannel
        /// </summary>
        /// <param name="tcpFactory">tcpFactory</param>
        /// <param name="instanceContext">instanceContext</param>
        /// <returns>TCP channel</returns>
        protected override object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            // Stays null only when CreateChannel throws, and then the method rethrows, so callers
            // never get null from a failure here.
            IFALoggerServices objTcpChannel = null;
            // If tcpFactory is not a factory for IFALoggerServices, the as cast yields null and
            // the call throws NullReferenceException, which the general branch logs and rethrows.
            try
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                //Create channel using instance context of callback as input
                objTcpChannel = (tcpFactory as DuplexChannelFactory<IFALoggerServices>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException ioe)
            {
                // Handled the same way as the general branch; the separate catch only singles out
                // this exception type.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ioe.GetType().Name, ioe.Source, ioe.TargetSite, ioe.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception ex)
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
            return objTcpChannel;
        }

        /// <summary>
        /// InitializeService
        /// </summary>
        protected override void InitializeService()
        {
            // The null check on mTcpProxy means only the first call builds and initializes the
            // proxy; later calls just log entry and exit.
            try
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                //Initialize the service with respective instance context.
                if (null == mTcpProxy)
                {
                    // A fresh InstanceContext around this instance routes the service's callbacks
                    // to BLAuditTrailLogReceived and BLTraceLogReceived on this object. After this
                    // call mTcpProxy must hold an IFALoggerServices, or the as cast below gives
                    // null and Initialize throws NullReferenceException, which is logged and
                    // rethrown.
                    CreateBindingProxy(new InstanceContext(this));
                    //Initializing the caller
                    Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Initializing IFALoggerServices with sessinId = {0}", mSessionId), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    (mTcpProxy as IFALoggerServices).Initialize(mSessionId);
                }
            }
            catch (Exception ex)
            {
                // Failures from proxy creation or from the Initialize call on the service are
                // logged and passed on to the caller.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// GetServiceReference
        /// </summary>
        /// <returns>IFALoggerServices</returns>
        private IFALoggerServices GetServiceReference()
        {
            try
            {
                // Every outgoing call passes through here, so the first write also sets up and
                // initializes the connection.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                //Initialize the service
                InitializeService();
            }
            catch (Exception ex)
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
            // Direct cast outside the try: mTcpProxy is expected to be set by InitializeService
            // above, and a value of another type would throw InvalidCastException here.
            return (IFALoggerServices)mTcpProxy;
        }

        #region Events

        /// <summary>
        /// BLAuditLogReceivedHandler
        /// </summary>
        public event BLAuditLogReceivedHandler BLAuditLogReceivedHandlerEvent;

        /// <summary>
        /// BLTraceLogReceivedHandler
        /// </summary>
        public event BLTraceLogReceivedHandler BLTraceLogReceivedHandlerEvent;

        #endregion Events

        #region IFrameLogger

        /// <summary>
        /// WriteUiAuditLog
        /// </summary>
        /// <param name="DBKey">DB Key</param>
        /// <param name="auditTrailLoggerInfo">AuditTrailLoggerInfo</param>
        public void WriteUiAuditLog(string DBKey,FA.AuditTrailLoggerInfo auditTrailLoggerInfo)
        {
            
            try
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);

                // mSessionId from the base class is sent with each write, together with the DBKey
                // and entry as given by the caller.
                GetServiceReference().WriteUiAuditLog(mSessionId, DBKey, auditTrailLoggerInfo);
                              
            }
            catch (System.ServiceModel.FaultException<FAService.FaultContracts.FAOperationFault> e)
            {
                // A service-side operation fault is reported through FireError with an empty first
                // argument and the fault's Error detail. It skips the internal error log below,
                // because an exception rethrown from one catch is not seen by a sibling catch.
                FireError(string.Empty, e.Detail.Error);
                // Rethrown so the caller still learns the write failed.
                throw;
            }
            catch (Exception ex)
            {
                // Covers everything else, including failures while GetServiceReference sets up the
                // proxy.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// WriteUiInternalLog
        /// </summary>
        /// <param name="internalLoggerInfo">InternalLoggerInfo </param>
        public void WriteUiInternalLog(FA.InternalLoggerInfo internalLoggerInfo)
        {
            try
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
               
                // Same path as WriteUiAuditLog but without a DB key: the session id plus the
                // caller's entry.
                GetServiceReference().WriteUiInternalLog(mSessionId, internalLoggerInfo);
                              
            }
            catch (System.ServiceModel.FaultException<FAService.FaultContracts.FAOperationFault> e)
            {
                // Operation faults are reported through FireError and rethrown without an internal
                // error entry, as in WriteUiAuditLog.
                FireError(string.Empty, e.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
           
        }

        /// <summary>
        /// WriteUiTraceLog
        /// </summary>
        /// <param name="traceLoggerInfo">TraceLoggerInfo</param>
        public void WriteUiTraceLog(FA.TraceLoggerInfo traceLoggerInfo)
        {
            try
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);

                // Same path as the other writes: the proxy is created on first use and the session
                // id goes with the trace entry.
                GetServiceReference().WriteUiTraceLog(mSessionId, traceLoggerInfo);
                               
            }
            catch (System.ServiceModel.FaultException<FAService.FaultContracts.FAOperationFault> e)
            {
                // Reported and rethrown like the other writes' operation faults.
                FireError(string.Empty, e.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
        }

        #endregion IFrameLogger

        #region IFALoggerServiceCallback Members

        /// <summary>
        /// BLAuditTrailLogReceived
        /// </summary>
        /// <param name="sessionId">session Id</param>
        /// <param name="auditTrailLoggerInfo">auditTrailLoggerInfo</param>
        public void BLAuditTrailLogReceived(Guid sessionId, FA.AuditTrailLoggerInfo auditTrailLoggerInfo)
        {
            // Invoked by the service through the duplex channel, possibly on several threads at
            // once.
            try
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                // Callbacks carrying another session's id are ignored, so handlers see only
                // entries for this client's session.
                if (IsEqualSession(sessionId))
                {
                    // The entry is wrapped as the single element of the argument array handed to
                    // FireNotification, together with the event's current delegate.
                    FireNotification(BLAuditLogReceivedHandlerEvent, new object[] { auditTrailLoggerInfo });
                }
            }
            catch (Exception ex)
            {
                // Nothing is rethrown: a failure in the session check or in a handler is logged
                // here and never escapes the callback.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
            finally
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// BLTraceLogReceived
        /// </summary>
        /// <param name="sessionId">session Id</param>
        /// <param name="traceLoggerInfo">TraceLoggerInfo</param>
        public void BLTraceLogReceived(Guid sessionId, FA.TraceLoggerInfo traceLoggerInfo)
        {
            try
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                // Filtered by session the same way as audit callbacks.
                if (IsEqualSession(sessionId))
                {
                    // The trace entry is passed as the single argument for the trace event.
                    FireNotification(BLTraceLogReceivedHandlerEvent, new object[] { traceLoggerInfo });
                }
            }
            catch (Exception ex)
            {
                // Swallowed after logging, as in BLAuditTrailLogReceived.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
            finally
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
        }

        #endregion IFALoggerServiceCallback Members
    }
}

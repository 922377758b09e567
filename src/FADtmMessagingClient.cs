using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Runtime.CompilerServices;
using Fdt;
using Fdt.Frame.Storage;
using System.Threading;
using FAService;
using FAService.FaultContracts;
using Logging;
using System.Reflection;
using FA.Interfaces;
using FA.CommonUtil;

namespace FA.ServiceClients
{
    /// <summary>
    /// UseSynchronizationContext = false means server callbacks are not posted to a captured UI
    /// context and run on WCF worker threads. ConcurrencyMode.Multiple lets several callbacks run
    /// at once, so event handlers must be thread-safe.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FADtmMessagingClient : FAServiceClient, IDtmMessaging, IFADtmMessagingServicesCallback
    {
        #region Member Variables

        private readonly string CLASS_NAME = typeof(FADtmMessagingClient).FullName;

        #endregion

        #region Constructors
        /// <summary>
        /// FADtmMessagingClient constructor which initializes the session Id
        /// through a call to the base class.
        /// </summary>
        public FADtmMessagingClient(Guid sessionId,
                                  IFAGeneralServerEventsDispatcher serverEventsDispatcher,
                                  SynchronizationContext syncContext)
            : base(sessionId, serverEventsDispatcher, syncContext)
        {
        }
        #endregion

        #region Logging Helpers

        /// <summary>
        /// Logs the start of a function.
        /// </summary>
        private void LogFunctionEntry([CallerMemberName] string methodName = "")
        {
            // CallerMemberName fills in the calling method's name, so the entry and exit logs name
            // the public method, not this helper.
            Logger.LogInternalMessage(InternalLogCategory.Debug, "Function started", GetType().FullName, methodName);
        }

        /// <summary>
        /// Logs the end of a function.
        /// </summary>
        private void LogFunctionExit([CallerMemberName] string methodName = "")
        {
            Logger.LogInternalMessage(InternalLogCategory.Debug, "Function ended", GetType().FullName, methodName);
        }

        #endregion

        #region AbstractFAService Implementation

        /// <summary>
        /// Implemented abstract base class method from FAServiceClient.
        /// </summary>
        protected override string GetServiceName()
        {
            return "FADtmMessagingServices";
        }

        /// <summary>
        /// Creates a Binding Channel Factory for the FADtmMessagingServices
        /// </summary>
        /// <param name="endPointAddress">remote hostName</param>
        /// <param name="binding">TCP/IP Binding </param>
        /// <returns>Binding Channel Factory object</returns>
        protected override object CreateBindingFactory(string endPointAddress, Binding binding)
        {
            // Channel factories are cached per endpoint address and shared across client
            // instances. This lookup sits outside the try, so its failures are not logged here.
            // The cast throws if another factory type was registered under the same address.
            DuplexChannelFactory<IFADtmMessagingServices> tcpFactory = (DuplexChannelFactory<IFADtmMessagingServices>)
                WCFConfigHelper.GetChannelFactory(endPointAddress);

            try
            {
                LogFunctionEntry();

                // A factory is built and registered only on a cache miss. Later clients for the
                // same address reuse this one, including the binding and callback object it was
                // created with.
                if (tcpFactory == null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Instantiating duplex channel factory for IFADtmMessagingServices; remoteHostAddress: {0}",
                        endPointAddress), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    // This client is the callback object for the factory. CreateChannel passes its
                    // own InstanceContext, and that context decides where callbacks land for the
                    // channel it creates.
                    tcpFactory = new DuplexChannelFactory<IFADtmMessagingServices>(this, binding, endPointAddress);
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, tcpFactory);
                }
            } 
            catch (ArgumentNullException ane)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ane.GetType().Name, 
                    ane.Source, ane.TargetSite, ane.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message),
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                // The exit is logged in finally, so every entry log has a matching exit log even
                // when an exception is rethrown.
                LogFunctionExit();
            }

            return tcpFactory;
        }

        /// <summary>
        /// Creates Service channel from the service factory interface
        /// </summary>
        /// <param name="tcpFactory">TCP/IP Service Factory Interface</param>
        /// <param name="instanceContext">Callback Instance </param>
        /// <returns>Service Channel</returns>
        protected override object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            IFADtmMessagingServices tcpProxy = null;

            try
            {
                LogFunctionEntry();

                tcpProxy = (tcpFactory as DuplexChannelFactory<IFADtmMessagingServices>).CreateChannel
                                (instanceContext);
            }
            catch (InvalidOperationException ioe)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ioe.GetType().Name,
                    ioe.Source, ioe.TargetSite, ioe.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message),
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                LogFunctionExit();
            }

            return tcpProxy;

        }


        /// <summary>
        /// Initializes service channel and registers for callback.
        /// </summary>
        protected override void InitializeService()
        {
            try
            {
                LogFunctionEntry();
                // The proxy is rebuilt whenever it is missing or not Opened, which covers faulted
                // and closed channels. Every service call goes through here, so reconnection
                // happens lazily on the next call.
                if ((mTcpProxy == null) ||
                        ((mTcpProxy as ICommunicationObject).State != CommunicationState.Opened))
                {
                    // The rebuilt proxy gets a fresh InstanceContext wrapping this client, so
                    // callbacks on the new channel come back to this instance.
                    CreateBindingProxy(new InstanceContext(this));
                    Logger.LogInternalMessage(InternalLogCategory.Debug,
                        string.Format("Initializing IFADtmMessagingServices with sessinId = {0}", mSessionId),
                        GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    (mTcpProxy as IFADtmMessagingServices).Initialize(mSessionId);
                }
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message),
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                LogFunctionExit();
            }
        }

        /// <summary>
        /// This method gets the service reference.
        /// </summary>
        /// <returns>IFADtmMessagingServices interface</returns>
        private IFADtmMessagingServices GetServiceReference()
        {
            try
            {
                LogFunctionEntry();

                //Create a service proxy.
                this.InitializeService();
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message),
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                LogFunctionExit();
            }

            // The proxy is returned only after InitializeService has either opened it or thrown,
            // so callers never get a proxy that skipped Initialize.
            return (IFADtmMessagingServices)mTcpProxy;
        }
        #endregion

        #region IDtmMessaging Interface Implementation

        /// <summary>
        /// Asynchronous method (server-side - IDtmMessaging) to send messages to the server
        /// </summary>
        ///  <param name="uniqueDeviceTag">uniqueDeviceTag</param>
        /// <param name="request">the messages</param>
        /// <param name="transactionId">The transaction instance Id</param>
        /// <param name="callback">The callback function</param>
        /// <param name="asyncState">application-specific state information</param>
        /// <returns>IAsyncResult object</returns>
        public IAsyncResult BeginSendMessages(string uniqueDeviceTag, MemoryStream request, Guid transactionId,
            AsyncCallback callback, Object asyncState)
        {
            IAsyncResult ar = null;

            try
            {
                LogFunctionEntry();

                // The session id comes from this client rather than the caller. Every request is
                // therefore tied to the session given at construction.
                ar = GetServiceReference().BeginSendMessages(mSessionId, uniqueDeviceTag, request,
                                                                      transactionId, callback, asyncState);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name,
                    e.Source, e.TargetSite, e.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                LogFunctionExit();
            }

            return ar;
        }

        /// <summary>
        /// Asynchronous method to cancel ongoing operation performed by server
        /// </summary>
        /// <param name="transactionId">The transaction instance Id</param>
        public void CancelSendMessages(Guid transactionId)
        {
            try
            {
                LogFunctionEntry();

                GetServiceReference().CancelSendMessages(transactionId);
            }
            catch (FaultException<FAOperationCancelFailedFault> fecf)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Cancel SendMessages process failed: {0} on {1}:{2} -- {3}",
                    fecf.GetType().Name, fecf.Source, fecf.TargetSite, fecf.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message),
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw new FdtOperationFailedException("Error on cancelling send message", e);
            }
            finally
            {
                LogFunctionExit();
            }
        }

        /// <summary>
        /// Ends async operation of sending DTM messages to server
        /// </summary>
        /// <param name="asyncResult">Async result from server</param>
        /// <returns>Response from DTM</returns>
        public MemoryStream EndSendMessages(IAsyncResult asyncResult)
        {
            MemoryStream response = null;

            try
            {
                LogFunctionEntry();

                response = GetServiceReference().EndSendMessages(asyncResult);
            }
            //Cancellation is not an error rather a user's choice to let go an action!
            catch (FaultException<FAOperationCancelledFault> fec)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", fec.GetType().Name,
                    fec.Source, fec.TargetSite, fec.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            catch (FaultException<FAOperationFault> faoe)
            {
                throw new FdtOperationFailedException(faoe.Message, faoe.InnerException);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message),
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw new FdtOperationFailedException("Error on processing send message", e);
            }
            finally
            {
                LogFunctionExit();
            }

            return response;
        }

        /// <summary>
        /// Gets the DTM message types of a device
        /// </summary>
        /// <param name="uniqueDeviceTag">UniqueDeviceTag</param>
        /// <returns>FADtmMessageTypes dealing with messages filtering</returns>
        public FADtmMessageTypes GetDtmMessageTypes(string uniqueDeviceTag)
        {
            FADtmMessageTypes dtmMessageTypes = null;

            try
            {
                LogFunctionEntry();

                dtmMessageTypes = GetServiceReference().GetDtmMessageTypes(mSessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> fe)
            {
                throw new FdtOperationFailedException(fe.Message, fe.InnerException);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, 
                    e.Source, e.TargetSite, e.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                LogFunctionExit();
            }

            return dtmMessageTypes;
        }

        #endregion

        #region IDtmMessaging Events

        /// <summary>
        /// This event occurs when a Dtm driver issues event messages.
        /// </summary>
        public event DtmEventOccuredDelegate DtmEventOccuredEvent;

        /// <summary>
        /// This event notifies when the is any progress in the UI message handling.
        /// </summary>
        public event DtmMessageProgressDelegate DtmMessageProgressEvent;

        /// <summary>
        /// This event notifies when a transaction is committed.
        /// </summary>
        public event TransactionCommittedDelegate TransactionCommittedEvent;

        /// <summary>
        /// This event notifies when a transaction is started.
        /// </summary>
        public event TransactionStartedDelegate TransactionStartedEvent;

        /// <summary>
        /// This event notifies when a transaction is closed.
        /// </summary>
        public event TransactionClosedDelegate TransactionClosedEvent;

        #endregion

        #region IFADtmMessagingServicesCallback Implementation

        /// <summary>
        /// This event occurs when a Dtm driver issues event messages.
        /// </summary>
        /// <param name="sessionId">Session id of the device</param>
        /// <param name="uniqueDeviceTag">uniqueDeviceTag</param>
        /// <param name="eventMessages">Event Message as stream</param>
        public void OnDtmEventOccured(Guid sessionId, string uniqueDeviceTag, MemoryStream eventMessages)
        {
            try
            {
                LogFunctionEntry();
                // Notifications for a different session are dropped silently. Only events for the
                // session this client was built with reach subscribers.
                if (IsEqualSession(sessionId))
                {
                    // The delegate is copied to a local first. That way a handler unsubscribing on
                    // another thread between the null check and the call cannot cause a null
                    // invocation.
                    DtmEventOccuredDelegate handler = DtmEventOccuredEvent;
                    if (handler != null)
                        handler(uniqueDeviceTag, eventMessages);
                }
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name,
                    e.Source, e.TargetSite, e.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                LogFunctionExit();
            }
        }

        /// <summary>
        /// This event notifies when a transaction is closed.
        /// </summary>
        /// <param name="sessionId">Session id of the device</param>
        /// <param name="uniqueDeviceTag">uniqueDeviceTag</param>
        public void OnTransactionClosed(Guid sessionId, string uniqueDeviceTag)
        {
            try
            {
                LogFunctionEntry();
                //If Invoked in STA application proxy, marshal the call to meaningful thread
                if (IsEqualSession(sessionId))
                    FireNotification(this.TransactionClosedEvent, uniqueDeviceTag);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name,
                    e.Source, e.TargetSite, e.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                LogFunctionExit();
            }
        }

        /// <summary>
        /// This event notifies when a transaction is committed.
        /// </summary>
        /// <param name="sessionId">Session id of the device</param>
        /// <param name="uniqueDeviceTag">UniqueDeviceTag</param>
        /// <param name="changedDataSubsetsInfo">List of Changed data subsets</param>
        public void OnTransactionCommitted(Guid sessionId, string uniqueDeviceTag,
                                           FdtList<DataSubsetInfo> changedDataSubsetsInfo)
        {
            try
            {
                LogFunctionEntry();
                //If Invoked in STA application proxy, marshal the call to meaningful thread
                if (IsEqualSession(sessionId))
                    FireNotification(this.TransactionCommittedEvent, uniqueDeviceTag, changedDataSubsetsInfo);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name,
                    e.Source, e.TargetSite, e.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                LogFunctionExit();
            }
        }

        /// <summary>
        /// This event notifies when a transaction is started.
        /// </summary>
        /// <param name="sessionId">Session id of the device</param>
        /// <param name="uniqueDeviceTag">uniqueDeviceTag</param>
        public void OnTransactionStarted(Guid sessionId, string uniqueDeviceTag)
        {
            try
            {
                LogFunctionEntry();
                //If Invoked in STA application proxy, marshal the call to meaningful thread
                if (IsEqualSession(sessionId))
                    FireNotification(this.TransactionStartedEvent, uniqueDeviceTag);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name,
                    e.Source, e.TargetSite, e.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                LogFunctionExit();
            }
        }

        /// <summary>
        /// Fires the DtmMessageProgress event with the UI messaging progress information
        /// </summary>
        /// <param name="progressInfo">UI messaging progress information</param>
        public void OnUiMessageProgress(FAProgressInfo<MemoryStream> progressInfo)
        {
            // Progress callbacks carry no session id, so they are not filtered by session. Every
            // subscriber on this client receives all progress reports delivered to it.
            try
            {
                LogFunctionEntry();
                FireNotification(this.DtmMessageProgressEvent, progressInfo);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name,
                    e.Source, e.TargetSite, e.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                LogFunctionExit();
            }
        }
        #endregion
    }
}

/*
 * Keeps a client session with a remote duplex session service over the platform's service-channel
 * stack, and receives its server callbacks. Register obtains a session id and a ping interval from
 * the server, stores the id, and starts a timer that sends that id back to the server at each
 * interval until Unregister or Dispose stops it. Each outgoing call first goes through
 * GetServiceReference, which rebuilds the proxy whenever it is missing or no longer open. The
 * session id, the proxy and the timer are shared between the caller's thread, timer threads and
 * callback threads, so Register must come before any ping can carry a valid id.
 */
using System;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;

using FA.Interfaces;
using FA.DataTypes;
using FAService.FaultContracts;

using Logging;

namespace FA.ServiceClients
{
    /// <summary>
    /// Callbacks from the server run on service threads, possibly several at once, and are not
    /// marshalled to any UI synchronization context, so handlers of ServiceShutdownEvent must do
    /// their own thread switching.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FrameSession : FAServiceClient, IFrameSession, FAService.IFASessionCallback
    {
        #region Private Member Variables
        /// <summary>
        /// Log source name for the public session methods; the other methods log under
        /// GetType().FullName instead.
        /// </summary>
        readonly string CLASS_NAME = typeof(FrameSession).FullName;

        /// <summary>
        /// Periodic keep-alive timer; it is null when no registration is active or when the server
        /// returned an interval of zero.
        /// </summary>
        Timer mSignalActiveSessionTimer;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public FrameSession(IFAGeneralServerEventsDispatcher serverEventsDispatcher, SynchronizationContext syncContext)
            : base(serverEventsDispatcher, syncContext)
        {
        }
        #endregion

        #region Overrides
        protected override string GetServiceName()
        {
            return "FASession";
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed before the base class tears down the connection, so no ping
            // starts against a closing proxy; any disposal error is swallowed so that base.Dispose
            // still runs.
            if (mSignalActiveSessionTimer != null)
            {
                try
                {
                    mSignalActiveSessionTimer.Dispose();
                }
                catch { }
                mSignalActiveSessionTimer = null;
            }
            base.Dispose(disposing);
        }

        protected override object CreateBindingFactory(string endPointAddress, Binding binding)
        {
            // Factories are cached per endpoint address, so every session to the same address
            // reuses one factory instead of building a new one.
            DuplexChannelFactory<FAService.IFASession> tcpFactory = 
                (DuplexChannelFactory<FAService.IFASession>)CommonUtil.WCFConfigHelper.GetChannelFactory(endPointAddress);
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function STARTED"), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                if (tcpFactory == null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Instantiating duplex channel factory for IFASession; remoteHostAddress: {0}", endPointAddress), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    // The factory is built with this instance as the callback object, which is how
                    // server calls reach OnServiceShutdown and NotifyServerEvents.
                    tcpFactory = new DuplexChannelFactory<FAService.IFASession>(this, binding, endPointAddress);
                    CommonUtil.WCFConfigHelper.RegisterChannelFactory(endPointAddress, tcpFactory);
                }
            }
            catch (ArgumentNullException ane)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ane.GetType().Name, ane.Source,
                    ane.TargetSite, ane.Message), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw ane;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source,
                    e.TargetSite, e.Message), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw e;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ENDED"), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            return tcpFactory;
        }

        protected override object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            FAService.IFASession tcpProxy = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function STARTED"), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // The channel is tied to the given InstanceContext, and that context carries the
                // callback object for the duplex connection.
                tcpProxy = (tcpFactory as DuplexChannelFactory<FAService.IFASession>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException ioe)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ioe.GetType().Name, ioe.Source,
                    ioe.TargetSite, ioe.Message), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw ioe;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source,
                    e.TargetSite, e.Message), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw e;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ENDED"), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return tcpProxy;
        }

        protected override void InitializeService()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function STARTED"), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // A proxy that exists but is not Opened, for example Faulted or Closed after a
                // communication error, is replaced, so one broken connection does not make every
                // later call fail.
                if (mTcpProxy == null || ((ICommunicationObject)mTcpProxy).State != CommunicationState.Opened)
                {
                    CreateBindingProxy(new InstanceContext(this));
                }
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source,
                    e.TargetSite, e.Message), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw e;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ENDED"), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }
        #endregion

        #region IFrameSession Implementation
        /// <summary>
        /// This method registers a client application with the server
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="clientAppInfo"></param>
        /// <param name="additionalInfo"></param>
        /// <param name="activeSignalInterval"></param>
        /// <returns></returns>
        public Guid Register(FAUserInfo userInfo,
            FAClientAppInfo clientAppInfo,
            AdditionalInfo additionalInfo,
            ref int activeSignalInterval)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Server registration STARTED with ping interval time : {0}", activeSignalInterval.ToString()), CLASS_NAME, "Register");
                // The interval is passed by reference and the server may change it; the value
                // after the call is the one used for the timer and the one handed back to the
                // caller.
                mSessionId = GetServiceReference().Register(userInfo, clientAppInfo, additionalInfo, ref activeSignalInterval);
                // The timer starts only after mSessionId is assigned, so the first ping already
                // carries the new id.
                StartAliveNotification(activeSignalInterval);
                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Server registration ENDED - SessionID: {0} with ping interval time : {1}", mSessionId.ToString(), activeSignalInterval.ToString()), CLASS_NAME, "Register");
            }
            catch (FaultException<FAClientRegFault> ce)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ce.GetType().Name, ce.Source,
                    ce.TargetSite, ce.Message), CLASS_NAME, "Register");
                // A registration fault from the server is turned into FAServerRegFailedException
                // carrying the fault's error description, so callers need not know the service
                // fault types.
                throw new FAServerRegFailedException(ce.Detail.Error.Description);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source,
                    e.TargetSite, e.Message), CLASS_NAME, "Register");
                throw e;
            }
            return mSessionId;
        }

        /// <summary>
        /// This method unregisters a client application with the server
        /// </summary>
        /// <param name="sessionId"></param>
        public void Unregister(Guid sessionId)
        {
            Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Server unregistration STARTED - SessionID: {0}", mSessionId.ToString()), CLASS_NAME, "Unregister");
            // Pinging ends with the session; the next Register starts it again.
            mSignalActiveSessionTimer?.Dispose();
            mSignalActiveSessionTimer = null;
            // The session id sent is the one stored by Register.
            GetServiceReference().Unregister(mSessionId);
            Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Server unregistration ENDED - SessionID: {0}", mSessionId.ToString()), CLASS_NAME, "Unregister");
        }

        public event ServiceShutdownDelegate ServiceShutdownEvent;
        #endregion
        #region IFASeesionCallback Implementation
        /// <summary>
        /// This method notifies registered client applications of any events from the server
        /// </summary>
        /// <param name="message"></param>
        public void NotifyServerEvents(string message)
        {
        }

        public void OnServiceShutdown()
        {
            Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Service shutdown STARTED"), CLASS_NAME, "OnServiceShutdown");
            // Subscribers to ServiceShutdownEvent are notified before the error report is raised.
            FireNotification(ServiceShutdownEvent);
            FireError(string.Empty,
                       new ErrorInfo(ErrorType.CriticalError,
                        "Server has shutdown",
                        string.Empty,
                        "Please restart the server", string.Empty, ErrorCriticality.Low));
            Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Service shutdown ENDED"), CLASS_NAME, "OnServiceShutdown");
        }
        #endregion

        #region Private Methods
        private FAService.IFASession GetServiceReference()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function STARTED"), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // Every public call and every ping passes through here, so the proxy is checked
                // and rebuilt if needed before each use.
                InitializeService();
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source,
                    e.TargetSite, e.Message), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw e;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, string.Format("Function ENDED"), this.GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            // The base-class proxy is cast to the session contract; it is the channel built in
            // CreateChannel.
            return (FAService.IFASession)mTcpProxy;
        }

        private void StartAliveNotification(int notificationPeriod)
        {
            // The timer of an earlier registration stops, so only the current session is pinged.
            mSignalActiveSessionTimer?.Dispose();
            mSignalActiveSessionTimer = null;

            // An interval of zero from the server means no keep-alive is wanted, so no timer is
            // created.
            if (notificationPeriod == 0)
            {
                return;
            }

            TimerCallback timerDelegate = new TimerCallback(SignalActiveSession);
            // The interval is used as both due time and period in milliseconds; for example, 30000
            // means the first ping after 30 seconds and then one every 30 seconds. A value of
            // Timeout.Infinite (-1) creates a timer that never fires, and other negative values
            // make the Timer constructor throw.
            mSignalActiveSessionTimer = new Timer(timerDelegate, null, notificationPeriod, notificationPeriod);
        }

        /// <summary>
        /// This method allows to check your Session Keep alive 
        /// </summary>
        /// <param name="obj"></param>
        private void SignalActiveSession(object obj)
        {
            // Runs on a thread-pool thread for each timer tick; two ticks can overlap if one ping
            // takes longer than the interval.
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Pinging server STARTED - SessionID: {0}", mSessionId.ToString()), CLASS_NAME, "SignalActiveSession");
                GetServiceReference().SignalActiveSession(mSessionId);
                Logger.LogInternalMessage(InternalLogCategory.Function, string.Format("Pinging server ENDED - SessionID: {0}", mSessionId.ToString()), CLASS_NAME, "SignalActiveSession");
            }
            catch (Exception e)
            {
                // All ping errors are logged and dropped, because an exception escaping a
                // thread-pool timer callback would end the process; the timer keeps running, and
                // the next tick rebuilds the proxy through GetServiceReference.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Server ping failed : {0}", e.Message), CLASS_NAME, "SignalActiveSession");
            }
        }
        #endregion
    }
}

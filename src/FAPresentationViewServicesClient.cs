/*
 * Serves as the client-side duplex proxy to the FAPresentationViewServices service and as the
 * callback object that service calls into. The base FAServiceClient drives setup through the
 * overridden hooks: a DuplexChannelFactory is reused or created per endpoint address, a channel is
 * opened from it, and the proxy is rebuilt and sent Initialize whenever it is missing or not
 * Opened. Incoming callbacks are filtered by session and turned into IFrameEvents events through
 * FireNotification. Callbacks that return a value block on an AutoResetEvent of their own until
 * the handler has written the result, and every callback logs and swallows its own exceptions.
 */
using FA.CommonUtil;
using FA.CommonUtil.Utility;
using FAService;
using FAService.Interfaces;
using Fdt.Dtm.Functions;
using Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Windows;

namespace FA.ServiceClients
{
    /// <summary>
    /// Service Proxy for FA Server Communication
    /// Acts like duplex client i.e. service and Client for XXXX Business Objects/Services
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FAPresentationViewServicesClient : FAServiceClient, IFrameEvents, FAService.IFAPresentationViewServicesCallback
    {
        #region Fileds

        /// <summary>
        /// Holds class name for logging purpose
        /// </summary>
        private readonly string CLASS_NAME = typeof(FAPresentationViewServicesClient).FullName;

        /// <summary>
        /// Assigned only in the constructor and sent to the remote Initialize call each time
        /// InitializeService rebuilds the proxy.
        /// </summary>
        private bool mHasFrameUi;

        #endregion Fields

        #region Ctor

        /// <summary>
        /// Session id, dispatcher and synchronization context go to the base class; only the
        /// frame-UI flag is kept here.
        /// </summary>
        public FAPresentationViewServicesClient(Guid sessionId, IFAGeneralServerEventsDispatcher serverEventsDispatcher, bool hasFrameUi, SynchronizationContext syncContext) : base(sessionId, serverEventsDispatcher, syncContext)
        {
            mHasFrameUi = hasFrameUi;
        }

        #endregion Ctor

        #region FAServiceClient implementation

        /// <summary>
        /// Fixed name returned for the base class's service-name hook.
        /// </summary>
        protected override String GetServiceName() { return "FAPresentationViewServices"; }


        /// <summary>
        /// Returns the factory for an endpoint, reusing one registered in WCFConfigHelper under the
        /// same address. The lookup runs before the try, so an exception from it is neither logged
        /// nor traced here.
        /// </summary>
        protected override object CreateBindingFactory(string endPointAddress, Binding binding)
        {
            var factory = WCFConfigHelper.GetChannelFactory(endPointAddress) as DuplexChannelFactory<IFAPresentationViewServices>;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function started", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // The 'as' cast gives null both when nothing is registered and when the registered
                // object is not a DuplexChannelFactory<IFAPresentationViewServices>, so either
                // case builds and registers a new factory.
                if (null == factory)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Trace, $"Instantiating duplex channel factory for IFAPresentationViewServices; remoteHostAddress: {endPointAddress}", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    // Passing this as the callback object makes channels from this factory deliver
                    // service callbacks to this instance.
                    factory = new DuplexChannelFactory<IFAPresentationViewServices>(this, binding, endPointAddress);
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, factory);
                }
            }
            catch (ArgumentNullException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // Rethrown with 'throw;' after logging, so the original stack trace reaches the
                // caller; the general catch below does the same.
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function ended", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            return factory;
        }

        /// <summary>
        /// tcpFactory is expected to be the object CreateBindingFactory returned. If it is of
        /// another type the 'as' cast yields null, the CreateChannel call throws
        /// NullReferenceException, and the general catch logs and rethrows it.
        /// </summary>
        protected override Object CreateChannel(Object tcpFactory, InstanceContext instanceContext)
        {
            IFAPresentationViewServices tcpProxy = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function started", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // The instance context from the caller decides which object receives callbacks on
                // this channel; InitializeService passes one wrapping this instance.
                tcpProxy = (tcpFactory as DuplexChannelFactory<IFAPresentationViewServices>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function ended", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            return tcpProxy;
        }

        protected override void InitializeService()

        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function started", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // A proxy in any state other than Opened, such as Created, Faulted or Closed, is
                // replaced instead of reused. When the proxy is already Opened, Initialize is not
                // sent again.
                if (null == mTcpProxy || (mTcpProxy as ICommunicationObject).State != CommunicationState.Opened)
                {
                    // A fresh InstanceContext around this instance is made for each rebuild so
                    // callbacks on the new channel come back here. Initialize then runs against
                    // whatever CreateBindingProxy left in mTcpProxy, so that call must assign the
                    // field.
                    CreateBindingProxy(new InstanceContext(this));
                    Logger.LogInternalMessage(InternalLogCategory.Trace, $"Initializing IFAPresentationViewServices with sessinId = {mSessionId}", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    (mTcpProxy as IFAPresentationViewServices).Initialize(mSessionId, mHasFrameUi);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // Rethrown so GetServiceReference and the base class see the failure after it is
                // logged.
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function ended", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Returns service reference for remote service
        /// </summary>
        IFAPresentationViewServices GetServiceReference()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function started", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // Every request for the reference goes through InitializeService, so a closed or
                // faulted proxy is rebuilt and initialized before it is handed out.
                InitializeService();
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function ended", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            // The cast returns the proxy InitializeService just checked or replaced.
            return mTcpProxy as IFAPresentationViewServices;
        }

        #endregion FAServiceClient implementation

        #region IUserPresentationViewServices Implementation

        /// <inheritDoc/>
        public bool CancelProgress(Guid progressId)
        {
            throw new NotImplementedException();
        }

        #endregion IUserPresentationViewServices Implementation

        #region APIs with callback events

        #region APIs with Async callback events to client

        #endregion APIs with Async callback events to client

        #region IFrameEvents Implementation

        #region Events

        /// <inheritDoc/>
        public event CloseNonModalUiHandler CloseNonModalUiEvent;

        /// <inheritDoc/>
        public event OpenModalUiHandler OpenModalUiEvent;

        /// <inheritDoc/>
        public event OpenNonModalUiHandler OpenNonModalUiEvent;

        /// <inheritDoc/>
        public event ShowMessageBoxHandler ShowMessageBoxEvent;

        /// <inheritDoc/>
        public event ShowProgressHandler ShowProgressEvent;

        /// <inheritDoc/>
        public event UpdateProgressHandler UpdateProgressEvent;

        #endregion Events

        #region IFAPresentationViewServicesCallback Implementation

        /// <summary>
        /// Begins an asynchronous call to get audit reason from the channel using the supplied state object.
        /// </summary>
        public IAsyncResult BeginGetAuditReason(Guid sessionId, string uniqueDeviceTag, FAAuditEventInfo auditEventInfo, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Ends an asynchronous call to get audit reason.
        /// </summary>
        public string EndGetAuditReason(IAsyncResult asyncResult)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Called to inform interested parties that the online state of the presentation has changed.
        /// </summary>
        public void OnPresentationStateChanged(Guid sessionId, String uniqueDeviceTag, FAPresentationOnlineState OnlineState)
        {
         
        }

        /// <summary>
        /// Called to inform interested parties that a status item has changed.
        /// </summary>
        public void OnStatusItemChanged(Guid sessionId, FAStatusItem statusItem)
        {
        
        }

        /// <summary>
        /// Requests the hosting frame to open a DTM UI.
        /// </summary>
        public void OpenDtmUi(Guid sessionId, String uniqueDeviceTag, UiFunction function)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function started", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // Callbacks with a different session id are dropped without notice; the same check
                // guards every callback that raises an event.
                if (IsEqualSession(sessionId))
                {
                    // The non-modal open only raises OpenNonModalUiEvent with the tag and function
                    // and returns, without waiting for a handler or a result.
                    FireNotification(OpenNonModalUiEvent, uniqueDeviceTag, function);
                }
            }
            catch (Exception ex)
            {
                // Logged and not rethrown, so the service side of this callback gets no fault
                // back.
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function ended", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Requests the hosting frame to close a DTM UI.
        /// </summary>
        public void CloseDtmUi(Guid sessionId, String uniqueDeviceTag, Guid invokeId)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function started", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                if (IsEqualSession(sessionId))
                {
                    // invokeId identifies the UI to close and is passed to CloseNonModalUiEvent
                    // unchanged.
                    FireNotification(CloseNonModalUiEvent, uniqueDeviceTag, invokeId);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function ended", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Requests the hosting frame to open a DTM UI as modal dialog.
        /// </summary>
        public FunctionResult OpenDtmUiModal(Guid sessionId, String uniqueDeviceTag, UiFunction function)
        {
            // Stays null when the session does not match, when no OpenModalUiEvent subscriber
            // exists, or when an exception occurs; the lambda below writes it through the captured
            // local.
            FunctionResult functionResult = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function started", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);

                if (IsEqualSession(sessionId))
                {
                    // Each modal request waits on a wait handle of its own, so overlapping modal
                    // requests cannot wait on or set each other's handle.
                    using (AutoResetEvent openDtmUiEvent = new AutoResetEvent(false))
                    {
                        // The handler runs inside the Action given to FireNotification while this
                        // thread waits for its signal below; the closure lets the handler's out
                        // argument land in functionResult.
                        FireNotification(new Action(() =>
                        {
                            OpenDtmUiModalHandler(openDtmUiEvent, uniqueDeviceTag, function, out functionResult);
                        }));

                        // Unlike ShowMessageBox and ShowProgress, this wait goes through
                        // ThreadUtility.DoEvents.
                        ThreadUtility.DoEvents(() =>
                        {
                            // The handler sets the event in every case, also without an
                            // OpenModalUiEvent subscriber or when the subscriber throws.
                            openDtmUiEvent.WaitOne(Timeout.Infinite);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function ended", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            return functionResult;
        }

        /// <summary>
        /// Runs the OpenModalUiEvent subscribers and hands their result to OpenDtmUiModal through
        /// the out parameter.
        /// </summary>
        private void OpenDtmUiModalHandler(AutoResetEvent openDtmUiEvent, string uniqueDeviceTag, UiFunction function, out FunctionResult functionResult)
        {
            functionResult = null;
            try
            {
                // Without a subscriber the result stays null.
                if (OpenModalUiEvent != null)
                {
                    OpenUiModalEventArgs args = new OpenUiModalEventArgs(uniqueDeviceTag, function);

                    // Subscribers get a null sender and must set args.Result before they return,
                    // since it is read right after the call; with several subscribers the args
                    // object is shared, so the last one to set Result wins.
                    OpenModalUiEvent(null, args);

                    functionResult = args.Result;
                }
            }
            finally
            {
                // Releases the wait in OpenDtmUiModal, also when there is no subscriber or it
                // throws.
                openDtmUiEvent.Set();
            }
        }

        /// <summary>
        /// Request the hosting frame to display a message box to the user.
        /// </summary>
        public MessageBoxResult ShowMessageBox(Guid sessionId, string uniqueDeviceTag, string messageBoxText, string caption,
            MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            // None is returned when the session does not match, when no handler answered, or after
            // an error.
            MessageBoxResult messageResult = MessageBoxResult.None;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function started", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);

                if (IsEqualSession(sessionId))
                {
                    // A wait handle of its own per request, so concurrent message box requests
                    // cannot overwrite each other's handle.
                    using (AutoResetEvent showMsgBoxEvent = new AutoResetEvent(false))
                    {
                        // The handler writes messageResult through the closure before it sets the
                        // event, so the read after WaitOne sees its value.
                        FireNotification(new Action(() =>
                        {
                            ShowMessageBoxHandler(showMsgBoxEvent, uniqueDeviceTag, messageBoxText, caption, button, icon, defaultResult, out messageResult);
                        }));

                        // No timeout: the handler sets the event in every case, also without a
                        // ShowMessageBoxEvent subscriber.
                        showMsgBoxEvent.WaitOne();
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so the service receives whatever messageResult holds, None
                // unless the handler already wrote a result.
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function ended", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            return messageResult;
        }

        /// <summary>
        /// Invokes ShowMessageBoxEvent with the request data and reports its return value through
        /// result.
        /// </summary>
        private void ShowMessageBoxHandler(AutoResetEvent showMsgBoxEvent, string uniqueDeviceTag, string messageBoxText, string caption,
            MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, out MessageBoxResult result)
        {
            result = MessageBoxResult.None;

            try
            {
                // Without a subscriber the result stays None.
                if (ShowMessageBoxEvent != null)
                {
                    // The event delegate returns a value; with several subscribers all run in turn
                    // but only the last one's return value is kept.
                    result = ShowMessageBoxEvent(uniqueDeviceTag, messageBoxText, caption, button, icon, defaultResult);
                }
            }
            finally
            {
                // Signalled only after the handler returns, so the waiting caller reads the final
                // result; also without a subscriber or when it throws.
                showMsgBoxEvent.Set();
            }
        }

        /// <summary>
        /// Request the hosting frame to display a progress bar to the user.
        /// </summary>
        public Guid ShowProgress(Guid sessionId, string uniqueDeviceTag, string message)
        {
            // Guid.Empty is returned when the session does not match, when no subscriber supplied
            // an id, or after an error.
            Guid progressId = Guid.Empty;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function started", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);

                if (IsEqualSession(sessionId))
                {
                    // A wait handle of its own per request, so concurrent progress requests cannot
                    // overwrite each other's handle.
                    using (AutoResetEvent showProgressEvent = new AutoResetEvent(false))
                    {
                        // The handler assigns progressId through the closure before it sets the
                        // event the wait below blocks on.
                        FireNotification(new Action(() =>
                        {
                            ShowProgressHandler(showProgressEvent, uniqueDeviceTag, message, out progressId);
                        }));

                        // No timeout: the handler sets the event in every case, also without a
                        // ShowProgressEvent subscriber.
                        showProgressEvent.WaitOne();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function ended", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            return progressId;
        }

        /// <summary>
        /// Asks the ShowProgressEvent subscriber for a progress id and reports it through
        /// progressId.
        /// </summary>
        private void ShowProgressHandler(AutoResetEvent showProgressEvent, string uniqueDeviceTag, string message, out Guid progressId)
        {
            progressId = Guid.Empty;

            try
            {
                // Without a subscriber the id stays Guid.Empty.
                if (ShowProgressEvent != null)
                {
                    // As with the message box, only the last subscriber's returned id survives
                    // when several are attached.
                    progressId = ShowProgressEvent(uniqueDeviceTag, message);
                }
            }
            finally
            {
                // Signalled after the handler supplied an id, also without a subscriber or when it
                // throws.
                showProgressEvent.Set();
            }
        }

        /// <summary>
        /// Requests the hosting frame to update progress information in an open progress dialog.
        /// </summary>
        public void UpdateProgress(Guid sessionId, Guid progressId, FAProgressInfo progressInfo)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function started", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                if (IsEqualSession(sessionId))
                {
                    // No wait handle is used here, unlike ShowProgress; progressId and
                    // progressInfo are passed to UpdateProgressEvent unchanged.
                    FireNotification(UpdateProgressEvent, progressId, progressInfo);
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed like the other callbacks.
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function ended", this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Called to inform interested parties that events are added to the event list.
        /// </summary>
        public void UpdateEvent(Guid sessionId, List<string> eventMessages)
        {
        }

          #endregion IFAPresentationViewServicesCallback Implementation

        #endregion IFrameEvents Implementation

        #endregion APIs with callback events
    }
}

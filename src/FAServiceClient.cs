using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Reflection;
using FA.CommonUtil;
using FA.CommonUtil.Utility;
using Logging;

namespace FA.ServiceClients
{   

    /// <summary>
    /// Callbacks may run concurrently on WCF threads, which is why both transaction maps are only
    /// touched under their own locks below.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public abstract class FAServiceClient : WCFClientBase
    {
        #region Members

        private readonly string CLASS_NAME = typeof(FAServiceClient).FullName;

        protected Guid mSessionId;
        protected SynchronizationContext mSyncContext;
        /// <summary>
        /// These two maps are kept as mirror images: each pending request is stored both by
        /// transaction id and by its IAsyncResult, so a callback can be matched from either side.
        /// </summary>
        private Dictionary<Guid, IAsyncResult> mTransactionIdMap;
        private Dictionary<IAsyncResult, Guid> mAsyncResultMap;

        private IFAGeneralServerEventsDispatcher mGeneralServerEventsDispatcher;

        #endregion
        #region Constructors
        /// <summary>
        /// This overload leaves mSessionId at Guid.Empty.
        /// </summary>
        public FAServiceClient(IFAGeneralServerEventsDispatcher serverEventsDispatcher, SynchronizationContext syncContext)
        {
            mTransactionIdMap = new Dictionary<Guid, IAsyncResult>();
            mAsyncResultMap = new Dictionary<IAsyncResult, Guid>();

            mGeneralServerEventsDispatcher = serverEventsDispatcher;
            mSyncContext = syncContext;
        }

        public FAServiceClient(Guid sessionId, IFAGeneralServerEventsDispatcher serverEventsDispatcher, SynchronizationContext syncContext)
        {       
            mSessionId = sessionId;

            mTransactionIdMap = new Dictionary<Guid, IAsyncResult>();
            mAsyncResultMap = new Dictionary<IAsyncResult, Guid>();

            mGeneralServerEventsDispatcher = serverEventsDispatcher;
            mSyncContext = syncContext;
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// This function will add a transactionId and corresponding IAsynResult that is going be triggered when client receives a callback from the service.
        /// This will help client to track whether the WCF callback is from one of his request or not. Only if the WCF callback is from one of his request,
        /// client will proceed to trigger IAsynResult. Adding and searching for a client based on the TransactionId, would be the only way to make it work in peer-to-peer connection* services.
        /// * peer-to-peer -- Same server calling same client.
        /// </summary>
        protected void AddTransaction(Guid transactionId, IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function started", GetType().FullName, MethodInfo.GetCurrentMethod().Name);
                // A duplicate transaction id keeps its first IAsyncResult. The reverse map is
                // still filled in its own lock, so the two maps can disagree for that id.
                lock (mTransactionIdMap)
                {
                    if (!mTransactionIdMap.ContainsKey(transactionId))
                    {
                        mTransactionIdMap.Add(transactionId, asyncResult);
                    }
                }
                // The two locks are taken one after another, never nested, so another thread may
                // see the id entry before the reverse entry exists.
                lock (mAsyncResultMap)
                {
                    // A null asyncResult makes ContainsKey throw; the exception is logged and
                    // swallowed, leaving only the id entry added.
                    if (!mAsyncResultMap.ContainsKey(asyncResult))
                    {
                        mAsyncResultMap.Add(asyncResult, transactionId);
                    }
                    Monitor.PulseAll(mAsyncResultMap);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodInfo.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function ended", GetType().FullName, MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// This function will remove a transactionId and corresponding IAsynResult that is not going be triggered when client receives a callback from the service.
        /// This will help client to track whether the WCF callback is from one of his request or not. Only if the WCF callback is from one of his request,
        /// client will proceed to trigger IAsynResult. Adding and searching for a client based on the TransactionId, would be the only way to make it work in peer-to-peer connection* services.
        /// * peer-to-peer -- Same server calling same client.
        /// </summary>
        protected void RemoveTransaction(Guid transactionId)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function started", GetType().FullName, MethodInfo.GetCurrentMethod().Name);
                // The IAsyncResult is read before the id entry is removed, because once that entry
                // is gone the reverse entry can no longer be found.
                IAsyncResult asyncResult = GetAsyncResult(transactionId);
                lock (mTransactionIdMap)
                {
                    if (mTransactionIdMap.ContainsKey(transactionId))
                    {
                        mTransactionIdMap.Remove(transactionId);
                    }
                }
                lock (mAsyncResultMap)
                {
                    // An unknown transaction id yields null, and a null key would make ContainsKey
                    // throw, so the reverse map is only touched when a result was found.
                    if (asyncResult != null)
                    {
                        if (mAsyncResultMap.ContainsKey(asyncResult))
                        {
                            mAsyncResultMap.Remove(asyncResult);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodInfo.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function ended", GetType().FullName, MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Based on the IAsyncResult object passed gets back the Transaction Id.
        /// This will help client to track whether the WCF callback is from one of his request or not. Only if the WCF callback is from one of his request,
        /// client will proceed to trigger IAsynResult. Adding and searching for a client based on the TransactionId, would be the only way to make it work in peer-to-peer connection* services.
        /// * peer-to-peer -- Same server calling same client.
        /// </summary>
        protected Guid GetTransactionId(IAsyncResult asyncResult)
        {
            Guid transactionId = Guid.Empty;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function started", GetType().FullName, MethodInfo.GetCurrentMethod().Name);
                lock (mAsyncResultMap)
                {
                    // A completion can run before the caller of the Begin call has added its
                    // transaction, so an unknown request is awaited for a while; after that
                    // TryGetValue leaves Guid.Empty. A null argument throws, gets logged, and also
                    // returns Guid.Empty.
                    while (!mAsyncResultMap.TryGetValue(asyncResult, out transactionId) && Monitor.Wait(mAsyncResultMap, TimeSpan.FromSeconds(5)))
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodInfo.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function ended", GetType().FullName, MethodInfo.GetCurrentMethod().Name);
            }
            return transactionId;
        }

        /// <summary>
        /// Based on the Transaction Id passed will return the corresponding IAsyncResult object.
        /// This IAsyncResult is triggered when client receives a callback from the service for a specific request.
        /// This will help client to track whether the WCF callback is from one of his request or not. Only if the WCF callback is from one of his request,
        /// client will proceed to trigger IAsynResult. Adding and searching for a client based on the TransactionId, would be the only way to make it work in peer-to-peer connection* services.
        /// * peer-to-peer -- Same server calling same client.
        /// </summary>
        protected IAsyncResult GetAsyncResult(Guid transactionId)
        {
            IAsyncResult asyncResult = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function started", GetType().FullName, MethodInfo.GetCurrentMethod().Name);
                lock (mTransactionIdMap)
                {
                    // An unknown transaction id returns null rather than throwing, and callers
                    // must test for it.
                    mTransactionIdMap.TryGetValue(transactionId, out asyncResult);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodInfo.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function ended", GetType().FullName, MethodInfo.GetCurrentMethod().Name);
            }
            return asyncResult;
        }
        
        /// <summary>
        /// Determines whether the sessionId passes is same as in this client instance has got i.e. then its a peer-to-peer request else remote server request.
        /// Important for now; since on local server we can have different FAServerCommunicator and on client we may have only one FAClient. So session Id
        /// will determine whether the WCF callback is meant for this ServiceContainer or meant for other ServiceContainer.
        /// </summary>
        protected bool IsEqualSession(Guid sessionId)
        {
            bool result = false;
            // A client built with the constructor that takes no session id keeps mSessionId as
            // Guid.Empty, so only Guid.Empty compares equal for it.
            if (sessionId == mSessionId)
            {
                result = true;
            }
            return result;
        }

        protected void FireProgressCallback(string uniqueDeviceTag, FAProgressInfo progressInfo)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function started", GetType().FullName, MethodInfo.GetCurrentMethod().Name);
                // The lambda captures the dispatcher field, so if a context is present it is read
                // when the posted callback runs, not now.
                Action progressCallback = () => mGeneralServerEventsDispatcher.FireProgressCallback(uniqueDeviceTag, progressInfo);
                // FireNotification is called with no extra parameters, because the arguments are
                // already captured in the closure.
                FireNotification(progressCallback);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodInfo.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function ended", GetType().FullName, MethodInfo.GetCurrentMethod().Name);
            }
        }

        protected void FireError(string uniqueDeviceTag, ErrorInfo error)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function started", GetType().FullName, MethodInfo.GetCurrentMethod().Name);
                // The dispatcher is not checked for null; if it is null the failure happens inside
                // FireNotification and is logged there.
                Action errorCallback = () => mGeneralServerEventsDispatcher.FireError(uniqueDeviceTag, error);
                FireNotification(errorCallback);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodInfo.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function ended", GetType().FullName, MethodInfo.GetCurrentMethod().Name);
            }
        }
        #endregion
        #region Notification methods
        /// <summary>
        /// Runs the delegate on the calling thread when no synchronization context was given,
        /// otherwise posts it to that context and returns without waiting. Exceptions thrown by
        /// subscribers are logged and never reach the WCF callback thread.
        /// </summary>
        protected void FireNotification(System.Delegate del, params object[] parameters)
        {
            if (del == null)
            {
                // A null delegate is logged and ignored, so callers may pass an unset handler
                // without checking it.
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, string.Format("Delegate is null"), "FA.ServiceClients.FAServiceClient", "FireNotification()");
                return;
            }

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function started", "FA.ServiceClients.FAServiceClient", "FireNotification()");
                if (mSyncContext == null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.EnterExit, string.Format("Calling DynamicInvoke"), "FA.ServiceClients.FAServiceClient", "FireNotification()");
                    try
                    {
                        // With no context the delegate runs synchronously on the current thread,
                        // which for a callback is the WCF thread.
                        ThreadUtility.FireDelegate(del, parameters);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogInternalMessage(InternalLogCategory.Error,
                                                  String.Format("Subscriber to the Delegate throws an exception: {0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message),
                                                    "FA.ServiceClients.FAServiceClient", "FireNotification()");
                    }
                    // Returning here skips the Post path; the finally block still logs the exit.
                    return;
                }

                Logger.LogInternalMessage(InternalLogCategory.EnterExit, string.Format("Calling SendOrPostCallback"), "FA.ServiceClients.FAServiceClient", "FireNotification()");
                SendOrPostCallback sendOrPostCallback = state =>
                    {
                        if (del != null)
                        {
                            try
                            {
                                // Runs on the context's thread, so an exception here cannot be
                                // caught by the outer try; it is logged here instead.
                                del.DynamicInvoke((object[])state);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogInternalMessage(InternalLogCategory.Error, 
                                                          String.Format("Subscriber to the Delegate throws an exception: {0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), 
                                                          "FA.ServiceClients.FAServiceClient", "FireNotification()");
                            }
                        }
                    };
                // Post is asynchronous, so the delegate runs later on the context's thread; the
                // parameters array is captured as the state and cast back to object[] inside the
                // callback.
                mSyncContext.Post(sendOrPostCallback, parameters);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), "FA.ServiceClients.FAServiceClient", "FireNotification()");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.EnterExit, "Function ended", "FA.ServiceClients.FAServiceClient", "FireNotification()");
            }
        }
        #endregion

    }// End of FAServiceClient Class
}// End of Namespace

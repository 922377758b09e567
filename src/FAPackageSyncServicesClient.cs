/*
 * Connects to a duplex package-sync service and fetches the list of package sync infos for the
 * current session on request. It follows the same pattern as the logger client. The base class
 * holds the session id and proxy, while this class supplies the service name, builds a cached
 * duplex channel factory and creates a channel for a given instance context. GetServiceReference
 * creates and initializes the proxy on first use. GetDtmPackageSyncInfos sends the session id to
 * the service and rethrows any failure after reporting or logging it.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using FAService;
using FA.CommonUtil;

namespace FA.ServiceClients
{
    /// <summary>
    /// Client to connect to FAPackageSyncServices.
    /// Callbacks can arrive concurrently on worker threads and are not marshalled to the
    /// caller's synchronization context.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FAPackageSyncServicesClient : FAServiceClient, IDtmPackageSync, IFAPackageSyncCallback
    {
        readonly string CLASS_NAME = typeof(FAPackageSyncServicesClient).FullName;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="sessionId">session Id</param>
        /// <param name="serverEventsDispatcher">IFAGeneralServerEventsDispatcher</param>
        /// <param name="syncContext">Synchronization context</param>
        public FAPackageSyncServicesClient(Guid sessionId, IFAGeneralServerEventsDispatcher serverEventsDispatcher, System.Threading.SynchronizationContext syncContext)
            : base(sessionId, serverEventsDispatcher, syncContext)
        {
        }

        /// <summary>
        /// GetService Name
        /// </summary>
        /// <returns>Service name</returns>
        protected override string GetServiceName()
        {
            // Constant name given to the base class for this client on every call.
            return "FAPackageSyncServices";
        }

        /// <summary>
        /// CreateBindingFactory
        /// </summary>
        /// <param name="endPointAddress">endPointAddress</param>
        /// <param name="binding">Binding</param>
        /// <returns>Binding Factory</returns>
        protected override object CreateBindingFactory(string endPointAddress, Binding binding)
        {

            // Looked up by endpoint address before the try, so a failed cast is not logged by the
            // handlers below. This happens, for example, when another contract's factory is cached
            // at this address.
            DuplexChannelFactory<IFAPackageSync> tcpFactory = (DuplexChannelFactory<IFAPackageSync>)WCFConfigHelper.GetChannelFactory(endPointAddress);
            try
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                //Create channel factory only if it doesn't exist in cache
                if (null == tcpFactory)
                {
                    // Only on a cache miss; otherwise the shared factory is returned unchanged.
                    Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Instantiating duplex channel factory for IFAPackageSync; remoteHostAddress: {0}", endPointAddress), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    // This instance is the factory's default callback object, while channels
                    // created from it in CreateChannel use the InstanceContext passed there. The
                    // registered factory is reused by any later client at the same address.
                    tcpFactory = new DuplexChannelFactory<IFAPackageSync>(this, binding, endPointAddress);
                    //Register the tcpFactory here
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, tcpFactory);
                }
            }
            catch (ArgumentNullException ane)
            {
                // Null constructor arguments are logged in the common error format and rethrown
                // with the original stack trace.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ane.GetType().Name, ane.Source, ane.TargetSite, ane.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception ex)
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                // Runs whether the method returns or rethrows, so entry and exit messages stay
                // paired.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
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
            // Remains null only if CreateChannel throws, and that exception is rethrown, so no
            // null is returned from a failure.
            IFAPackageSync objTcpChannel = null;
            try
            {
                // A factory of another contract type turns the as cast below into null, and the
                // resulting NullReferenceException falls to the general branch.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                //Create channel using instance context of callback as input
                objTcpChannel = (tcpFactory as DuplexChannelFactory<IFAPackageSync>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException ioe)
            {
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
            // Only builds and initializes the proxy while mTcpProxy is null; afterwards the call
            // just logs entry and exit.
            try
            {
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                //Initialize the service with respective instance context.
                if (null == mTcpProxy)
                {
                    // Callbacks from the sync service reach this object through this
                    // InstanceContext. CreateBindingProxy must leave an IFAPackageSync in
                    // mTcpProxy, or the Initialize call below throws NullReferenceException, which
                    // is logged and rethrown.
                    CreateBindingProxy(new InstanceContext(this));
                    //Initializing the caller
                    Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Initializing IFAPackageSync with sessinId = {0}", mSessionId), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                    (mTcpProxy as IFAPackageSync).Initialize(mSessionId);
                }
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
        /// GetServiceReference
        /// </summary>
        /// <returns>IFAPackageSync</returns>
        private IFAPackageSync GetServiceReference()
        {
            try
            {
                // Every request goes through here, so the first one also connects and sends the
                // session id to Initialize.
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
            // Direct cast outside the try; it relies on InitializeService having stored an
            // IFAPackageSync.
            return (IFAPackageSync)mTcpProxy;

        }
        #region IDtmPackageSync

        /// <summary>
        /// OnDtmPackageSyncUpdate
        /// </summary>
        public void OnDtmPackageSyncUpdate()
        {

        }

        /// <summary>
        /// GetDtmPackageSyncInfos Implementation
        /// </summary>
        /// <returns>DtmPackageSyncInfo</returns>
        public List<FA.PackageServer.DtmPackageSyncInfo> GetDtmPackageSyncInfos()
        {

            // Stays null only if the call throws, and in that case the exception is rethrown
            // rather than a value returned.
            List<FA.PackageServer.DtmPackageSyncInfo> lstDtmPackageSyncInfos = null;
            try
            {

                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function started"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                // The list is returned as the service gives it, without filtering; a null reply
                // from the service is returned as null.
                lstDtmPackageSyncInfos = GetServiceReference().GetDtmPackageSyncInfos(mSessionId);

            }
            catch (System.ServiceModel.FaultException<FAService.FaultContracts.FAOperationFault> e)
            {
                // Operation faults are reported through FireError with an empty first argument and
                // the fault's Error detail, then rethrown; the general catch below does not log
                // them.
                FireError(string.Empty, e.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including proxy setup in GetServiceReference, is logged and
                // rethrown.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                // Runs on both the normal return and every rethrow, closing the entry logged at
                // the start.
                Logging.Logger.LogInternalMessage(Logging.InternalLogCategory.Entry, string.Format("Function ended"), GetType().FullName, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
            return lstDtmPackageSyncInfos;
        }
        #endregion IDtmPackageSync

    }
}

/*
 * Client-side proxy for a duplex WCF engineering service. It reuses or creates a
 * DuplexChannelFactory registered per endpoint address, opens a channel with this object as the
 * callback target, and forwards project and device calls, adding the base class's session id
 * wherever the contract asks for one. Every call first goes through GetServiceReference, which
 * re-runs InitializeService so that a missing or non-opened proxy is rebuilt before use. Most
 * methods log failures and rethrow them, and typed operation faults are also passed to FireError;
 * AddFdtProjectItems instead swallows failures and returns false. Unloading is asynchronous: the
 * begin call is stored as a transaction, and a completion callback ends it, raises
 * FdtProjectUnloadedEvent with the outcome and drops the transaction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using FA.CommonUtil;
using FAService;
using FAService.FaultContracts;
using Logging;
using System.Reflection;

namespace FA.ServiceClients
{
    /// <summary>
    /// ConcurrencyMode.Multiple lets WCF deliver callbacks on several threads at once.
    /// UseSynchronizationContext = false means callbacks run on WCF worker threads and are not
    /// posted to a captured UI context, so handlers must not assume they run on the UI thread.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FAEngineeringExtServicesClient : FAServiceClient, IProjectEngineeringExt, IFAEngineeringExtServicesCallback
    {
        #region Private Members

        private readonly string CLASS_NAME = typeof(FAEngineeringExtServicesClient).FullName;
        #endregion

        #region Events

        /// <summary>
        /// Raised from OnProjectUnloaded through FireNotification with the project id, a success
        /// flag and a status info, once for each completed or failed unload.
        /// </summary>
        public event FdtProjectUnloadedDelegate FdtProjectUnloadedEvent;

        #endregion

        #region C'Tor

        /// <summary>
        /// Nothing is stored here; the session id, the events dispatcher and the sync context are
        /// all handed to the base class.
        /// </summary>
        public FAEngineeringExtServicesClient(Guid sessionId,
            IFAGeneralServerEventsDispatcher serverEventsDispatcher,
            SynchronizationContext syncContext) :
            base(sessionId, serverEventsDispatcher, syncContext)
        {
        }

        #endregion

        #region Service Initialization

        /// <summary>
        /// Overrides the base hook with a fixed service name string; nothing else in this class
        /// reads it.
        /// </summary>
        protected override string GetServiceName()
        {
            return "FAEngineeringExtServices";
        }

        /// <summary>
        /// Looks up a factory already registered for this address. Only when none exists does it
        /// build one, with this instance as the callback object and the given binding, and then
        /// register it so that later clients for the same address share it. A reused factory
        /// ignores the binding passed in.
        /// </summary>
        protected override object CreateBindingFactory(string endPointAddress, Binding binding)
        {
            // The lookup sits outside the try, so an exception from it skips the error logging
            // below.
            DuplexChannelFactory<IFAEngineeringExtServices> tcpFactory = (DuplexChannelFactory<IFAEngineeringExtServices>)WCFConfigHelper.GetChannelFactory(endPointAddress);
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function started"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                if (tcpFactory == null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Instantiating duplex channel factory for IFAEngineeringServices; remoteHostAddress: {0}", endPointAddress), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    // Channels are opened through CreateChannel with an explicit InstanceContext,
                    // so callbacks are routed to that context rather than to whichever client
                    // first created a shared factory.
                    tcpFactory = new DuplexChannelFactory<IFAEngineeringExtServices>(this, binding, endPointAddress);
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, tcpFactory);
                }
            }
            catch (ArgumentNullException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return tcpFactory;
        }

        /// <summary>
        /// The factory arrives as object to match the base signature. If it is not a
        /// DuplexChannelFactory of this contract, the as-cast yields null, and the resulting
        /// NullReferenceException is logged by the general catch and rethrown.
        /// </summary>
        protected override object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            IFAEngineeringExtServices channel = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function started"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                channel = (tcpFactory as DuplexChannelFactory<IFAEngineeringExtServices>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return channel;
        }

        /// <summary>
        /// Rebuilds only when there is no proxy or its ICommunicationObject state is anything other
        /// than Opened, for example Created, Faulted or Closed; an opened proxy is left as is.
        /// </summary>
        protected override void InitializeService()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function started"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                if (mTcpProxy == null || (mTcpProxy as ICommunicationObject).State != CommunicationState.Opened)
                {
                    // A fresh InstanceContext wrapping this object is passed each time, so
                    // callbacks on the rebuilt channel reach this client. GetServiceReference
                    // returns mTcpProxy right after this, so the rebuild path must leave that
                    // field assigned.
                    CreateBindingProxy(new InstanceContext(this));
                    Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Initializing IFAEngineeringExtServices with sessinId = {0}", mSessionId), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

        }

        /// <summary>
        /// Runs before every service call, so each call pays for the state check and gets a rebuilt
        /// channel after a fault. It returns mTcpProxy cast to the contract type.
        /// </summary>
        private IFAEngineeringExtServices GetServiceReference()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function started"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                InitializeService();
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return (IFAEngineeringExtServices)mTcpProxy;
        }

        #endregion

        #region Public Service Functions
        /// <summary>
        /// Sends no session id, writes no start or end log and does not call FireError; any failure
        /// is logged and rethrown to the caller.
        /// </summary>
        public bool CheckDevicePathInUse(string uniqueDeviceTag)
        {
            bool retVal = false;
            try
            {
                retVal = GetServiceReference().CheckDevicePathInUse(uniqueDeviceTag);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Same pattern as CheckDevicePathInUse: the XML string is forwarded as is, and the
        /// service's ProjectData, or its exception, is passed straight back.
        /// </summary>
        public FA.ProjectData ConvertProjectDataXML(string projectDataXML)
        {
            FA.ProjectData retVal = null;
            try
            {
                retVal = GetServiceReference().ConvertProjectDataXML(projectDataXML);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// One-way from the caller's view, with no return value; failures are logged and rethrown.
        /// </summary>
        public void OfflineSegmentPath(string uniqueDeviceTag)
        {
            try
            {
                GetServiceReference().OfflineSegmentPath(uniqueDeviceTag);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }

        /// <summary>
        /// The session id is placed before the caller's arguments. The typed-fault catch comes
        /// before the general catch, so an FAOperationFault is reported through FireError with an
        /// empty first argument and rethrown, but is not written to the error log.
        /// </summary>
        public bool DuplicateFdtProject(string dbProjectId, string fdtProjectName)
        {
            bool retVal = false;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function started"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                retVal = GetServiceReference().DuplicateFdtProject(mSessionId, dbProjectId, fdtProjectName);
            }
            catch (FaultException<FAOperationFault> fue)
            {
                FireError(string.Empty, fue.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            return retVal;
        }

        /// <summary>
        /// Synchronous counterpart to UnloadFdtProject, with the same session id and fault handling
        /// as DuplicateFdtProject; on a rethrown fault the caller gets no ProjectData.
        /// </summary>
        public FA.ProjectData LoadFdtProject(string dbProjectId)
        {
            FA.ProjectData retVal = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function started"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                retVal = GetServiceReference().LoadFdtProject(mSessionId, dbProjectId);
            }
            catch (FaultException<FAOperationFault> fue)
            {
                FireError(string.Empty, fue.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            return retVal;
        }

        public Guid UnloadFdtProject(string dbProjectId)
        {
            // The id is created on the client before the call so that it can go to the service,
            // key the tracked transaction, and be returned to the caller at once while the unload
            // is still running.
            Guid transactionId = Guid.NewGuid();

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function started"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // dbProjectId is passed as the async state so that OnProjectUnloaded can tell
                // which project finished without any extra lookup.
                IAsyncResult asyncResult = GetServiceReference().BeginUnloadFdtProject(mSessionId, dbProjectId, transactionId,
                    OnProjectUnloaded, dbProjectId);
                // Links the transaction id to the IAsyncResult so that the completion callback can
                // map it back through GetTransactionId.
                AddTransaction(transactionId, asyncResult);
            }
            catch (FaultException<FAOperationFault> fue)
            {
                FireError(string.Empty, fue.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            return transactionId;
        }

        /// <summary>
        /// Completion callback for BeginUnloadFdtProject. On success it raises
        /// FdtProjectUnloadedEvent with true and OperationStatus.Undefined. On a typed fault it
        /// raises false with Failed and then calls FireError. On any other exception it logs and
        /// raises false with Failed. The outer catch logs anything further, so nothing is rethrown
        /// on the callback thread.
        /// </summary>
        private void OnProjectUnloaded(IAsyncResult asyncResult)
        {
            // Read before the try so that the finally block can always remove this transaction.
            Guid transactionId = GetTransactionId(asyncResult);

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function started"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // UnloadFdtProject always passes the id string as state; any other state would
                // give null here, and that null would go into the notifications.
                string dbProjectId = asyncResult.AsyncState as string;
                try
                {
                    Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Calling EndUnloadFdtProject"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    // The End call is where the service's outcome surfaces, including any fault
                    // raised during the unload.
                    GetServiceReference().EndUnloadFdtProject(asyncResult);
                    FireNotification(FdtProjectUnloadedEvent, dbProjectId, true, new FA.FAOperationStatusInfo(FA.OperationStatus.Undefined));
                }
                catch (FaultException<FAOperationFault> fue)
                {
                    FireNotification(FdtProjectUnloadedEvent, dbProjectId, false, new FA.FAOperationStatusInfo(FA.OperationStatus.Failed));
                    FireError(string.Empty, fue.Detail.Error);
                }
                catch (Exception ex)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    FireNotification(FdtProjectUnloadedEvent, dbProjectId, false, new FA.FAOperationStatusInfo(FA.OperationStatus.Failed));
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                // Done in finally so that the transaction entry is dropped on success, on a fault
                // and on any other exception.
                RemoveTransaction(transactionId);
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Unlike the other calls, nothing here is rethrown: any failure is reported or logged, and
        /// the method returns false. The log name is a fixed string instead of the reflected method
        /// name.
        /// </summary>
        public bool AddFdtProjectItems(string dbProjectId, string parentUniqueDeviceTag, string parentChannelId,
            List<FA.ChildProjectItemInfo> childInfos)
        {
            string funcName = "AddFdtProjectItems";
            bool retVal = false;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function started"), this.GetType().FullName, funcName);
                retVal = GetServiceReference().AddFdtProjectItems(mSessionId, dbProjectId,
                    parentUniqueDeviceTag, parentChannelId, childInfos);
            }
            catch (FaultException<FAOperationFault> fue)
            {
                // Caught first because FaultException<FAOperationFault> derives from
                // FaultException; in the other order, this catch would never be reached.
                FireError(string.Empty, fue.Detail.Error);
            }
            catch (FaultException faultException)
            {
                // Untyped faults carry no ErrorInfo detail, so one is built from the fault's
                // message and stack trace with Operation type and Severe criticality.
                FireError(string.Empty, new FA.ErrorInfo(FA.ErrorType.Operation, faultException.Message, "", "", faultException.StackTrace, FA.ErrorCriticality.Severe));
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), this.GetType().FullName, funcName);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), this.GetType().FullName, funcName);
            }
            return retVal;
        }
        #endregion

        #region Notifications

        /// <summary>
        /// Callback contract method: progress reports from the service are accepted here and
        /// ignored.
        /// </summary>
        public void OnProgress(FA.FAProgressInfo progressInfo)
        {
        }
        #endregion

        /// <summary>
        /// The parameter order differs from the service call, which takes the session id, then the
        /// project id, then the name. There is no try/catch, so failures reach the caller without
        /// being logged.
        /// </summary>
        public void CreateFDTProject(string projectName, string projectId, string projectDataXML)
        {
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"), "FAEngineeringServiceClient", "CreateFDTProject");
            GetServiceReference().CreateFDTProject(mSessionId, projectId, projectName, projectDataXML);
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Completed"), "FAEngineeringServiceClient", "CreateFDTProject");
        }

        public void UpgradeFDTProject(string projectID, string projectName, string projectDataXML)
        {
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function started"), "FAEngineeringServiceClient", "UpgradeFDTProject");
            // Null or empty XML is logged and the method returns without calling the service, so
            // the caller gets no error and no Completed log line is written.
            if (string.IsNullOrEmpty(projectDataXML))
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Provided Project XML string is empty!!!"), "FAEngineeringServiceClient", "UpgradeFDTProject");
                return;
            }
            GetServiceReference().UpgradeFDTProject(mSessionId, projectID, projectName, projectDataXML);
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Completed"), "FAEngineeringServiceClient", "UpgradeFDTProject");
        }
    }
}

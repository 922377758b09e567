/*
 * Client-side duplex WCF proxy for the engineering service. It builds or reuses a per-endpoint
 * DuplexChannelFactory, opens a channel whose callbacks come back to this object, and forwards
 * project operations to the service together with mSessionId. Each service operation first goes
 * through GetServiceReference, which re-runs InitializeService, so a proxy that is null or not
 * Opened is rebuilt and re-initialized before use. The blocking operations report FAOperationFault
 * details through FireError and rethrow. Add, remove and set-address instead start a Begin call,
 * store its IAsyncResult under a new transaction Guid, and let their completion callbacks raise
 * the project-item events and drop the transaction. Server callbacks for modified and removed
 * items are filtered by session id before they are raised as the same events.
 */
using FA;
using FA.CommonUtil;
using FAService;
using FAService.FaultContracts;
using FAService.Interfaces;
using Fdt.Dtm.Channels;
using Fdt.Dtm.Network;
using Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace FA.ServiceClients
{
    /// <summary>
    /// ConcurrencyMode.Multiple lets WCF run calls to the callback contract methods
    /// (OnProjectItemModified, OnProjectItemAdded, OnProjectItemRemoved with Guid arguments) on
    /// several threads at once, so those methods must not assume exclusive access to state.
    /// UseSynchronizationContext = false stops WCF from posting those calls to a synchronization
    /// context, so they run on WCF threads rather than a UI thread.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FAEngineeringServicesClient : FAServiceClient, IProjectEngineering, IFAEngineeringServicesCallback
    {
        /// <summary>
        /// Fixed to this class's full name. The log calls below use GetType().FullName instead,
        /// which names the runtime type and so differs for a derived class.
        /// </summary>
        private readonly string CLASS_NAME = typeof(FAEngineeringServicesClient).FullName;

        #region Constructor

        /// <summary>
        /// Only forwards to the base constructor. Within this class, the channel is created later,
        /// when InitializeService finds mTcpProxy null or not Opened.
        /// </summary>
        public FAEngineeringServicesClient(Guid sessionId, IFAGeneralServerEventsDispatcher serverEventsDispatcher, SynchronizationContext syncContext) : base(sessionId, serverEventsDispatcher, syncContext) { }
        #endregion

        #region Service specific implementation

        /// <summary>
        /// The base class receives the service name through this override; it is the one
        /// service-specific string the base asks for here.
        /// </summary>
        protected override string GetServiceName()
        {
            return "FAEngineeringServices";
        }

        /// <summary>
        /// Returns the duplex factory for endPointAddress. The factory registered with
        /// WCFConfigHelper under that address is reused when present, and otherwise a new one is
        /// built and registered, so later clients on the same address take the lookup path. The
        /// factory is returned as object and later handed back to CreateChannel as tcpFactory.
        /// </summary>
        protected override object CreateBindingFactory(string endPointAddress, System.ServiceModel.Channels.Binding binding)
        {
            // The lookup and cast sit outside the try, so exceptions from them, such as
            // InvalidCastException when a different factory type is stored under the address,
            // leave without passing through the error logging below.
            DuplexChannelFactory<IFAEngineeringServices> duplexChannelFactory = (DuplexChannelFactory<IFAEngineeringServices>)WCFConfigHelper.GetChannelFactory(endPointAddress);
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                if (duplexChannelFactory == null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Debug, String.Format("Instantiating duplex channel factory for IFAEngineeringServices; remoteHostAddress: {0}", endPointAddress), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                    // Passing this as callback object sets the factory's default callback target.
                    // CreateChannel still supplies its own InstanceContext for each channel.
                    duplexChannelFactory = new DuplexChannelFactory<IFAEngineeringServices>(this, binding, endPointAddress);
                    // Registering right after construction means the next call for the same
                    // address finds this factory instead of building another one.
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, duplexChannelFactory);
                }
            }
            catch (ArgumentNullException argNullExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    argNullExc.GetType().Name, argNullExc.Source, argNullExc.TargetSite, argNullExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            // Reached only when nothing was thrown; it returns either the looked-up factory or the
            // one just registered.
            return duplexChannelFactory;
        }

        /// <summary>
        /// Opens a typed channel for the duplex contract from the factory made by
        /// CreateBindingFactory, with callbacks bound to the given instanceContext.
        /// </summary>
        protected override object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            IFAEngineeringServices channel = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // The as-cast yields null for any other factory type. The call then throws
                // NullReferenceException, which the general handler logs and rethrows.
                channel = (tcpFactory as DuplexChannelFactory<IFAEngineeringServices>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException invExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    invExc.GetType().Name, invExc.Source, invExc.TargetSite, invExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return channel;
        }

        /// <summary>
        /// Keeps mTcpProxy usable. When it is null, or in any state other than Opened (Created,
        /// Faulted, Closed and so on), CreateBindingProxy runs with a new InstanceContext around
        /// this client, and the service is then sent the session id through Initialize. An Opened
        /// proxy is left as it is, so repeated calls cost only this check.
        /// </summary>
        protected override void InitializeService()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // The null test comes first so the State property is never read on a null proxy.
                if (mTcpProxy == null || (mTcpProxy as ICommunicationObject).State != CommunicationState.Opened)
                {
                    // A new InstanceContext wrapping this object is made for every rebuild, so
                    // callbacks on the rebuilt channel are delivered to this client.
                    CreateBindingProxy(new InstanceContext(this));
                    // Initialize is called on whatever mTcpProxy holds after CreateBindingProxy
                    // returns. Every rebuilt channel therefore passes mSessionId to the service
                    // before any operation is sent on it.
                    Logger.LogInternalMessage(InternalLogCategory.Debug, String.Format("Initializing IFAEngineeringServices with sessinId = {0}", mSessionId), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    (mTcpProxy as IFAEngineeringServices).Initialize(mSessionId);
                }
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Called at the start of every operation, and each call repeats InitializeService. A
        /// faulted or closed proxy is replaced before the operation instead of being used. A
        /// failure to rebuild is logged here, rethrown, and logged again by the calling operation's
        /// own handler.
        /// </summary>
        private IFAEngineeringServices GetServiceReference()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                InitializeService();
            }
            catch (Exception exp)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    exp.GetType().Name, exp.Source, exp.TargetSite, exp.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            // Returns the proxy as the engineering contract after the initialization step has run.
            return (IFAEngineeringServices)mTcpProxy;
        }
        #endregion

        #region IProjectEngineering implementation

        /// <see cref="IProjectEngineering.ProjectItemAddedEvent"/>
        public event ProjectItemAddedDelegate ProjectItemAddedEvent;

        /// <see cref="IProjectEngineering.ProjectItemRemovedEvent"/>
        public event ProjectItemRemovedDelegate ProjectItemRemovedEvent;

        /// <see cref="IProjectEngineering.ProjectItemModifiedEvent"/>
        public event ProjectItemModifiedDelegate ProjectItemModifiedEvent;

        /// <see cref="IProjectEngineering.CreateNewProject"/>
        public ProjectData CreateNewProject()
        {
            // Stays null only on paths that throw, because every exception below is rethrown.
            ProjectData projectData = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // A blocking call: the service returns the new project's data directly.
                projectData = GetServiceReference().CreateNewProject(mSessionId);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // No device is involved, so the fault detail goes to FireError with an empty tag.
                // Unlike the general path, this path writes no error log before rethrowing.
                FireError(string.Empty, ex.Detail.Error);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return projectData;
        }

        /// <see cref="IProjectEngineering.SaveProject"/>
        public bool SaveProject(Guid projectId)
        {
            // False is never returned by this initial value, since every failure below rethrows.
            // The value comes from EndSaveProject.
            bool result = false;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // Begin is called with no callback and no state, and End follows at once, so the
                // caller blocks until the save finishes. The pair therefore behaves as a
                // synchronous call. The second GetServiceReference repeats the proxy check before
                // End.
                IAsyncResult asyncRes = GetServiceReference().BeginSaveProject(mSessionId, projectId, null, null);
                result = GetServiceReference().EndSaveProject(asyncRes);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                FireError(string.Empty, ex.Detail.Error);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return result;
        }

        /// <see cref="IProjectEngineering.SaveProjectAs"/>
        public Guid SaveProjectAs(Guid projectId, String projectLabel)
        {
            // Overwritten by EndSaveProjectAs on success. Every failure rethrows, so this
            // Guid.Empty is never returned.
            Guid newProjectId = Guid.Empty;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // Same blocking Begin/End pattern as SaveProject. The result is the id the service
                // assigns to the copy saved under projectLabel.
                IAsyncResult asyncRes = GetServiceReference().BeginSaveProjectAs(mSessionId, projectId, projectLabel, null, null);
                newProjectId = GetServiceReference().EndSaveProjectAs(asyncRes);
            }
            catch (FaultException<FASaveProjectFault> ex)
            {
                // FASaveProjectFault is logged and rethrown without FireError, so only the caller
                // sees it. Both typed faults are caught before the general handler because that
                // handler would otherwise take them.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                   ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw ex;
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                   ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // FAOperationFault is logged and also reported through FireError with an empty tag
                // before it is rethrown.
                FireError(string.Empty, ex.Detail.Error);
                throw ex;


            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return newProjectId;
        }


        /// <see cref="IProjectEngineering.UnloadProject"/>
        public bool UnloadProject(Guid projectId)
        {
            bool result = false;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // A blocking call; the service's boolean result is passed through unchanged.
                result = GetServiceReference().UnloadProject(mSessionId, projectId);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                FireError(string.Empty, ex.Detail.Error);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return result;
        }

        /// <see cref="IProjectEngineering.RenameProject"/>
        public bool RenameProject(Guid projectId, string strNewLabel)
        {
            bool result = false;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // A blocking call. The project keeps projectId and only its label changes to
                // strNewLabel in the request.
                result = GetServiceReference().RenameProject(mSessionId, projectId, strNewLabel);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                FireError(string.Empty, ex.Detail.Error);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return result;
        }

        /// <see cref="IProjectEngineering.AddProjectItem"/>
        public Guid AddProjectItem(Guid projectId, String parentUniqueDeviceTag, string parentChannelId, String childUniqueDeviceTag, string childDeviceLabel, ProtocolInfo protocol, bool isValidateAddChildRequired = false, bool isValidateRemoteTopology = true, AddressInfo addressInfo = null)
        {
            // The transaction id is created on the client. It is sent to the service and also used
            // as the key for the pending IAsyncResult, which links the request, the stored entry
            // and the completion callback. The caller receives it immediately, before the item
            // exists.
            Guid transactionID = Guid.NewGuid();
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // With the defaults, add-child validation is off, remote topology validation is
                // on, and addressInfo is null. The AsyncState carries projectId and the parent tag
                // because OnProjectItemAdded only receives the IAsyncResult and needs both values
                // to build the event arguments.
                IAsyncResult asyncRes = GetServiceReference().BeginAddProjectItem(mSessionId, projectId, parentUniqueDeviceTag, parentChannelId, childUniqueDeviceTag, childDeviceLabel, protocol, transactionID, isValidateAddChildRequired, isValidateRemoteTopology, addressInfo, new AsyncCallback(OnProjectItemAdded), new ProjectItemAsyncState(projectId, parentUniqueDeviceTag));
                // Records the pending call. OnProjectItemAdded removes it in its finally block.
                AddTransaction(transactionID, asyncRes);



            }
            catch (FaultException<FAOperationFault> ex)
            {
                // Only faults raised while starting the call arrive here. Faults from the
                // operation's completion surface through EndAddProjectItem in OnProjectItemAdded
                // instead.
                FireError(parentUniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return transactionID;
        }

        /// <see cref="IProjectEngineering.RemoveProjectItem"/>
        public Guid RemoveProjectItem(Guid projectId, String uniqueDeviceTag)
        {
            // Returned to the caller at once. The outcome arrives later through
            // ProjectItemRemovedEvent.
            Guid transactionID = Guid.NewGuid();
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // The tag of the item being removed goes into the ProjectItemAsyncState slot named
                // for the parent tag. In OnProjectItemRemoved, ParentTag therefore holds the
                // removed item's tag.
                IAsyncResult asyncRes = GetServiceReference().BeginRemoveProjectItem(mSessionId, projectId, uniqueDeviceTag, transactionID, new AsyncCallback(OnProjectItemRemoved), new ProjectItemAsyncState(projectId, uniqueDeviceTag));

                // OnProjectItemRemoved removes this entry in its finally block.
                AddTransaction(transactionID, asyncRes);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return transactionID;
        }

        /// <summary>
        /// callback for adding a new project item
        /// </summary>
        /// <param name="asyncResult"></param>
        protected void OnProjectItemAdded(IAsyncResult asyncResult)
        {
            // Read before the try so the finally block can remove the transaction on every path.
            // Because the read is outside the try, an exception from GetTransactionId skips the
            // event and the removal entirely.
            Guid transactionID = GetTransactionId(asyncResult);

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // get async state
                ProjectItem addedProjItem = null;

                ProjectItemAsyncState curProjectState = asyncResult.AsyncState as ProjectItemAsyncState;

                try
                {
                    Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Calling EndAddProjectItem"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    // EndAddProjectItem either returns the created item or throws the operation's
                    // fault. On success, the event arguments are, in order, projectId, parent tag,
                    // the new item and a default FAOperationStatusInfo.
                    addedProjItem = GetServiceReference().EndAddProjectItem(asyncResult);
                    FireNotification(ProjectItemAddedEvent, new object[] { curProjectState.ProjectId, curProjectState.ParentTag, addedProjItem, new FAOperationStatusInfo() });
                }
                catch (FaultException<FAOperationFault> e)
                {
                    // After a service fault, subscribers still receive the added event, with a
                    // null item and FAILED status. The fault detail then goes to FireError under
                    // the parent tag.
                    FireNotification(ProjectItemAddedEvent, new object[] { curProjectState.ProjectId, curProjectState.ParentTag, null, new FAOperationStatusInfo(OperationStatus.FAILED) });
                    FireError(curProjectState.ParentTag, e.Detail.Error);
                }
                catch (Exception generalExc)
                {
                    // Other exceptions are logged, and subscribers get the added event with a null
                    // item and FAILED status as well.
                    Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                        generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    FireNotification(ProjectItemAddedEvent, new object[] { curProjectState.ProjectId, curProjectState.ParentTag, null, new FAOperationStatusInfo(OperationStatus.FAILED) });
                }
            }
            catch (Exception generalExc)
            {
                // Logs anything that escapes the inner block, including exceptions thrown by
                // FireNotification in its handlers, so no exception leaves this callback.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                // Runs on every path, so the pending entry is dropped whether the add succeeded or
                // failed.
                RemoveTransaction(transactionID);
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// callback for removing a project item
        /// </summary>
        /// <param name="asyncResult"></param>
        private void OnProjectItemRemoved(IAsyncResult asyncResult)
        {
            Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Callback received"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            // Read outside the try, so an exception here prevents both the failure event and the
            // removal of the transaction.
            Guid transactionID = GetTransactionId(asyncResult);
            ProjectItemAsyncState curProjectState = asyncResult.AsyncState as ProjectItemAsyncState;           
            try
            {
                // Nothing is raised on success. A successful removal reaches subscribers through
                // the server callback OnProjectItemRemoved(Guid, Guid, string, string), so this
                // completion path only reports failures.
                GetServiceReference().EndRemoveProjectItem(asyncResult);
                
            }
            catch (FaultException<FAOperationFault> fe)
            {
                // The failure event carries projectId, the removed item's tag and FAILED status.
                // This is the same three-argument shape the server callback uses for successful
                // removals.
                FireNotification(ProjectItemRemovedEvent, new object[] { curProjectState.ProjectId, curProjectState.ParentTag, new FAOperationStatusInfo(OperationStatus.FAILED) });
                FireError(curProjectState.ParentTag, fe.Detail.Error);
            }
            catch (Exception generalExc)
            {
                // Non-fault exceptions are logged and raise the removed event with FAILED status
                // as well.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Failed to add project item : {0}", generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                FireNotification(ProjectItemRemovedEvent, new object[] { curProjectState.ProjectId, curProjectState.ParentTag, new FAOperationStatusInfo(OperationStatus.FAILED) });
            }
            finally
            {
                // Drops the pending entry whatever the outcome of EndRemoveProjectItem.
                RemoveTransaction(transactionID);
            }
        }

        /// <see cref="IProjectEngineering.GetChannelInfos"/>
        public CommunicationChannelInfo GetChannelInfos(String uniqueDeviceTag)
        {
            CommunicationChannelInfo channelInfo = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Getting the channelInfo of DTM with deviceTag = {0}",uniqueDeviceTag), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // A blocking query of the channel information for the device identified by
                // uniqueDeviceTag.
                channelInfo = GetServiceReference().GetChannelInfos(mSessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            return channelInfo;
        }

        /// <see cref="IProjectEngineering.SetAddress"/>
        public void SetAddress(String parentDeviceTag, string parentChannelId, List<string> childDeviceTags)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // The transaction id stays local: it is sent to the service and stored with
                // AddTransaction, but it is not returned. No AsyncState is passed either, so
                // OnSetAddress has no device tag. The caller only learns about failures through
                // FireError.
                Guid transactionId = Guid.NewGuid();
                IAsyncResult asyncRes = GetServiceReference().BeginSetAddress(mSessionId, parentDeviceTag, parentChannelId, childDeviceTags, transactionId, new AsyncCallback(OnSetAddress), null);
                AddTransaction(transactionId, asyncRes);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                FireError(parentDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Every exception from EndSetAddress is caught by the inner handlers, a service fault
        /// reported through FireError, so the transaction is removed after End whatever the
        /// outcome.
        /// </summary>
        private void OnSetAddress(IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                try
                {
                    Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Calling EndSetAddress"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    // The return value of EndSetAddress is not used; only the exceptions it raises
                    // matter here.
                    GetServiceReference().EndSetAddress(asyncResult);
                }
                catch (FaultException<FAOperationFault> ex)
                {
                    // No state was passed with the call, so the fault is reported under an empty
                    // tag.
                    FireError(string.Empty, ex.Detail.Error);
                }
                catch (Exception ex)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                }

                // The outer handlers below see only exceptions from the start log or from this
                // bookkeeping. If GetTransactionId or RemoveTransaction throws, the entry stays
                // recorded.
                Guid transactionID = GetTransactionId(asyncResult);
                RemoveTransaction(transactionID);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                FireError(string.Empty, ex.Detail.Error);
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <see cref="IProjectEngineering.RenameDtm"/>
        public void RenameDtm(Guid projectId, String uniqueDeviceTag, string newName)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // A blocking call with no return value. A fault is reported under uniqueDeviceTag
                // and then rethrown.
                GetServiceReference().RenameDtm(mSessionId, projectId, uniqueDeviceTag, newName);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <see cref="IProjectEngineering.GetProjectItem"/>
        public ProjectItem GetProjectItem(String uniqueDeviceTag)
        {
            ProjectItem projectItem = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // A blocking lookup of a single item by its device tag.
                projectItem = GetServiceReference().GetProjectItem(mSessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            return projectItem;
        }

        /// <see cref="IProjectEngineering.UpdateAddressInfo"/>
        public void UpdateAddressInfo(string uniqueDeviceTag, AddressInfo addressInfo)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // A blocking update of the address data held for uniqueDeviceTag.
                GetServiceReference().UpdateAddressInfo(mSessionId, uniqueDeviceTag, addressInfo);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Service callback for changed items. Only calls whose sessionId equals mSessionId raise
        /// ProjectItemModifiedEvent; other calls return after the start log. Exceptions are logged
        /// and kept inside the callback. The log entries use the fixed text "OnProjectModified()"
        /// as the method name.
        /// </summary>
        public void OnProjectItemModified(Guid sessionId, Guid projectId, string parentTag, ProjectItem modifiedItem)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, "Function started", GetType().FullName, "OnProjectModified()");

                if (sessionId != mSessionId)
                {
                    return;
                }

                // The arguments are projectId, parent tag, the modified item and a default
                // FAOperationStatusInfo.
                FireNotification(ProjectItemModifiedEvent, new object[] { projectId, parentTag, modifiedItem, new FAOperationStatusInfo() });
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, "OnProjectModified()");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, "OnProjectModified()");
            }
        }

        /// <summary>
        /// The server's added callback does nothing. ProjectItemAddedEvent is raised only by the
        /// IAsyncResult overload, when EndAddProjectItem completes.
        /// </summary>
        public void OnProjectItemAdded(Guid sessionId, Guid projectId, string parentTag, ProjectItem addedItem)
        {

        }

        /// <summary>
        /// Service callback for removed items. It applies the same session filter as
        /// OnProjectItemModified and is the only place a successful removal is raised as an event.
        /// </summary>
        public void OnProjectItemRemoved(Guid sessionId, Guid projectId, string parentTag, string removedTag)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                if (sessionId != mSessionId)
                {
                    return;
                }

                // Unlike the modified callback, parentTag is not passed on. Subscribers get
                // projectId, the removed tag and a default status, which matches the shape used by
                // the failure path of the completion callback.
                FireNotification(ProjectItemRemovedEvent, new object[] { projectId, removedTag, new FAOperationStatusInfo() });

                
            }
            catch (Exception generalExc)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}",
                                                    generalExc.GetType().Name, generalExc.Source, generalExc.TargetSite, generalExc.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Debug, string.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }
            #endregion
    }
}

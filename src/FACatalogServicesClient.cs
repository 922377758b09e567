/*
 * Client side of a duplex WCF catalog service. Each public operation calls GetServiceReference,
 * which runs InitializeService to create a proxy from a cached DuplexChannelFactory when needed
 * and to send Initialize with the session id, and then forwards the call with mSessionId as its
 * first argument. Synchronous calls pass an FAOperationFault to FireError and rethrow it; other
 * exceptions are logged and rethrown. UpdateCatalog and GetCatalog with CatalogData both start
 * BeginUpdateCatalog and register a client-made transaction id against the IAsyncResult. A
 * completion callback then ends the call, builds an FAOperationStatusInfo and raises an event.
 * This object is also the channel's callback instance, and the attribute lets WCF deliver those
 * callbacks concurrently on its own threads instead of through a synchronization context.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

using Fdt.Dtm;

using FA;
using FA.CommonUtil;
using FAService;
using FAService.FaultContracts;
using Logging;
using System.Windows.Data;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Drawing;

using FA.BLFrame.CatalogManagement;


namespace FA.ServiceClients
{
    /// <summary>
    /// FACatalogServicesClient class used for interacting with FA catalog services layer.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FACatalogServicesClient : FAServiceClient, IDtmCatalog, IVendorModelRevisionInfo, IFACatalogServiceCallback, ICatalogDataService
    {
        /// <summary>
        /// Full type name passed as the class argument to every Logger call below, so all entries
        /// from this client carry one source name; being static readonly, it is computed once for
        /// the type.
        /// </summary>
        private static readonly string CLASS_NAME = typeof(FACatalogServicesClient).FullName;

        #region catalog services operations

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="serverEventsDispatcher"></param>
        /// <param name="syncContext"></param>
        public FACatalogServicesClient(Guid sessionId, IFAGeneralServerEventsDispatcher serverEventsDispatcher, SynchronizationContext syncContext)
            : base(sessionId, serverEventsDispatcher, syncContext)
        {
        }

        /// <summary>
        /// Supplies the fixed service name through this override of the base member; nothing in
        /// this class reads the value itself.
        /// </summary>
        protected override string GetServiceName()
        {
            return "FACatalogServices";
        }

        /// <summary>
        /// Method used for creating the WCF binding factory for the service.
        /// </summary>
        /// <param name="endPointAddress">Services remote host address</param>
        /// <param name="binding">WCF binding</param>
        /// <returns>WCF binding factory</returns>
        protected override object CreateBindingFactory(string endPointAddress, System.ServiceModel.Channels.Binding binding)
        {

            DuplexChannelFactory<IFACatalogServices> channelFactory = null;
            try
            {
                // Logging starts inside the try, so each call writes a STARTED entry here and an
                // ENDED entry from the finally block, whether it succeeds or fails.
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // Get WCF channel factory
                channelFactory = (DuplexChannelFactory<IFACatalogServices>)WCFConfigHelper.GetChannelFactory(endPointAddress);
                // Factories are cached per endpoint address in WCFConfigHelper, so only the first
                // request for an address creates and registers one and later requests reuse it. If
                // the cached object for that address is not a
                // DuplexChannelFactory<IFACatalogServices>, the cast above throws
                // InvalidCastException, which the generic catch logs and rethrows.
                if (channelFactory == null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Instantiating duplex channel factory for IFACatalogServices; remoteHostAddress: {0}", endPointAddress), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    // The factory is built with this object as its callback instance and with the
                    // binding supplied by the caller; it is not opened here.
                    channelFactory = new DuplexChannelFactory<IFACatalogServices>(this, binding, endPointAddress);
                    // Registered right after construction and keyed by the same address used for
                    // the lookup, so the next call with this address takes the cached branch.
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, channelFactory);
                }
            }
            catch (ArgumentNullException e)
            {
                // Both catch blocks log the exception type, source, target site and message, then
                // rethrow with a bare throw, which keeps the original stack trace; no factory is
                // returned on failure.
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                // Written from finally, so the ENDED entry appears on both paths and, on failure,
                // comes after the error entry.
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            // Returned as object; CreateChannel casts it back to
            // DuplexChannelFactory<IFACatalogServices> with an as cast.
            return channelFactory;
        }

        /// <summary>
        /// Returns WCF channel to be used by this service client.
        /// </summary>
        /// <param name="tcpFactory">WCF TCP channel factory.</param>
        /// <param name="instanceContext">Instance context.</param>
        /// <returns>WCF channel.</returns>
        protected override object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            IFACatalogServices proxy = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Creating channel for IFACatalogServices"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // The as cast yields null when tcpFactory is not a
                // DuplexChannelFactory<IFACatalogServices>. The call on it then throws
                // NullReferenceException, which reaches the generic catch. The instance context
                // passed in decides which object receives the service's callbacks on this channel.
                proxy = (tcpFactory as DuplexChannelFactory<IFACatalogServices>).CreateChannel(instanceContext);
            }
            catch (System.InvalidOperationException e)
            {
                // Handled exactly like the generic case below: logged with type, source, target
                // site and message, then rethrown unchanged.
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            // This line is reached only when CreateChannel did not throw, so callers get either a
            // channel or an exception.
            return proxy;

        }

        /// <summary>
        /// Makes sure a usable proxy exists before any operation. A new proxy is made when there is
        /// none, or when its WCF state is anything other than Opened, such as Created, Closed or
        /// Faulted. An Opened proxy is left as it is, and Initialize is not sent again.
        /// </summary>
        protected override void InitializeService()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // The null test comes first, so the cast is never applied to a null proxy. If
                // mTcpProxy does not implement ICommunicationObject, the as cast gives null and
                // reading State throws, which the catch logs and rethrows.
                if (this.mTcpProxy == null || (this.mTcpProxy as ICommunicationObject).State != CommunicationState.Opened)
                {
                    // A fresh InstanceContext wrapping this object is made for each new proxy, so
                    // the service's duplex callbacks reach this client. The next line expects
                    // CreateBindingProxy to have left a proxy in mTcpProxy.
                    this.CreateBindingProxy(new InstanceContext(this));
                    // Every newly created proxy receives Initialize with the session id before any
                    // catalog operation uses it. If Initialize throws, the exception is logged
                    // here and again in GetServiceReference, then reaches the caller of the public
                    // operation.
                    Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Initializing IFACatalogServices with sessinId = {0}", mSessionId), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    (this.mTcpProxy as IFACatalogServices).Initialize(this.mSessionId);
                }
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Single entry point used by every operation: it runs InitializeService and then returns
        /// mTcpProxy as IFACatalogServices. An exception from InitializeService is logged once more
        /// here and rethrown, so nothing is returned.
        /// </summary>
        private IFACatalogServices GetServiceReference()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                InitializeService();
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            // A hard cast, so an mTcpProxy of another type throws InvalidCastException. This line
            // sits outside the try, so that exception is not logged by this method.
            return (IFACatalogServices)mTcpProxy;
        }


        /// <summary>
        /// Raised only by OnUpdateCatalogCompleted, once for each UpdateCatalog call that reaches
        /// its completion callback. Subscribers receive the result list and an
        /// FAOperationStatusInfo on a thread-pool thread.
        /// </summary>
        public event UpdateCatalogCompletedEventHandler UpdateCatalogCompleted;

        /// <summary>
        /// Returns the catalog for one FDT version. Like the other synchronous operations, an
        /// FAOperationFault goes to FireError with an empty tag and is rethrown without a log entry
        /// of its own, while any other exception is logged and rethrown. GetCurrentMethod().Name is
        /// the same for every GetCatalog overload, so the suffix (fdtVersion) marks this overload's
        /// log entries.
        /// </summary>
        public List<DtmCatalogItem> GetCatalog(FAFdtVersion fdtVersion)
        {
            List<DtmCatalogItem> retVal = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name + "(fdtVersion)");
                retVal = GetServiceReference().GetCatalog(this.mSessionId, fdtVersion);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                // fault.Detail.Error holds the error object sent by the service. FireError is
                // called before the rethrow, so it runs even if the caller later catches and
                // ignores the exception.
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name + "(fdtVersion)");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name + "(fdtVersion)");
            }

            // Null here only if the service itself returned null, because every failure path
            // rethrows before this line.
            return retVal;
        }

        /// <summary>
        /// Fetches the bitmap for one catalog item key. The key is written into both the STARTED
        /// and ENDED entries, so the two can be paired when calls for different keys overlap.
        /// </summary>
        public Bitmap GetBitmap(string catalogItemKey)
        {
            Bitmap retVal = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED - CatalogItemKey: {0}", catalogItemKey), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                retVal = GetServiceReference().GetBitmap(this.mSessionId, catalogItemKey);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED - CatalogItemKey: {0}", catalogItemKey), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            return retVal;
        }

        /// <summary>
        /// Looks up an item by unique device tag together with type info. It is the only operation
        /// here that passes a real tag, uniqueDeviceTag, to FireError instead of String.Empty,
        /// which ties the reported error to that device.
        /// </summary>
        public DtmCatalogItem GetCatalogItem(string uniqueDeviceTag, FADeviceTypeInfo typeInfo)
        {
            DtmCatalogItem retVal = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED - UDT: {0}", uniqueDeviceTag), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name + "(UDT, typeInfo)");
                retVal = GetServiceReference().GetCatalogItem(this.mSessionId, uniqueDeviceTag, typeInfo);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(uniqueDeviceTag, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name + "(UDT, typeInfo)");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED - UDT: {0}", uniqueDeviceTag), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name + "(UDT, typeInfo)");
            }

            return retVal;
        }


        /// <summary>
        /// Returns a list af all DTM Manifests
        /// </summary>
        /// <returns></returns>
        public List<Fdt.Deployment.DtmManifest> GetDtmManifests()
        {
            List<Fdt.Deployment.DtmManifest> retVal = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // Forwarded with mSessionId as the only argument; no FDT version or filter is
                // sent.
                retVal = GetServiceReference().GetDtmManifests(this.mSessionId);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            return retVal;
        }

        /// <summary>
        /// This parameterless overload maps to the service's GetAllCatalogs rather than GetCatalog
        /// and sends no FDT version. Its log entries carry no suffix, so they show the same method
        /// name as the protocol and CatalogData overloads.
        /// </summary>
        public List<FA.DtmCatalogItem> GetCatalog()
        {
            List<FA.DtmCatalogItem> retVal = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                retVal = GetServiceReference().GetAllCatalogs(this.mSessionId);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            return retVal;
        }

        /// <summary>
        /// Starts an asynchronous catalog update and returns at once with a transaction id made
        /// here by Guid.NewGuid. The same id is sent to the service and stored against the
        /// IAsyncResult. The result later arrives through UpdateCatalogCompleted, whose arguments
        /// do not include the id.
        /// </summary>
        public Guid UpdateCatalog(FAFdtVersion fdtVersion, List<CatalogData> fdt1CatalogData)
        {
            Guid transactionId = Guid.NewGuid();

            try
            {
                // This start is logged under the BeginFunction category; the matching EndFunction
                // entries are written by OnUpdateCatalogCompleted under the same category.
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, String.Format("BeginFunction STARTED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name + "(fdtVersion, fdtCatalogData)");

                // OnUpdateCatalogCompleted is the completion callback, and the state argument is
                // null, so the callback has only the IAsyncResult to work from. If Begin throws,
                // AddTransaction is skipped and the exception reaches the caller without an id
                // being returned.
                IAsyncResult asyncResult = GetServiceReference().BeginUpdateCatalog(this.mSessionId, fdtVersion, fdt1CatalogData, transactionId, this.OnUpdateCatalogCompleted, null);
                // Must follow Begin because it needs the IAsyncResult. The completion callback
                // reads the id back with GetTransactionId and removes it with RemoveTransaction.
                AddTransaction(transactionId, asyncResult);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name + "(fdtVersion, fdtCatalogData)");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, String.Format("BeginFunction ENDED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name + "(fdtVersion, fdtCatalogData)");
            }

            // The update may still be in progress when this id reaches the caller.
            return transactionId;
        }

        /// <summary>
        /// Completion callback for BeginUpdateCatalog, which may run on a thread other than the one
        /// that called UpdateCatalog. It ends the call, turns the outcome into an
        /// FAOperationStatusInfo, raises UpdateCatalogCompleted and removes the transaction, and it
        /// never rethrows.
        /// </summary>
        private void OnUpdateCatalogCompleted(IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, String.Format("EndFunction STARTED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);

                //End the asynchronous call
                List<DtmCatalogItem> retVal = null;
                // Handlers receive this default-constructed status when EndUpdateCatalog returns
                // without throwing; each catch below replaces it with an UnhandledError status.
                FAOperationStatusInfo operationStatus = new FAOperationStatusInfo();
                try
                {
                    // EndUpdateCatalog rethrows any fault the service raised while processing the
                    // update, which is why it has a try of its own.
                    retVal = GetServiceReference().EndUpdateCatalog(asyncResult);
                }
                catch (FaultException<FAOperationFault> fault)
                {
                    // Unlike in the synchronous operations, a fault here is both logged and passed
                    // to FireError, and it is not rethrown. The outcome reaches subscribers in the
                    // status instead.
                    Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", fault.GetType().Name, fault.Source, fault.TargetSite, fault.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    FireError(String.Empty, fault.Detail.Error);
                    operationStatus = new FAOperationStatusInfo(OperationStatus.UnhandledError, fault.Detail.Error);
                }
                catch (Exception e)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    // A non-fault failure carries no server error detail, so an ErrorInfo is built
                    // locally from the exception message and stack trace. It is typed ServerError
                    // with Low criticality and titled Update Catalog Failed. FireError is not
                    // called on this path.
                    ErrorInfo errorInfo = new ErrorInfo(ErrorType.ServerError, "Update Catalog Failed", e.Message, "", e.StackTrace, ErrorCriticality.Low);
                    operationStatus = new FAOperationStatusInfo(OperationStatus.UnhandledError, errorInfo);
                }

                // The transaction id is looked up from the async result and not from the callback
                // state. A callback that comes before AddTransaction in UpdateCatalog has stored
                // this result waits for it in GetTransactionId.
                Guid transactionId = GetTransactionId(asyncResult);
                // With no subscribers the event step is skipped, but the transaction is still
                // removed below.
                if (UpdateCatalogCompleted != null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("BeginInvoke UpdateCatalogCompleted event"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    // Each handler is started with BeginInvoke, which takes a single target, so
                    // subscribers run on a thread-pool thread rather than this callback thread. This
                    // method returns without waiting for them, and the transaction is removed before
                    // they finish. Its result list is null whenever EndUpdateCatalog threw.
                    foreach (UpdateCatalogCompletedEventHandler handler in UpdateCatalogCompleted.GetInvocationList())
                    {
                        handler.BeginInvoke(retVal, operationStatus, null, null);
                    }
                }
                // If GetTransactionId or a BeginInvoke throws, this line is skipped and the outer
                // catch only logs, so the transaction stays registered.
                RemoveTransaction(transactionId);
            }
            catch (Exception e)
            {
                // Nothing escapes the callback: any exception from the steps above ends here as a
                // log entry, and subscribers get no event if it happened before they were started.
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, String.Format("EndFunction ENDED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        public void OnUpdateCatalogComplete()
        {
        }

        /// <summary>
        /// Fetches the VendorModelRevisionInfo for one protocol name. Both log entries include the
        /// name and use the BeginFunction category, although the call is synchronous.
        /// </summary>
        public VendorModelRevisionInfo GetVendorModelRevisionInfo(string ProtocolName)
        {
            VendorModelRevisionInfo fdtvmrList = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, String.Format("Function STARTED - ProtocolName: {0}", ProtocolName), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                fdtvmrList = GetServiceReference().GetVendorModelRevisionInfo(this.mSessionId, ProtocolName);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, String.Format("Function ENDED - ProtocolName: {0}", ProtocolName), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            return fdtvmrList;
        }

        /// <summary>
        /// This overload takes no protocol name and returns a whole VendorModelRevisionFile; its
        /// failure handling follows the pattern of the other synchronous calls.
        /// </summary>
        public VendorModelRevisionFile GetVendorModelRevisionInfo()
        {
            VendorModelRevisionFile revisionFile = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, String.Format("Function STARTED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                revisionFile = GetServiceReference().GetVendorModelRevisionInfo(this.mSessionId);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, String.Format("Function ENDED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            return revisionFile;
        }

        /// <summary>
        /// Sends a replacement VendorModelRevisionFile to the service. Its single catch differs
        /// from the other operations: every exception, faults included, is logged first, and only
        /// an FAOperationFault is also passed to FireError before the rethrow.
        /// </summary>
        public void WriteVendorModelRevisionInfo(VendorModelRevisionFile newVmrFile)
        {

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, "Function STARTED", CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                GetServiceReference().WriteVendorModelRevisionInfo(this.mSessionId, newVmrFile);
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // The is test and the as cast pick out the typed fault. A plain FaultException or
                // a communication error skips FireError and is only logged.
                if (e is FaultException<FAOperationFault>)
                {
                    FireError(String.Empty, (e as FaultException<FAOperationFault>).Detail.Error);
                }
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, "Function ENDED", CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Method returns the catalog item matching the key.
        /// </summary>
        /// <param name="catalogItemKey">Catalog Item Key</param>
        /// <returns>Catalog DTO</returns>
        public FA.DtmCatalogItem GetCatalogItem(string catalogItemKey)
        {
            FA.DtmCatalogItem retVal = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED - CatalogItemKey: {0}", catalogItemKey), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // All three GetCatalogItem overloads log under the same method name. The other two
                // add a suffix, while this one can be told apart only by the key in the message.
                retVal = GetServiceReference().GetCatalogItem(this.mSessionId, catalogItemKey);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED - CatalogItemKey: {0}", catalogItemKey), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }



            return retVal;
        }

        /// <summary>
        /// Looks up an item by the vendor, model and revision strings, all sent unchanged. The
        /// suffix (VMR) marks these log entries apart from the other GetCatalogItem overloads.
        /// </summary>
        public FA.DtmCatalogItem GetCatalogItem(string productVendor, string productModel, string productRevision)
        {
            FA.DtmCatalogItem retVal = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED - Vendor: {0} - Model: {1} - Reivison: {2}", productVendor, productModel, productRevision), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name + "(VMR)");
                retVal = GetServiceReference().GetCatalogItem(this.mSessionId, productVendor, productModel, productRevision);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name + "(VMR)");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED - Vendor: {0} - Model: {1} - Reivison: {2}", productVendor, productModel, productRevision), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name + "(VMR)");
            }


            return retVal;
        }

        public void GetCatalog(CatalogData catalogData, FAProgressCallback progressCallback)
        {
            // The service operation takes a list, so the single item is wrapped in a new
            // one-element list.
            List<CatalogData> fdt1CatalogData = new List<CatalogData>();
            fdt1CatalogData.Add(catalogData);
            Guid transactionId = Guid.NewGuid();

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, String.Format("BeginFunction STARTED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);

                // This sends a single-item list as an FDT 1.2 update through the same
                // BeginUpdateCatalog path as UpdateCatalog. Completion is reported through
                // OnCatalogCompleted and the GetCatalogDataCompleted event. No transaction id
                // is returned to the caller here.
                IAsyncResult asyncResult = GetServiceReference().BeginUpdateCatalog(this.mSessionId, FAFdtVersion.Fdt1_2, fdt1CatalogData, transactionId, this.OnCatalogCompleted, null);
                // Registered after Begin returns, as in UpdateCatalog, so that OnCatalogCompleted
                // can look the id up from the IAsyncResult and remove it.
                AddTransaction(transactionId, asyncResult);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, String.Format("BeginFunction ENDED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// This follows the same steps as OnUpdateCatalogCompleted: end the call, build a status,
        /// raise GetCatalogDataCompleted, then remove the transaction.
        /// </summary>
        private void OnCatalogCompleted(IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, String.Format("EndFunction STARTED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);

                //End the asynchronous call
                List<DtmCatalogItem> retVal = null;
                // Handlers receive this default status when EndUpdateCatalog succeeds. The catches
                // below replace it with UnhandledError exactly as OnUpdateCatalogCompleted does,
                // including the Update Catalog Failed title.
                FAOperationStatusInfo operationStatus = new FAOperationStatusInfo();
                try
                {
                    // Ends the same service operation that UpdateCatalog uses, so the result is a
                    // list of DtmCatalogItem even though only one CatalogData was sent.
                    retVal = GetServiceReference().EndUpdateCatalog(asyncResult);
                }
                catch (FaultException<FAOperationFault> fault)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", fault.GetType().Name, fault.Source, fault.TargetSite, fault.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    FireError(String.Empty, fault.Detail.Error);
                    operationStatus = new FAOperationStatusInfo(OperationStatus.UnhandledError, fault.Detail.Error);
                }
                catch (Exception e)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    ErrorInfo errorInfo = new ErrorInfo(ErrorType.ServerError, "Update Catalog Failed", e.Message, "", e.StackTrace, ErrorCriticality.Low);
                    operationStatus = new FAOperationStatusInfo(OperationStatus.UnhandledError, errorInfo);
                }

                // The id is used only to remove the transaction, because GetCatalogDataCompleted
                // handlers receive the list and the status but no id.
                Guid transactionId = GetTransactionId(asyncResult);
                if (GetCatalogDataCompleted != null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("BeginInvoke GetCatalogDataCompleted event"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    // Each subscriber is started separately with BeginInvoke, so subscribers run
                    // on thread-pool threads and this callback does not wait for them.
                    foreach (GetCatalogDataCompletedEventHandler handler in GetCatalogDataCompleted.GetInvocationList())
                    {
                        handler.BeginInvoke(retVal, operationStatus, null, null);
                    }
                }
                RemoveTransaction(transactionId);
            }
            catch (Exception e)
            {
                // Logged and swallowed, as in OnUpdateCatalogCompleted; an error raised before
                // RemoveTransaction leaves the transaction registered.
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);

            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BeginFunction, String.Format("EndFunction ENDED"), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

        }

        /// <summary>
        /// Looks up an item by unique device tag alone through the service's GetDtmCatalogItem.
        /// Unlike GetCatalogItem with type info, it sends no type info and reports faults with
        /// String.Empty instead of the tag.
        /// </summary>
        public DtmCatalogItem GetDtmCatalogItem(string uniqueDeviceTag)
        {
            FA.DtmCatalogItem retVal = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED - UDT: {0}", uniqueDeviceTag), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                retVal = GetServiceReference().GetDtmCatalogItem(this.mSessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED - UDT: {0}", uniqueDeviceTag), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            return retVal;
        }

        /// <summary>
        /// Looks up an item by the DTM id string, forwarded unchanged to GetCatalogItemFromDtmId.
        /// The id is labelled DTMUUID in both log entries.
        /// </summary>
        public DtmCatalogItem GetCatalogItemFromDtmId(string dtmId)
        {
            FA.DtmCatalogItem retVal = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED - DTMUUID: {0}", dtmId), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                retVal = GetServiceReference().GetCatalogItemFromDtmId(this.mSessionId, dtmId);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED - DTMUUID: {0}", dtmId), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            return retVal;
        }

        /// <summary>
        /// Returns catalog items for one protocol and DtmCategory. Both values are written into the
        /// STARTED and ENDED entries, so overlapping calls with different filters can be paired.
        /// </summary>
        public List<FA.DtmCatalogItem> GetCatalog(string protocol, DtmCategory dtmCategory)
        {
            List<DtmCatalogItem> retVal = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function STARTED - Protocol: {0} - DtmCategory: {1}", protocol, dtmCategory.ToString()), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                retVal = GetServiceReference().GetCatalog(this.mSessionId, protocol, dtmCategory);
            }
            catch (FaultException<FAOperationFault> fault)
            {
                FireError(String.Empty, fault.Detail.Error);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Function, String.Format("Function ENDED - Protocol: {0} - DtmCategory: {1}", protocol, dtmCategory.ToString()), CLASS_NAME, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            return retVal;
        }

        /// <summary>
        /// Raised only by OnCatalogCompleted after GetCatalog with CatalogData. Handlers receive
        /// the result list and an FAOperationStatusInfo on a thread-pool thread, with no
        /// transaction id.
        /// </summary>
        public event GetCatalogDataCompletedEventHandler GetCatalogDataCompleted;

        #endregion catalog services operations
    }
}

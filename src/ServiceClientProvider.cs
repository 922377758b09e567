/*
 * Connects a client application to the DTMWorks server and hands out lazily created service
 * clients for each functional area. The constructor fixes the host address and port, the sync
 * context and one shared server-event dispatcher and frame session. Initialize must run first: it
 * opens the frame session, registers to obtain the session id and builds the presentation view
 * client. The interface getters then each create their backing client on first use from that id,
 * dispatcher, sync context and host, and reuse it afterwards. A server shutdown or plugin crash
 * sets a flag that makes later checked calls throw, and Uninitialize disposes everything and
 * unregisters the session.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using FA.CommonUtil.Utility;
using FA.Interfaces;
using FA.ServiceClients.Fdt1Services;
using Logging;


namespace FA.ServiceClients
{   
    /// <summary>
    /// This is common Service Client interacting with FAServices.
    /// </summary>
    public class ServiceClientProvider : IServiceClientProvider
    {
        /// <summary>Server host address</summary>
        private string mHostAddress;
        /// <summary>
        /// In BackendUi mode this holds the plugin API's HostId as a string rather than a network
        /// port; otherwise it is the serverPort passed to the constructor.
        /// </summary>
        private string mHostPort;
        /// <summary>
        /// Passed only to FAPresentationViewServicesClient, both in Initialize and in the
        /// FrameEvents getter.
        /// </summary>
        private bool mHasFrameUi;

        /// <summary>Raised when the server service has been shut down</summary>
        public event DTMWorksServiceShutdownEventHandler DTMWorksServiceShutdownEvent;

        /// <summary>Server frame session</summary>
        private FrameSession mFrameSession;
               
        /// <summary>Catalog service client</summary>
        private FACatalogServicesClient mCatalogServiceClient;

        /// <summary>Device Instance Management service client</summary>
        private FADevInstanceMgmtClient mDeviceInstanceMgmtClient;

        /// <summary>Device services client</summary>
        private FADeviceServicesClient mDeviceServicesClient;

        /// <summary>Presentation view services client</summary>
        private FAPresentationViewServicesClient mPresentationViewServicesClient;

        /// <summary>DTM Messaging services client</summary>
        private FADtmMessagingClient mDtmMessagingClient;

        /// <summary>Project Engineering services client</summary>
        private FAEngineeringServicesClient mProjectEngineeringClient;

        /// <summary>Project Engineering Extension services client</summary>
        private FAEngineeringExtServicesClient mProjectEngineeringExtClient;

        /// <summary>DTM Association services client</summary>
        private FADtmAssociationServicesClient mFADtmAssociationServicesClient;

        /// <summary>Frame Logger services client</summary>
        private FALoggerServicesClient mFrameLoggerClient;
      
        /// <summary>FA Dtm Data Persistency services client</summary>
        private FADtmDataPersistencyClient mFADtmDataPersistencyClient;

        /// <summary>Data Acquisition services client</summary>
        private FADataAcquisitionClient mDataAcquisitionClient;

        /// <summary>Package Sync services client</summary>
        private FAPackageSyncServicesClient mPackageSyncServicesClient;
       
        /// <summary>Service client which dispatch all server events</summary>
        private IFAGeneralServerEventsDispatcher mServerEventsDispatcher;

        /// <summary>communication services</summary>
        private FACommunicationServicesClient mCommunicationServicesClient;

        /// <summary>scan services</summary>
        private FAScanServiceClient mScanServiceClient;

        /// <summary>DTM UI context functions services client</summary>
        private DtmUiContextFunctionsServicesClient mDtmUiContextFunctions;

        /// <summary>Session ID assigned by the server</summary>
        private Guid mSessionId;

        private readonly string CLASS_NAME = typeof(ServiceClientProvider).FullName;

        /// <summary>flag indicates the service shutdown</summary>
        private bool mIsServerShutdown;

        /// <summary>culture used for server communication</summary>
        private CultureInfo cultureInfo;

        /// <summary>the service client type</summary>
        private ServiceClientType serviceClientType;

        /// <summary>plugin api object for dtm ui plugin</summary>
        private Welbetor.Utility.WpfPluginHost.ProcessPluginApi dtmUiPluginApi;

        /// <summary>Environmental information exchange by Frame and DTM</summary>
        private AdditionalInfo mAdditionalInfo;

        /// <summary>Synchronization context for thread safety</summary>
        private SynchronizationContext mSyncContext;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serverName">server address</param>
        /// <param name="serverPort">server port</param>
        /// <param name="hasFrameUi">flag indicates whether the FAClient has UI</param>
        /// <param name="scType">the service client type</param>
        public ServiceClientProvider(string serverName, string serverPort, bool hasFrameUi, ServiceClientType scType)
        {
            // The client type is stored before the branch, and the branch below decides where the
            // host address and port come from.
            serviceClientType = scType;
            if (scType == ServiceClientType.BackendUi)
            {
                // BackendUi keeps the server name exactly as given, with no local-address check.
                mHostAddress = serverName;
                // The plugin API exists only in BackendUi mode; every later use of dtmUiPluginApi
                // is guarded by a null check or a try block.
                dtmUiPluginApi = new Welbetor.Utility.WpfPluginHost.ProcessPluginApi();
                // A plugin crash is routed to OnServiceShutdown, so it has the same effect as the
                // server going down.
                dtmUiPluginApi.ProcessPluginCrashed += new Welbetor.Utility.WpfPluginHost.ProcessPluginCrashedDelegate(OnProcessPluginCrashed);
                // The plugin host id takes the place of the port, so every service client in this
                // mode is initialized with that id string as its "port".
                mHostPort = dtmUiPluginApi.HostId.ToString();
                // Application.Current.MainWindow must exist at this point, so BackendUi providers
                // have to be built inside a running WPF application after its main window is set.
                Application.Current.MainWindow.Activated += new EventHandler(MainWindow_Activated);
            }
            else
            {
                mHostAddress = "127.0.0.1";
                if (!IPAddressUtility.IsLocalIpAddress(serverName))
                    mHostAddress = serverName;
                mHostPort = serverPort;                
            }
            // The UI flag is recorded for every client type.
            mHasFrameUi = hasFrameUi;

            // One dispatcher is shared by the frame session and every service client created
            // later, so server events from all of them arrive through this single object.
            this.mServerEventsDispatcher = new GeneralServerEventsListener();
            // This captures the context of the constructing thread; on a WPF UI thread that is the
            // dispatcher context, and on a thread without one it is null. Every client gets this
            // value.
            mSyncContext = SynchronizationContext.Current;
            // The frame session is built here but does not connect; connecting happens in
            // Initialize.
            this.mFrameSession = new FrameSession(mServerEventsDispatcher, mSyncContext);

            // A new provider starts out not shut down, so CheckServiceClientValidity passes until
            // a shutdown or crash is reported.
            mIsServerShutdown = false;
        }

        /// <summary>
        /// Handler when main window is activated
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">event arguments</param>
        private void MainWindow_Activated(object sender, EventArgs e)
        {
            // Any exception from forwarding focus is swallowed, so a failing plugin call cannot
            // break window activation.
            try
            {
                dtmUiPluginApi.SetWindowFocus();
            }
            catch { }            
        }

        /// <summary>
        /// Initialize the communication between FAFrame and the FAService.
        /// This function should be called before using other public interface functions.
        /// </summary>
        /// <param name="userInfo">user info used to authenticate the user</param>
        /// <param name="clientAppInfo">FA Client Application information</param>
        /// <param name="additionalInfo">Environmental information exchange by Frame and DTM</param>
        /// <param name="activeSignalInterval">the interval for client active signal to FA server</param>
        /// <returns>Server assigned session GUID if initialized successfully</returns>
        public Guid Initialize(FAUserInfo userInfo, FAClientAppInfo clientAppInfo,
            AdditionalInfo additionalInfo, ref int activeSignalInterval)
        {
            // A provider that has already seen a shutdown, or whose plugin channel fails
            // validation, throws here before any connection attempt.
            CheckServiceClientValidity();

            try
            {
                // Every log call in this method passes the class name and the method name taken by
                // reflection as its source.
                Logger.LogInternalMessage(InternalLogCategory.Debug,
                   string.Format("Function started"),
                   GetType().FullName, MethodBase.GetCurrentMethod().Name);

                #region set FAService location-related info
                Logger.LogInternalMessage(InternalLogCategory.Debug,
                    string.Format("mHostAddress = {0}; mHostPort = {1}", mHostAddress, mHostPort),
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);

                

                // When client IP address specified as "127.0.0.1" AND FAService process has NOT started yet, change location to "localhost"
                // When the endpoint is not found, wait for the service to run and try again.
                if (IPAddressUtility.IsLocalIpAddress(mHostAddress))
                {
                    // When the service is not installed, the host is switched to "localhost"
                    // before the first connection attempt.
                    if (!BLProcessLauncher.IsServiceInstalled)
                    {
                        mHostAddress = "localhost";
                    }
                    // For a local host the first attempt may fail because the service process is
                    // still starting; that case is handled by waiting and retrying.
                    try
                    {
                        Logger.LogInternalMessage(InternalLogCategory.Debug,
                        string.Format("Function started - client GetHostName: {0}, Address: {1}, Port :{2}",
                            Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(),mHostAddress,mHostPort),
                        GetType().FullName, MethodBase.GetCurrentMethod().Name);
                        // Opens the frame session against the chosen host and port; an
                        // EndpointNotFoundException from here leads to the retry below.
                        mFrameSession.Initialize(mHostAddress, mHostPort);
                        Logger.LogInternalMessage(InternalLogCategory.Debug,
                string.Format("Function ended"),
                GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    }
                    catch(System.ServiceModel.EndpointNotFoundException)
                    {
                        // Blocks until the launcher reports that the service is running, then
                        // makes exactly one more attempt. If that attempt fails too, the exception
                        // reaches the outer handlers.
                        BLProcessLauncher.WaitToRun();
                        Logger.LogInternalMessage(InternalLogCategory.Debug,
                       string.Format("Function started - client GetHostName: {0}, Address: {1}, Port :{2}",
                           Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(), mHostAddress, mHostPort),
                       GetType().FullName, MethodBase.GetCurrentMethod().Name);
                        // The retry uses the same address and port as the first try.
                        mFrameSession.Initialize(mHostAddress, mHostPort);
                        Logger.LogInternalMessage(InternalLogCategory.Debug,
                string.Format("Function ended"),
                GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    }
                }
                else
                {
                    // A remote host gets a single connection attempt with no wait or retry.
                    Logger.LogInternalMessage(InternalLogCategory.Debug,
                        string.Format("Function started - client GetHostName :{0}, Address: {1}, Port :{2}",
                      Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(),mHostAddress,mHostPort),
                        GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    mFrameSession.Initialize(mHostAddress, mHostPort);
                    Logger.LogInternalMessage(InternalLogCategory.Debug,
                string.Format("Function ended"),
                GetType().FullName, MethodBase.GetCurrentMethod().Name);
                }

                #endregion set FAService location-related info    
                // Registration needs an open frame session and returns the session id that every
                // service client is built with. activeSignalInterval is passed by ref, so the
                // caller sees any value set during registration.
                mSessionId = mFrameSession.Register(userInfo, clientAppInfo, additionalInfo, ref activeSignalInterval);

                // The shutdown handler is attached only after a successful registration, so a
                // failed Initialize leaves no subscription behind.
                mFrameSession.ServiceShutdownEvent += new ServiceShutdownDelegate(OnServiceShutdown);                
                // The presentation view client is created eagerly here; the other clients wait
                // until their getter is first used.
                mPresentationViewServicesClient = new FAPresentationViewServicesClient(mSessionId, mServerEventsDispatcher, mHasFrameUi, mSyncContext);
                // This client connects to the same host and port that the frame session used,
                // including any switch to "localhost".
                mPresentationViewServicesClient.Initialize(mHostAddress, mHostPort);
            }
            catch (FAServerRegFailedException regFailedException)
            {
                // Registration failures are logged with type, source, target site and message.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", regFailedException.GetType().Name, regFailedException.Source, regFailedException.TargetSite, regFailedException.Message),
                    this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // Rethrown unchanged, so callers can tell a rejected registration apart from the
                // other failures, which are wrapped below.
                throw;
            }
            catch (Exception e)
            {
                // The full exception text is logged first, then a one-line summary.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", e.ToString()),
                    this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message),
                    this.GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // Any other failure, including a second EndpointNotFoundException after the retry,
                // reaches the caller as an FAException with the original as inner exception.
                throw new FAException(string.Format("Unable to make a connection with DTMWorks Server"), e);
            }
            finally
            {
                // Runs on success and on every failure path, so each call logs a closing "Function
                // ended" entry.
                Logger.LogInternalMessage(InternalLogCategory.Debug,
                    string.Format("Function ended"),
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            // The culture is parsed in its own try block after the connection is up, so a bad
            // language tag never fails Initialize.
            try
            {
                // With no client info or an empty tag, cultureInfo keeps its previous value, which
                // is null on a first call.
                if (clientAppInfo != null && !string.IsNullOrEmpty(clientAppInfo.CultureIetfLanguageTag))
                {
                    // A tag such as "de-DE" yields the German culture for Germany; an unknown tag
                    // throws CultureNotFoundException, which is logged below.
                    cultureInfo = new CultureInfo(clientAppInfo.CultureIetfLanguageTag);
                }
            }
            catch (Exception e)
            {
                // Only logged; the exception is not rethrown and cultureInfo stays unchanged.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0} on {1}:{2} -- {3}", e.GetType().Name, e.Source, e.TargetSite, e.Message),
                    "FDT2ServiceClientProvider", "Initialize(FAUserInfo userInfo, FAClientAppInfo clientAppInfo, ref int activeSignalInterval)");
            }

            // Returns the id that was also stored in mSessionId for the service clients.
            return mSessionId;
        } // Initialize()

        /// <summary>
        /// Uninitalize the communication between FRM and the server
        /// </summary>
        public void Uninitialize()
        {
            // Each "is" test is true only for a non-null reference, so each block disposes and
            // clears a client only if its getter or Initialize created it.
            if (mCatalogServiceClient is FACatalogServicesClient)
            {
                // Disposing before nulling lets a later getter call build a fresh client instead
                // of returning a disposed one.
                mCatalogServiceClient.Dispose();
                mCatalogServiceClient = null;
            }

            if (mDeviceInstanceMgmtClient is FADevInstanceMgmtClient)
            {
                mDeviceInstanceMgmtClient.Dispose();
                mDeviceInstanceMgmtClient = null;
            }

            // This single client serves every device-services interface, so disposing it affects
            // all of those getters at once.
            if (mDeviceServicesClient is FADeviceServicesClient)
            {
                mDeviceServicesClient.Dispose();
                mDeviceServicesClient = null;
            }

            // This client was created in Initialize, so it is normally present here.
            if (mPresentationViewServicesClient is FAPresentationViewServicesClient)
            {
                mPresentationViewServicesClient.Dispose();
                mPresentationViewServicesClient = null;
            }

            if (mDtmMessagingClient is FADtmMessagingClient)
            {
                mDtmMessagingClient.Dispose();
                mDtmMessagingClient = null;
            }

            if (mProjectEngineeringClient is FAEngineeringServicesClient)
            {
                mProjectEngineeringClient.Dispose();
                mProjectEngineeringClient = null;
            }

            if (mProjectEngineeringExtClient is FAEngineeringExtServicesClient)
            {
                mProjectEngineeringExtClient.Dispose();
                mProjectEngineeringExtClient = null;
            }

            if (mFADtmAssociationServicesClient is FADtmAssociationServicesClient)
            {
                mFADtmAssociationServicesClient.Dispose();
                mFADtmAssociationServicesClient = null;
            }

            if (mFrameLoggerClient is FALoggerServicesClient)
            {
                mFrameLoggerClient.Dispose();
                mFrameLoggerClient = null;
            }
          
            if (mFADtmDataPersistencyClient is FADtmDataPersistencyClient)
            {
                mFADtmDataPersistencyClient.Dispose();
                mFADtmDataPersistencyClient = null;
            }

            if (mDataAcquisitionClient is FADataAcquisitionClient)
            {
                mDataAcquisitionClient.Dispose();
                mDataAcquisitionClient = null;
            }

            if (mPackageSyncServicesClient is FAPackageSyncServicesClient)
            {
                mPackageSyncServicesClient.Dispose();
                mPackageSyncServicesClient = null;
            }
            if (mScanServiceClient is FAScanServiceClient)
            {
                mScanServiceClient.Dispose();
                mScanServiceClient = null;
            }
            if (mCommunicationServicesClient is FACommunicationServicesClient)
            {
                mCommunicationServicesClient.Dispose();
                mCommunicationServicesClient = null;
            }
            if (mDtmUiContextFunctions is DtmUiContextFunctionsServicesClient)
            {
                mDtmUiContextFunctions.Dispose();
                mDtmUiContextFunctions = null;
            }
            // Only the reference is dropped; the dispatcher object itself is not disposed.
            if (mServerEventsDispatcher != null)
            {
                mServerEventsDispatcher = null;
            }
          

            // The session is torn down after all service clients, so they are released while the
            // session is still registered.
            if (mFrameSession is FrameSession)
            {
                // Unregister errors are swallowed so that the handler removal and Dispose below
                // still run, for example when the server is already gone.
                try
                {
                    mFrameSession.Unregister(mSessionId);
                }
                catch { }
                try
                {
                    // A new delegate for the same target and method is equal to the one added in
                    // Initialize, so this removes that subscription; if Initialize never
                    // subscribed, the removal does nothing.
                    mFrameSession.ServiceShutdownEvent -= new ServiceShutdownDelegate(OnServiceShutdown);
                }
                catch { }
                mFrameSession.Dispose();
                mFrameSession = null;                
            }
            try
            {
                // In non-BackendUi use there may be no WPF application or main window; the
                // exception from that case is swallowed, and removing a handler that was never
                // added does nothing.
                Application.Current.MainWindow.Activated -= new EventHandler(MainWindow_Activated);
            }
            catch { }
            // The plugin API is disposed here but the reference is kept.
            if (dtmUiPluginApi != null) dtmUiPluginApi.Dispose();
        }

        /// <summary>
        /// Gets Device Life Cycle management related functions interface
        /// </summary>        
        public IDtmLifeCycle DtmLifeCycle
        {
            get
            {
                // Every checked getter throws once a shutdown has been flagged, even if its client
                // already exists.
                CheckServiceClientValidity();

                // FADevInstanceMgmtClient backs both DtmLifeCycle and DtmConnectionManagement, so
                // whichever getter runs first creates the one shared instance.
                if (mDeviceInstanceMgmtClient == null)
                {
                    mDeviceInstanceMgmtClient = new FADevInstanceMgmtClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    // Clients connect with the host and port resolved in Initialize, which may be
                    // "localhost" rather than the constructor's value.
                    mDeviceInstanceMgmtClient.Initialize(mHostAddress, mHostPort);
                }

                return mDeviceInstanceMgmtClient;
            }

        }

        /// <summary>
        /// Gets device connection related function interface.
        /// </summary>
        public IDtmConnectionManagement DtmConnectionManagement
        {
            get
            {
                CheckServiceClientValidity();

                // Same shared instance as DtmLifeCycle; no second connection is opened.
                if (mDeviceInstanceMgmtClient == null)
                {
                    mDeviceInstanceMgmtClient = new FADevInstanceMgmtClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mDeviceInstanceMgmtClient.Initialize(mHostAddress, mHostPort);
                }

                return mDeviceInstanceMgmtClient;
            }
        }

        /// <summary>
        /// Gets device online operations interface
        /// </summary>
        public IDtmOnlineOperations DtmOnlineOperations
        {
            get
            {
                CheckServiceClientValidity();

                // FADeviceServicesClient is one object behind seven interfaces: online operations,
                // functions, functions ext, reporting, general events, comparison and
                // parameter-changed.
                if (mDeviceServicesClient == null)
                {
                    mDeviceServicesClient = new FADeviceServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mDeviceServicesClient.Initialize(mHostAddress, mHostPort);
                }

                // Callers of the different device interfaces share this object's state and
                // connection.
                return mDeviceServicesClient;
            }
        }

        /// <summary>
        /// Gets device specific function calls
        /// </summary>
        public IDtmFunctions DtmFunctions
        {
            get
            {
                CheckServiceClientValidity();

                // Reuses the device services client if any of its other getters already created
                // it.
                if (mDeviceServicesClient == null)
                {
                    mDeviceServicesClient = new FADeviceServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mDeviceServicesClient.Initialize(mHostAddress, mHostPort);
                }

                return mDeviceServicesClient;
            }
        }

        public IDtmFunctionsExt DtmFunctionsExt
        {
            get
            {
                // Same shared device services client and the same validity check as the other
                // device getters.
                CheckServiceClientValidity();

                if (mDeviceServicesClient == null)
                {
                    mDeviceServicesClient = new FADeviceServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mDeviceServicesClient.Initialize(mHostAddress, mHostPort);
                }

                return mDeviceServicesClient;
            }
        }

        /// <summary>
        /// Gets device event reporting interface
        /// </summary>
        public IDtmReporting DtmReporting
        {
            get
            {
                CheckServiceClientValidity();

                // The reporting view of the shared device services client.
                if (mDeviceServicesClient == null)
                {
                    mDeviceServicesClient = new FADeviceServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mDeviceServicesClient.Initialize(mHostAddress, mHostPort);
                }

                return mDeviceServicesClient;
            }
        }

        /// <summary>
        /// Gets DTM catalog related function interface.
        /// </summary>
        public IDtmCatalog DtmCatalog
        {
            get
            {
                CheckServiceClientValidity();

                // FACatalogServicesClient is shared by DtmCatalog, VMRInfoHelper and
                // CatalogDataService.
                if (mCatalogServiceClient == null)
                {
                    mCatalogServiceClient = new FACatalogServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mCatalogServiceClient.Initialize(mHostAddress, mHostPort);
                }
                return mCatalogServiceClient;
            }
        }

        /// <summary>
        /// Gets Project Engineering related function interface
        /// </summary>
        public IProjectEngineering ProjectEngineering
        {
            get
            {
                CheckServiceClientValidity();

                // The engineering and engineering extension interfaces use separate clients, each
                // with its own connection.
                if (mProjectEngineeringClient == null)
                {
                    mProjectEngineeringClient = new FAEngineeringServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mProjectEngineeringClient.Initialize(mHostAddress, mHostPort);
                }
                return mProjectEngineeringClient;
            }
        }

        /// <summary>
        /// Gets Project Engineering extension related function interface
        /// </summary>
        public IProjectEngineeringExt ProjectEngineeringExt
        {
            get
            {
                CheckServiceClientValidity();

                if (mProjectEngineeringExtClient == null)
                {
                    // Created independently of mProjectEngineeringClient.
                    mProjectEngineeringExtClient = new FAEngineeringExtServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mProjectEngineeringExtClient.Initialize(mHostAddress, mHostPort);
                }
                return mProjectEngineeringExtClient;
            }
        }

        /// <summary>
        /// Gets the DTM messaging service interface
        /// </summary>
        public IDtmMessaging DtmMessaging
        {
            get
            {
                CheckServiceClientValidity();

                // Created on first use and kept until Uninitialize.
                if (mDtmMessagingClient == null)
                {
                    mDtmMessagingClient = new FADtmMessagingClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mDtmMessagingClient.Initialize(mHostAddress, mHostPort);
                }
                return mDtmMessagingClient;
            }
        }

        /// <summary>
        /// Gets the Frame view related functions
        /// </summary>
        public IFrameEvents FrameEvents
        {
            get
            {
                CheckServiceClientValidity();

                // Normally already set by Initialize; this branch builds it only if Initialize
                // never got that far or Uninitialize has cleared it.
                if (mPresentationViewServicesClient == null)
                {
                    mPresentationViewServicesClient = new FAPresentationViewServicesClient(mSessionId, mServerEventsDispatcher, mHasFrameUi, mSyncContext);
                    mPresentationViewServicesClient.Initialize(mHostAddress, mHostPort);
                }

                return mPresentationViewServicesClient;
            }
        }

        /// <summary>
        /// Gets the DTM association interface
        /// </summary>
        public IDtmAssociation DtmAssociation
        {
            get
            {
                CheckServiceClientValidity();
                // Built on first use with the shared session id, dispatcher and context.
                if (mFADtmAssociationServicesClient == null)
                {
                    mFADtmAssociationServicesClient = new FADtmAssociationServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mFADtmAssociationServicesClient.Initialize(mHostAddress, mHostPort);
                }
                return mFADtmAssociationServicesClient;
            }
        }

        /// <summary>
        /// Gets the VMRInfo retrieval interface
        /// </summary>
        public IVendorModelRevisionInfo VMRInfoHelper
        {
            get
            {
                CheckServiceClientValidity();

                // Same catalog client instance as DtmCatalog.
                if (mCatalogServiceClient == null)
                {
                    mCatalogServiceClient = new FACatalogServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mCatalogServiceClient.Initialize(mHostAddress, mHostPort);
                }
                return mCatalogServiceClient;
            }
        }

        /// <summary>
        /// Gets Dtm Data Persistency related functions interface.
        /// </summary>
        public IDtmDataPersistency DtmDataPersistency
        {
            get
            {
                CheckServiceClientValidity();

                // This is the only client that receives cultureInfo, and it keeps whatever value
                // the field holds when it is created. If it is created before Initialize parses
                // the tag, it gets null, and a later culture change does not reach an existing
                // instance.
                if (mFADtmDataPersistencyClient == null)
                {
                    mFADtmDataPersistencyClient = new FADtmDataPersistencyClient(mSessionId, mServerEventsDispatcher, mSyncContext, cultureInfo);
                    mFADtmDataPersistencyClient.Initialize(mHostAddress, mHostPort);
                }
                return mFADtmDataPersistencyClient;
            }
        }

        /// <summary>
        /// Gets the frame logger related functions interface.
        /// </summary>
        public IFrameLogger FrameLogger
        {
            get
            {
                CheckServiceClientValidity();

                // Created on first use and kept until Uninitialize.
                if (mFrameLoggerClient == null)
                {
                    mFrameLoggerClient = new FALoggerServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mFrameLoggerClient.Initialize(mHostAddress, mHostPort);
                }
                return mFrameLoggerClient;
            }
        }

        /// <summary>
        /// Gets DTM server events to be send the requested clients
        /// </summary>
        public IDtmGeneralEvents DtmGeneralEvents
        {
            get
            {
                CheckServiceClientValidity();

                // Same shared device services client as the other device getters.
                if (mDeviceServicesClient == null)
                {
                    mDeviceServicesClient = new FADeviceServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mDeviceServicesClient.Initialize(mHostAddress, mHostPort);
                }

                return mDeviceServicesClient;
            }
        } // DtmGeneralEvents

        /// <summary>
        /// Gets the Data Acquisition management interface
        /// </summary>
        public IDataAcquisition DataAcquisition
        {
            get
            {
                CheckServiceClientValidity();

                // Created on first use and kept until Uninitialize.
                if (mDataAcquisitionClient == null)
                {
                    mDataAcquisitionClient = new FADataAcquisitionClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mDataAcquisitionClient.Initialize(mHostAddress, mHostPort);
                }

                return mDataAcquisitionClient;
            }
        }//Data Acquisition

        /// <summary>
        /// Gets the DTM Compare interface
        /// </summary>
        public IDtmCompare DtmComparison
        {
            get
            {
                CheckServiceClientValidity();

                // The comparison view of the shared device services client.
                if (mDeviceServicesClient == null)
                {
                    mDeviceServicesClient = new FADeviceServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mDeviceServicesClient.Initialize(mHostAddress, mHostPort);
                }

                return mDeviceServicesClient;
            }
        }

        /// <summary>
        /// Gets the package sync interface
        /// </summary>
        public IDtmPackageSync DtmPackageSync
        {
            get
            {
                CheckServiceClientValidity();

                // Created on first use and kept until Uninitialize.
                if (mPackageSyncServicesClient == null)
                {
                    mPackageSyncServicesClient = new FAPackageSyncServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mPackageSyncServicesClient.Initialize(mHostAddress, mHostPort);
                }

                return mPackageSyncServicesClient;
            }
        }

        /// <summary>
        /// Gets Server event, which is dispatch event generated in FAframe side.
        /// </summary>
        public IFAServiceEvents ServerEvents
        {
            get
            {
                CheckServiceClientValidity();
                // No client is created here; the shared dispatcher is cast instead. The "as" cast
                // gives null if it does not implement IFAServiceEvents, and also after
                // Uninitialize has cleared the field.
                return this.mServerEventsDispatcher as IFAServiceEvents;
            }
        }

        /// <summary>
        /// Gets CommunicationServices
        /// </summary>
        public ICommunicationServices CommunicationServicesClient
        {
            get
            {
                CheckServiceClientValidity();

                if (mCommunicationServicesClient == null)
                {
                    // Created on first use and kept until Uninitialize.
                    mCommunicationServicesClient = new FACommunicationServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mCommunicationServicesClient.Initialize(mHostAddress, mHostPort);
                }
                return mCommunicationServicesClient;
            }
        } //CommunicationServices

        /// <summary>
        /// Callback when backend ui plugin crashed in its own process
        /// </summary>
        /// <param name="hostId">host id</param>
        private void OnProcessPluginCrashed(Guid hostId)
        {
            // A crashed plugin process is reported to callers exactly like a server shutdown.
            OnServiceShutdown();
        }

        /// <summary>
        /// Handler for service shutdown event
        /// </summary>
        private void OnServiceShutdown()
        {
            // The flag is set before listeners are notified, so any getter they call already
            // throws. Nothing in this class clears the flag, so the provider cannot be reused
            // after a shutdown.
            mIsServerShutdown = true;            
            // Handlers run synchronously on whichever thread reports the shutdown.
            if (DTMWorksServiceShutdownEvent != null) DTMWorksServiceShutdownEvent.Invoke();
        }

        /// <summary>
        /// Check whether the client proxy was alive or not
        /// </summary>
        private void CheckServiceClientValidity()
        {
            // Check whether the ipc channel to the pluginui is broken or not
            if (dtmUiPluginApi != null)
            {
                // Runs before the shutdown check, so whatever Validate throws for a broken plugin
                // channel reaches the caller first.
                dtmUiPluginApi.Validate();
            }
            if (mIsServerShutdown)
            {
                // All checked getters and Initialize end up here after a shutdown or plugin crash.
                throw new FAServerNotFoundException(string.Format("DTMWorks Server service has been shutdown. Please restart the client."));
            }
        } // CheckServiceClientValidity()


        public ICatalogDataService CatalogDataService
        {
            get
            {
                // This getter has no validity check, so it still returns, or even creates, the
                // shared catalog client after a shutdown has been flagged.
                if (mCatalogServiceClient == null)
                {
                    mCatalogServiceClient = new FACatalogServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mCatalogServiceClient.Initialize(mHostAddress, mHostPort);
                }
                return mCatalogServiceClient;
            }
        }

        /// <summary>
        /// Like CatalogDataService, this getter runs no validity check before creating or returning
        /// its client.
        /// </summary>
        public IScanService FdtNetworkScanService
        {
            get
            {
                if (mScanServiceClient == null)
                {
                    mScanServiceClient = new FAScanServiceClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mScanServiceClient.Initialize(mHostAddress, mHostPort);
                }
                return mScanServiceClient;
            }
        }

        public IDtmUiContextFunctions DtmUiContextFunctions
        {
            get
            {
                if (mDtmUiContextFunctions == null)
                {
                    // Receives the plugin API, which is null unless the provider was built in
                    // BackendUi mode.
                    mDtmUiContextFunctions = new DtmUiContextFunctionsServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext, dtmUiPluginApi);
                    mDtmUiContextFunctions.Initialize(mHostAddress, mHostPort);
                }
                return mDtmUiContextFunctions;
            }
        }

        public IDtmOnparameterChanged DTMOnParameterChanged
        {
            get
            {
                CheckServiceClientValidity();

                // Same shared device services client and validity check as the other device
                // getters.
                if (mDeviceServicesClient == null)
                {
                    mDeviceServicesClient = new FADeviceServicesClient(mSessionId, mServerEventsDispatcher, mSyncContext);
                    mDeviceServicesClient.Initialize(mHostAddress, mHostPort);
                }

                return mDeviceServicesClient;
            }
        }
    }
}

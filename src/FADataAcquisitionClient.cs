/*
 * Exposes a device data acquisition service (data info, reads and writes keyed by a device tag) as
 * a duplex network client, and receives that service's callbacks. Each public call first makes
 * sure a proxy for the current session exists and is opened, then runs a Begin/End pair back to
 * back, so the caller blocks until the result arrives. A typed service fault is reported through
 * FireError with the device tag and then rethrown; other exceptions are logged and rethrown. Of
 * the callbacks, only the modified-in-DTM notification is passed on, and only when it belongs to
 * this client's session.
 */
using FA.CommonUtil;
using FA.DataTypes;
using FA.Interfaces;
using FAService;
using FAService.FaultContracts;
using FAService.Interfaces;
using Fdt;
using Fdt.Dtm.DataAccess;
using Logging;
using System;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace FA.ServiceClients
{
    /// <summary>
    /// Callbacks may run at the same time as each other and are not posted to a synchronization
    /// context, so OnModifiedInDtm and event subscribers must tolerate concurrent calls on
    /// arbitrary threads.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FADataAcquisitionClient : FAServiceClient, IDataAcquisition, IFADataAcquisitionCallback
    {
        #region Data Members
        /// <summary>
        /// Fixed to this class's name, whereas LogInfo and LogException use the runtime type, so a
        /// subclass logs callbacks under this name but other messages under its own.
        /// </summary>
        private readonly string CLASS_NAME = typeof(FADataAcquisitionClient).FullName;
        /// <summary>
        /// Raised from OnModifiedInDtm, with the device tag and flag from the service, only for
        /// this client's session.
        /// </summary>
        public event ModifiedInDtmEventHandler ModifiedInDtmEvent;
        #endregion

        #region Constructor
        public FADataAcquisitionClient(Guid sessionId, IFAGeneralServerEventsDispatcher serverEventsDispatcher, SynchronizationContext syncContext)
            : base(sessionId, serverEventsDispatcher, syncContext)
        {
        }
        #endregion

        #region Service Client Implementation
        protected override string GetServiceName()
        {
            return "FADataAcquisitionServices";
        }

        protected override void InitializeService()
        {
            try
            {
                LogInfo("Function started");

                // A proxy is rebuilt and the session re-registered only when none exists or it is
                // not in the Opened state, for example after a fault or close, so repeated calls
                // on a healthy proxy do nothing.
                if ((mTcpProxy == null) ||
                    ((ICommunicationObject)mTcpProxy).State != CommunicationState.Opened)
                {
                    // Create the endpoints
                    CreateBindingProxy(new InstanceContext(this));

                    // Initialize the service
                    LogInfo(string.Format(
                                              "Initializing IFADataAcquisition with sessinId = {0}", mSessionId));

                    ((IFADataAcquisition)mTcpProxy).Initialize(mSessionId);
                }
            }
            catch (Exception x)
            {
                LogException(x);
                throw;
            }
            finally
            {
                LogInfo("Function ended");
            }

        }

        protected override object CreateBindingFactory(string endPointAddress, Binding binding)
        {
            // Channel factories are cached per endpoint address, so clients targeting the same
            // address share one factory. The cast sits outside the try, so a wrong-typed cached
            // entry throws without being logged here.
            var channelFactory = (DuplexChannelFactory<IFADataAcquisition>)WCFConfigHelper.GetChannelFactory(endPointAddress);

            try
            {
                LogInfo("Function started");

                if (channelFactory == null)
                {
                    LogInfo(string.Format("Instantiating duplex channel factory for " +
                                      "IFADataAcquisition; remoteHostAddress: {0}",
                                      endPointAddress));

                    // This instance is passed as the callback object, so service callbacks for
                    // channels from this factory land on these IFADataAcquisitionCallback methods.
                    channelFactory = new DuplexChannelFactory<IFADataAcquisition>(this, binding, endPointAddress);

                    // Registering the new factory lets the next lookup for this address reuse it
                    // instead of building another.
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, channelFactory);
                }
            }
            catch (ArgumentNullException x)
            {
                LogException(x);
                throw;
            }
            catch (Exception x)
            {
                LogException(x);
                throw;
            }
            finally
            {
                LogInfo("Function ended");
            }

            return channelFactory;
        }

        protected override object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            IFADataAcquisition channel = null;
            try
            {
                LogInfo("Function started");

                // Create the NetTCP channel
                channel = ((DuplexChannelFactory<IFADataAcquisition>)tcpFactory).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException x)
            {
                LogException(x);
                throw;
            }
            catch (Exception x)
            {
                LogException(x);
                throw;
            }
            finally
            {
                LogInfo("Function ended");
            }

            return channel;
        }
        #endregion

        #region FieldAgent Service Calls
        public DataInfo GetDataInfo(string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType)
        {
            DataInfo dataInfo = null;

            try
            {
                LogInfo("Function started");

                // Each call gets its own operation id, sent with the request so the service can
                // tell individual operations apart.
                Guid operationId = Guid.NewGuid();
                IAsyncResult asyncResult = null;

                LogInfo("Calling BeginGetDataInfo");

                try
                {
                    // No completion callback or state is given, because EndGetDataInfo is called
                    // right away and blocks until the reply arrives.
                    asyncResult = GetServiceReference().BeginGetDataInfo(mSessionId, uniqueDeviceTag,
                                                                         dataAcquisitionType, operationId, null, null);
                }
                catch (Exception x)
                {
                    // A failure while starting the call is logged here and rethrown; if it is a
                    // typed service fault, the outer handler also raises FireError.
                    LogException(x);
                    throw;
                }

                LogInfo("Calling EndGetDataInfo");

                // GetServiceReference runs again here, which calls InitializeService before End is
                // used.
                dataInfo = GetServiceReference().EndGetDataInfo(asyncResult);
            }
            catch (FaultException<FAOperationFault> e)
            {
                // The fault detail's error is sent through FireError for the device tag before the
                // exception reaches the caller.
                FireError(uniqueDeviceTag, e.Detail.Error);
                throw;
            }
            catch (Exception x)
            {
                LogException(x);
                throw;
            }
            finally
            {
                LogInfo("Function ended");
            }

            return dataInfo;
        }

        public FdtList<ResponseInfo> ReadData(string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType,
                                              FdtList<ReadRequest> request)
        {
            FdtList<ResponseInfo> responseInfo = null;

            try
            {
                LogInfo("Function started");

                Guid operationId = Guid.NewGuid();
                IAsyncResult asyncResult = null;

                LogInfo("Calling BeginReadData");
                try
                {
                    // The request list is passed as given, and the response list has whatever the
                    // service returns; nothing here checks its length against the request.
                    asyncResult = GetServiceReference().BeginReadData(mSessionId, uniqueDeviceTag, dataAcquisitionType,
                                                                        request, operationId, null, null);
                }
                catch (Exception x)
                {
                    LogException(x);
                    throw;
                }

                LogInfo("Calling EndReadData");

                responseInfo = GetServiceReference().EndReadData(asyncResult);
            }
            catch (FaultException<FAOperationFault> e)
            {
                FireError(uniqueDeviceTag, e.Detail.Error);
                throw;
            }
            catch (Exception x)
            {
                LogException(x);
                throw;
            }
            finally
            {
                LogInfo("Function ended");
            }

            return responseInfo;
        }

        public FdtList<ResponseInfo> WriteData(string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType, Fdt.FdtList<WriteRequest> request)
        {
            FdtList<ResponseInfo> responseInfo = null;

            try
            {
                LogInfo("Function started");

                Guid operationId = Guid.NewGuid();
                IAsyncResult asyncResult = null;

                LogInfo("Calling BeginWriteData");
                try
                {
                    // Follows the same blocking Begin/End pattern as ReadData, with a new
                    // operation id for each write.
                    asyncResult = GetServiceReference().BeginWriteData(mSessionId, uniqueDeviceTag,
                                                                        dataAcquisitionType, request, operationId, null, null);
                }
                catch (Exception x)
                {
                    LogException(x);
                    throw;
                }

                LogInfo("Calling EndWriteData");

                responseInfo = GetServiceReference().EndWriteData(asyncResult);
            }
            catch (FaultException<FAOperationFault> e)
            {
                FireError(uniqueDeviceTag, e.Detail.Error);
                throw;
            }
            catch (Exception x)
            {
                LogException(x);
                throw;
            }
            finally
            {
                LogInfo("Function ended");
            }

            return responseInfo;
        }
        #endregion

        #region IFADataAcquisitionCallback Members
        /// <summary>
        /// Data-info and data-value change notifications are received and not acted on; subscribers
        /// get nothing from them.
        /// </summary>
        public void OnDataInfoChanged(Guid sessionId, string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType,
                                      FdtList<IdReference> idRef)
        {
        }

        public void OnDataValueChanged(Guid sessionId, string uniqueDeviceTag, FADataAcquisitionType dataAcquisitionType,
                                       FdtList<IdReference> idRef)
        {
        }

        public void OnModifiedInDevice(Guid sessionId, string uniqueDeviceTag, bool isModifiedOnline)
        {
        }


        public void OnModifiedInDtm(Guid sessionId, string uniqueDeviceTag, bool isModifiedInDtm)
        {
            try
            {
                // Callbacks for other sessions are ignored. "Function ended" is logged for them
                // too, even though "Function started" is not.
                if (IsEqualSession(sessionId))
                {
                    Logger.LogInternalMessage(InternalLogCategory.Info, "Function started", CLASS_NAME, "OnModifiedInDtm");
                    FireNotification(ModifiedInDtmEvent, uniqueDeviceTag, isModifiedInDtm);
                }
            }
            catch (Exception x)
            {
                // The exception is logged and not rethrown, so a failing subscriber does not
                // propagate an error back into the callback dispatch.
                Logger.LogInternalMessage(InternalLogCategory.Error, FormatException(x), CLASS_NAME, "OnModifiedInDtm");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, "Function ended", CLASS_NAME, "OnModifiedInDtm");
            }
        }

        /// <summary>
        /// Progress reports, including partial read/write responses, are received and not
        /// forwarded.
        /// </summary>
        public void OnProgress(FAProgressInfo progressInfo)
        {
        }

        public void OnReadWriteDataProgress(FAProgressInfo<ResponseInfo[]> progressInfo)
        {
        }
        #endregion

        #region Other Methods
        private IFADataAcquisition GetServiceReference()
        {
            // InitializeService reopens the proxy only when it is missing or not opened, so in the
            // normal case the cached proxy is returned unchanged.
            InitializeService();

            try
            {
                LogInfo("Function started");

                InitializeService();
            }
            catch (Exception x)
            {
                LogException(x);
                throw;
            }
            finally
            {
                LogInfo("Function ended");
            }
            // mTcpProxy holds the channel made by CreateChannel, which is why the cast to
            // IFADataAcquisition holds.
            return (IFADataAcquisition)mTcpProxy;
        }

        /// <summary>
        /// The calling method's name is filled in automatically, so each log line carries the name
        /// of the method that logged it.
        /// </summary>
        private void LogInfo(string message, [CallerMemberName] string methodName = "")
        {
            Logger.LogInternalMessage(InternalLogCategory.Info, message, GetType().FullName, methodName);
        }

        private void LogException(Exception x, [CallerMemberName] string methodName = "")
        {
            Logger.LogInternalMessage(InternalLogCategory.Error, FormatException(x), GetType().FullName, methodName);
        }

        private static string FormatException(Exception x)
        {
            // Gives one line such as "TimeoutException on Source:TargetSite -- Message", with the
            // type name, source, target site and message. It leaves out the stack trace and inner
            // exceptions.
            return string.Format("{0} on {1}:{2} -- {3}", x.GetType().Name, x.Source, x.TargetSite, x.Message);
        }
        #endregion
    }
}

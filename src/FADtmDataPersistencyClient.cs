/*
 * Sends device-data requests for one session to a persistency service over a WCF duplex channel:
 * save, read, serialized-data fetch, record listing, single-record lookup and state query. Every
 * service call first goes through GetServiceReference, which calls CreateBindingProxy and
 * Initialize with the session id whenever the current proxy is missing or not Opened. Reads,
 * lookups and the state query are synchronous and return the service result. Saving and both
 * record-listing requests use Begin/End pairs whose completion callbacks report to listeners
 * through DataSavedEvent or RecordInfosRetrievedEvent. Listing callbacks sort records newest first
 * before raising the event, and synchronous paths log and rethrow while callbacks turn failures
 * into error statuses.
 */
using FA;
using FA.CommonUtil;
using FAService;
using FAService.FaultContracts;
using Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace FA.ServiceClients
{
    /// <summary>
    /// Persistency service client. Call back is not supported in TCP binding when in contained in FDT
    /// So no need to lock(mSynchContext)
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FADtmDataPersistencyClient : FAServiceClient, IDtmDataPersistency, IFAPersistencyCallback
    {
        /// <summary>
        /// Culture given at construction, or en-US when the caller passes null; the field is
        /// readonly, so it stays fixed for the lifetime of the client.
        /// </summary>
        private readonly CultureInfo cultureInfo;

        /// <summary>
        /// Full name of this declared class, used as the log source in GetPersistentDataState;
        /// unlike GetType().FullName used elsewhere, it stays the same when the runtime object is a
        /// derived type.
        /// </summary>
        private readonly string CLASS_NAME = typeof(FADtmDataPersistencyClient).FullName;

        /// <summary>
        /// Method for the delegate for the event when all the record infos are retrieved
        /// </summary>
        public event RecordInfosRetrievedDelegate RecordInfosRetrievedEvent;

        /// <summary>
        /// Method for the delegate for the event when the data for for device is saved
        /// </summary>
        public event DataSavedDelegate DataSavedEvent;

        #region Contructor

        /// <summary>
        /// Contrsuctor for the PersistencyClient
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="serverEventsDispatcher"></param>
        /// <param name="syncContext"></param>
        /// <param name="cultureInfo"></param>
        public FADtmDataPersistencyClient(Guid sessionId, IFAGeneralServerEventsDispatcher serverEventsDispatcher,
                                       SynchronizationContext syncContext, CultureInfo cultureInfo)
            : base(sessionId, serverEventsDispatcher, syncContext)
        {
            // A null culture is replaced by a new en-US culture, so the field is never null after
            // construction; any non-null culture, including the invariant one, is kept as given.
            if (cultureInfo == null)
            {
                this.cultureInfo = new CultureInfo("en-us"); // Default to US Region
            }
            else
            {
                this.cultureInfo = cultureInfo;
            }
        }

        #endregion

        #region IPersistencyClient Members

        /// <summary>
        /// Save the persistent data
        /// </summary>
        /// <param name="uniqueDeviceTag"></param>
        /// <param name="newRecordLabel"></param>
        /// <param name="persistentData"></param>
        /// <param name="persistencyType"></param>
        /// <param name="recordIdToOverwrite"></param>
        public void SaveData(string uniqueDeviceTag, string newRecordLabel, FAPersistentData persistentData,
            InstanceDataType persistencyType, string recordIdToOverwrite = "")
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // Starts the save and returns at once; the outcome arrives later through
                // OnSaveDataCompleted and DataSavedEvent. The device tag rides along as the async
                // state so the callback can name the device. An empty recordIdToOverwrite, the
                // default, is passed to the service unchanged.
                GetServiceReference().BeginSaveData(mSessionId, uniqueDeviceTag, newRecordLabel, persistentData, persistencyType, recordIdToOverwrite, OnSaveDataCompleted, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // Faults raised while starting the call, including while GetServiceReference
                // reconnects, are reported through FireError with the device tag and then
                // rethrown, so the caller sees them too; no DataSavedEvent is raised on this path.
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                // Non-fault failures are only logged before being rethrown; they do not go through
                // FireError.
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Completes the asynchronous save operation
        /// </summary>
        /// <param name="asyncResult"></param>
        private void OnSaveDataCompleted(IAsyncResult asyncResult)
        {
            // Recovers the device tag that SaveData supplied as the async state; it is read before
            // the try so every handler below can use it.
            string uniqueDeviceTag = asyncResult.AsyncState.ToString();
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Calling EndGetRecordInfosForDevice"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                //-- Get the result of the async save operation
                GetServiceReference().EndSaveData(asyncResult);

                // Reached only when EndSaveData returned without throwing; the default-constructed
                // status is the same one the record-info callbacks send when their End call
                // succeeds.
                FireNotification(DataSavedEvent, uniqueDeviceTag, new FAOperationStatusInfo());
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // A service fault on save is reported through FireError with the saved device's
                // tag, and DataSavedEvent is raised with a Failed status.
                FireError(uniqueDeviceTag, ex.Detail.Error);
                FireNotification(DataSavedEvent, uniqueDeviceTag, new FAOperationStatusInfo(OperationStatus.Failed, ex.Detail.Error));
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // Any other failure, such as a communication error surfacing from EndSaveData,
                // becomes an InternalServerError status carrying the exception message and stack
                // trace. Unlike the fault path, FireError is not called, so the event is the only
                // signal, and nothing is rethrown from this callback.
                FireNotification(DataSavedEvent, uniqueDeviceTag, 
                    new FAOperationStatusInfo(OperationStatus.InternalServerError, new ErrorInfo(ErrorType.InternalError, ex.Message, String.Empty, string.Empty, ex.StackTrace, ErrorCriticality.Medium)));
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Read the persistent data 
        /// </summary>
        public FAPersistentData ReadData(string uniqueDeviceTag, string dbKey, string dataRecordId, InstanceDataType instanceDataType,
            FAFdtVersion fdtVersion)
        {
            FAPersistentData persistentData = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // Synchronous call that returns the service result as is, so null reaches the
                // caller only when the service itself returns null; every exception here is
                // rethrown.
                persistentData = GetServiceReference().ReadData(mSessionId, uniqueDeviceTag, dbKey, dataRecordId, instanceDataType, fdtVersion);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // Service faults go to FireError with the device tag before being rethrown, the
                // same pattern as the other tagged synchronous calls.
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return persistentData;
        }

        /// <summary>
        /// Api to get the serialized FAPersistent data
        /// </summary>
        /// <returns></returns>
        public byte[] GetPersistentData(string uniqueDeviceTag)
        {
            byte[] result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // Returns the serialized form of the device's persistent data exactly as the
                // service hands it back; this client does not deserialize it.
                result = GetServiceReference().GetPersistentData(mSessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return result;
        }
        /// <summary>
        /// Gets list of data records for a device type data
        /// </summary>
        /// <returns>Guid for tracking the record infos</returns>
        public Guid GetRecordInfosForDevice(string uniqueDeviceTag, string dbKey)
        {
            // The tracking id is created here, before the call starts, so the caller gets it back
            // even though the results arrive later through RecordInfosRetrievedEvent; if starting
            // the call throws, no id is returned.
            Guid trackingId = Guid.NewGuid();
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                
                //-- Call the asynchronous method to get all data records
                GetServiceReference().BeginGetRecordInfosForDevice(mSessionId, dbKey, trackingId,
                                                                   OnGetRecordInfosForDevice,
                                                                   uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // A fault while starting the request is reported with the device tag and rethrown
                // to the caller.
                FireError(uniqueDeviceTag, ex.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return trackingId;
        }

        /// <summary>
        /// Gets list of record infos for a device type
        /// </summary>
        /// <returns>Guid for tracking the record infos</returns>
        public Guid GetRecordInfosForDeviceType(FADeviceTypeInfo deviceTypeInfo)
        {
            // Same tracking scheme as GetRecordInfosForDevice, but the async state is the device
            // type info itself rather than a device tag; the callback does not read that state.
            Guid trackingId = Guid.NewGuid();
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                //-- Call the asynchronous method to get all data records
                GetServiceReference().BeginGetRecordInfosForDeviceType(mSessionId, deviceTypeInfo, trackingId,
                                                                   OnGetRecordInfosForDeviceType,
                                                                   deviceTypeInfo);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // No single device applies to a device-type query, so faults are reported to
                // FireError with an empty tag.
                FireError(string.Empty, ex.Detail.Error);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return trackingId;
        }

        /// <summary>
        /// Method to get the record infos for the device
        /// </summary>
        /// <param name="asyncResult"></param>
        private void OnGetRecordInfosForDevice(IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                PersistentDataRecords persistentDataRecords = null;

                // Starts as the default status and is replaced only if the End call throws, so a
                // successful fetch is reported with this default.
                FAOperationStatusInfo operationStatus = new FAOperationStatusInfo();

                // The async state is the tag string passed by GetRecordInfosForDevice; the as-cast
                // yields null instead of throwing if the state is anything else.
                string deviceTag = asyncResult.AsyncState as string;

                try
                {
                    Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Calling EndGetRecordInfosForDevice"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    //-- Get the result async operation/method for retrieving all data records
                    persistentDataRecords = GetServiceReference().EndGetRecordInfosForDevice(asyncResult);
                }
                catch (FaultException<FAOperationFault> foEx)
                {
                    // This reports the fault but does not return. Execution continues to the sort
                    // and the notification below, which carries a Failed status.
                    FireError(deviceTag, foEx.Detail.Error);
                    operationStatus = new FAOperationStatusInfo(OperationStatus.Failed, foEx.Detail.Error);
                }
                catch(Exception ex)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    // Non-fault errors from the End call become an InternalServerError status
                    // built from the exception, with no FireError call; the method still goes on
                    // to format and notify.
                    operationStatus = new FAOperationStatusInfo(OperationStatus.InternalServerError,
                        new ErrorInfo(ErrorType.InternalError, ex.Message, String.Empty, string.Empty, ex.StackTrace, ErrorCriticality.Medium));
                }

                //-- Sort Persistent data records descendingly based on time stamp
                try
                {
                    // This runs even when the End call above failed and persistentDataRecords is
                    // still null. FormatDataRecords then returns null, and listeners get a null
                    // payload with the error status.
                    persistentDataRecords = FormatDataRecords(persistentDataRecords);
                }
                catch (Exception ex)
                {
                    // If formatting throws, persistentDataRecords keeps the value returned by the
                    // End call, unsorted, and the error is logged with fixed class and method
                    // names instead of reflection.
                    Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), "FA.ServiceClients", "OnGetRecordInfosForDevice(IAsyncResult asyncResult)");
                }

                // On a fault, listeners get both FireError and this notification with its Failed
                // status. The tracking id passed to the service is not included in this event
                // payload.
                FireNotification(RecordInfosRetrievedEvent, persistentDataRecords, operationStatus);

            }
            catch (Exception ex)
            {
                // Reached when something outside the inner handlers throws, including the
                // notification itself; listeners then get null records with an InternalServerError
                // status. If the exception came from FireNotification above, listeners may receive
                // this second notification as well.
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                FireNotification(RecordInfosRetrievedEvent, null, 
                    new FAOperationStatusInfo(OperationStatus.InternalServerError, 
                        new ErrorInfo(ErrorType.InternalError, ex.Message, String.Empty, string.Empty, ex.StackTrace, ErrorCriticality.Medium)));
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Synchronous lookup of one record by database key and record id; uniqueDeviceTag is
        /// accepted but not sent to the service. Unlike the other synchronous calls, a service
        /// fault is rethrown without FireError or logging, so reporting is left to the caller.
        /// </summary>
        public PersistentDataRecord GetDataRecordByRecordId(string uniqueDeviceTag, string dbKey, string recordId)
        {
            PersistentDataRecord result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), 
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);
                
                result = GetServiceReference().GetDataRecordByRecordId(mSessionId, dbKey, recordId);
            }
            catch (FaultException<FAOperationFault>)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, 
                    String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message),
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);
                
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), 
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }

            return result;
        }

        /// <summary>
        /// Sort persistent data records descendingly based on time stamp
        /// </summary>
        /// <param name="persistentData">Persistent data records</param>
        /// <returns>Formatted persistent data</returns>
        private PersistentDataRecords FormatDataRecords(PersistentDataRecords persistentData)
        {
            // A Records list that is null also returns the same object unchanged, without building
            // a new container or copying its settings.
            if (persistentData == null || persistentData.Records == null)
                return persistentData;

            // A new container is built instead of sorting in place, so the records object from the
            // service is never reordered; the two max-count settings are carried over and Records
            // is rebuilt below.
            var sortedResults = new PersistentDataRecords();

            sortedResults.IsMaxNumRecordsSpecified = persistentData.IsMaxNumRecordsSpecified;
            sortedResults.MaxNumRecords = persistentData.MaxNumRecords;

            sortedResults.Records = new List<PersistentDataRecord>();

            var records = new List<PersistentDataRecord>();

            try
            {
                // TimeStamp must match d/M/yyyy HH:mm:ss exactly, with the day before the month
                // and a 24-hour clock, and it is parsed with the invariant culture, not
                // cultureInfo. ToList forces the parse inside this try, so one bad or null
                // timestamp, or a null record, throws here and sends control to the fallback.
                records = persistentData.Records.OrderBy(d => DateTime.ParseExact(d.TimeStamp, "d/M/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None)).ToList();

                // OrderBy sorts oldest first and is stable, and reversing gives newest first, so
                // records with equal timestamps end up in the reverse of their service order. For
                // example, stamps at 09:00 and 10:00 on one day plus 08:00 on a later day come out
                // as the later day first, then 10:00, then 09:00.
                records.Reverse();
            }
            catch (Exception)
            {
                // If any timestamp cannot be parsed, no sorting is applied at all and the service
                // order is kept; there is no partial sort.
                records = persistentData.Records;
            }
            
            foreach (PersistentDataRecord record in records)
            {
                // Null entries can only reach this point through the fallback, because a null
                // record makes the sort throw; they are dropped here so listeners never see them.
                if (record == null)
                    continue;

                sortedResults.Records.Add(record);
            }

            // The result always has a non-null Records list, which is empty when the input list
            // was empty or held only nulls.
            return sortedResults;
        }

        /// <summary>
        /// Method to get the record info for the device type
        /// </summary>
        private void OnGetRecordInfosForDeviceType(IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), 
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);

                PersistentDataRecords persistentDataRecords = null;

                FAOperationStatusInfo operationStatus = new FAOperationStatusInfo();

                try
                {
                    Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Calling EndGetRecordInfosForDeviceType"), 
                        GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    //-- Get the result async operation/method for retrieving all data records
                    persistentDataRecords = GetServiceReference().EndGetRecordInfosForDeviceType(asyncResult);
                }
                catch (FaultException<FAOperationFault> foEx)
                {
                    // Faults are reported with an empty tag because this request names a device
                    // type, not a device; processing then continues to formatting and notification
                    // with a Failed status.
                    FireError(string.Empty, foEx.Detail.Error);
                    operationStatus = new FAOperationStatusInfo(OperationStatus.Failed, foEx.Detail.Error);
                }
                catch (Exception ex)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    // Unlike the per-device callback, the error text here is a fixed message
                    // rather than ex.Message, so the exception's own message appears only in the
                    // log.
                    operationStatus = new FAOperationStatusInfo(OperationStatus.InternalServerError,
                        new ErrorInfo(ErrorType.InternalError, "Failed to get record infos for device type.", string.Empty, string.Empty, ex.StackTrace, ErrorCriticality.Medium));
                }

                //-- Sort Persistent data records descendingly based on time stamp
                try
                {
                    // Formatting runs even after a failed End call; with null records it returns
                    // null, and the event carries that null with the error status.
                    persistentDataRecords = FormatDataRecords(persistentDataRecords);
                }
                catch (Exception ex)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), "FA.ServiceClients", "OnGetRecordInfosForDeviceType(IAsyncResult asyncResult)");
                }

                // Raises the same RecordInfosRetrievedEvent used by the per-device request, with
                // no device type or tracking id in the payload.
                FireNotification(RecordInfosRetrievedEvent, persistentDataRecords, operationStatus);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // Last-resort path: listeners receive null records and an InternalServerError
                // carrying the same fixed message.
                FireNotification(RecordInfosRetrievedEvent, null, 
                    new FAOperationStatusInfo(OperationStatus.InternalServerError,
                        new ErrorInfo(ErrorType.InternalError, "Failed to get record infos for device type.", string.Empty, string.Empty, ex.StackTrace, ErrorCriticality.Medium)));
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), 
                    GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        //Method to get data persistent state to manage add/save panel
        public PersistentDataState GetPersistentDataState(string uniqueDeviceTag)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), CLASS_NAME, "GetPersistentDataState");
                // Returning from inside the try still runs the finally, so the end trace is logged
                // after the result is obtained. Service faults are not routed through FireError
                // here; every exception is logged and rethrown.
                return GetServiceReference().GetPersistentDataState(mSessionId, uniqueDeviceTag);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "GetPersistentDataState");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), CLASS_NAME, "GetPersistentDataState");
            }
        }

        #endregion

        #region Implemetation of FAServiceClient virtual Methods
        /// <summary>
        /// Returns service name
        /// </summary>
        /// <returns></returns>
        protected override String GetServiceName()
        {
            // Fixed service name this client returns to the base class through this override.
            return "FAPersistency";
        }

        /// <summary>
        /// Initializes connection to the service
        /// </summary>
        /// <param name="endPointAddress"></param>
        /// <param name="binding"></param>
        protected override Object CreateBindingFactory(String endPointAddress, Binding binding)
        {
            // Channel factories are looked up by endpoint address, so clients that target the same
            // address share one factory. This lookup and cast run before the try, so their
            // exceptions are not logged here.
            DuplexChannelFactory<IFAPersistency> bindingFactory = (DuplexChannelFactory<IFAPersistency>)WCFConfigHelper.GetChannelFactory(endPointAddress);
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                //-- Duplex TCP Binding
                if (bindingFactory == null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Instantiating duplex channel factory for IFAPersistency; remoteHostAddress: {0}", endPointAddress), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                    // The factory is built with this client as the duplex callback object and
                    // registered under the address, so the next lookup for that address returns it
                    // instead of creating another.
                    bindingFactory = new DuplexChannelFactory<IFAPersistency>(this, binding, endPointAddress);
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, bindingFactory);
                }
            }
            catch (ArgumentNullException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return bindingFactory;
        }

        /// <summary>
        /// Returns the custom message after initializing the original instance context
        /// </summary>
        /// <param name="tcpFactory"></param>
        /// <param name="instanceContext"></param>
        /// <returns></returns>
        protected override object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            IFAPersistency communicationObject = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                // The as-cast yields null for any other factory type, in which case CreateChannel
                // throws a NullReferenceException that the general handler logs and rethrows. The
                // instance context supplied by the caller is what receives service callbacks on
                // the new channel.
                communicationObject = (tcpFactory as DuplexChannelFactory<IFAPersistency>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            return communicationObject;
        }

        /// <summary>
        /// Method to connect with the Persistency service
        /// </summary>
        protected override void InitializeService()
        {
            try
            {
                // A proxy whose state is Opened is reused untouched. A missing one, or one in any
                // other state such as Faulted or Closed, is replaced through CreateBindingProxy on
                // an InstanceContext wrapping this client, and Initialize is then called with the
                // session id before any operation is sent.
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                //-- Continue if no tcp connection is active or its state is not opened
                if (mTcpProxy == null || (mTcpProxy as ICommunicationObject).State != CommunicationState.Opened)
                {
                    //-- Create the proxy binding
                    CreateBindingProxy(new InstanceContext(this));

                    Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Initializing IFAPersistency with sessinId = {0}", mSessionId), GetType().FullName, MethodBase.GetCurrentMethod().Name);

                    //-- Initialize the service for this session
                    (mTcpProxy as IFAPersistency).Initialize(mSessionId);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Returns the service reference
        /// </summary>
        /// <returns></returns>
        private IFAPersistency GetServiceReference()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function started"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                // Every operation and every End call in the callbacks passes through here, so a
                // dropped connection is re-established and re-initialized before use; reconnect
                // failures are logged and rethrown to the calling method.
                InitializeService();
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Exception, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), GetType().FullName, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Methodtrace, String.Format("Function ended"), GetType().FullName, MethodBase.GetCurrentMethod().Name);
            }
            // Returns the proxy left in mTcpProxy by InitializeService, cast to the service
            // contract.
            return (IFAPersistency)mTcpProxy;
        }

        /// <summary>
        /// Service-to-client progress callback required by the callback contract; its body is
        /// empty, so progress reports have no effect in this client.
        /// </summary>
        public void OnProgress(FAProgressInfo progressInfo)
        {
        }

        #endregion
    }
}

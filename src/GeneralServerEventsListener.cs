/*
 * Re-raises general server notifications as ErrorEvent and ProgressCallbackEvent. Progress
 * arguments pass straight through, while an error is first wrapped in an FAOperationStatusInfo
 * marked Failed and its details traced. Both methods log and swallow any exception, including one
 * from a subscriber, so callers never see a failure from them.
 */
using FA;
using Logging;
using System;

namespace FA.ServiceClients
{
    /// <summary>
    /// Implements both interfaces, so one instance can be passed as the dispatcher, as
    /// FAPresentationViewServicesClient's constructor takes, while consumers subscribe to its
    /// events.
    /// </summary>
    internal class GeneralServerEventsListener : IFAServiceEvents, IFAGeneralServerEventsDispatcher
    {
        #region Fields

        /// <summary>
        /// Holds class name for logging purpose
        /// </summary>
        private readonly string CLASS_NAME = typeof(GeneralServerEventsListener).FullName;

        #endregion Fields

        #region Events

        /// <inheritDoc/>
        public event ErrorHandler ErrorEvent;

        /// <inheritDoc/>
        public event ProgressCallbackHandler ProgressCallbackEvent;

        #endregion Events

        #region Public Methods

        /// <inheritDoc/>
        public void FireProgressCallback(String uniqueDeviceTag, FAProgressInfo progressInfo)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function started", CLASS_NAME, "FireProgressCallback");

                // A subscriber that throws stops the remaining subscribers; the exception is
                // logged below.
                if (ProgressCallbackEvent != null)
                {
                    ProgressCallbackEvent(uniqueDeviceTag, progressInfo);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "FireProgressCallback");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function ended", CLASS_NAME, "FireProgressCallback");
            }
        }

        /// <inheritDoc/>
        public void FireError(String uniqueDeviceTag, ErrorInfo error)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function started", CLASS_NAME, "FireError");

                // Built even when error is null; the null check below only guards the detail
                // trace.
                FAOperationStatusInfo operationStatus = new FAOperationStatusInfo(OperationStatus.Failed, error);

                if (error != null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.Trace, $"Description : {error.Description}, Reason : {error.Reason}, Remedy : {error.Remedy}, StackTrace : {error.StackTraceMessage}", CLASS_NAME, "FireError");
                }

                if (ErrorEvent != null)
                {
                    // Subscribers receive the wrapped status, not the raw ErrorInfo.
                    ErrorEvent(uniqueDeviceTag, operationStatus);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name, ex.Source, ex.TargetSite, ex.Message), CLASS_NAME, "FireError");
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Trace, "Function ended", CLASS_NAME, "FireError");
            }
        }

        #endregion Public Methods
    }
}

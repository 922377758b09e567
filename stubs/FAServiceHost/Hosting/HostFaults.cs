// Stand-in for the FAService host: the faults it answers with.
using System.ServiceModel;
using FA;
using FAService.FaultContracts;

namespace FAServiceHost.Hosting
{
    /// <summary>
    /// Builds the faults the host sends, each carrying an ErrorInfo.
    /// </summary>
    internal static class HostFaults
    {
        /// <summary>
        /// The host does not know what it was asked about, or cannot do it.
        /// </summary>
        public static FaultException<FAOperationFault> Operation(string description, string reason)
        {
            return new FaultException<FAOperationFault>(new FAOperationFault { Error = Error(description, reason) }, description);
        }

        /// <summary>
        /// The operation ended because its transaction was cancelled.
        /// </summary>
        public static FaultException<FAOperationCancelledFault> Cancelled(string description)
        {
            return new FaultException<FAOperationCancelledFault>(new FAOperationCancelledFault { Error = Error(description, "Cancelled") }, description);
        }

        /// <summary>
        /// A cancel request names no running transaction.
        /// </summary>
        public static FaultException<FAOperationCancelFailedFault> CancelFailed(string description)
        {
            return new FaultException<FAOperationCancelFailedFault>(new FAOperationCancelFailedFault { Error = Error(description, "No such transaction") }, description);
        }

        /// <summary>
        /// The host refuses to register a client session.
        /// </summary>
        public static FaultException<FAClientRegFault> ClientRegistration(string description, string reason)
        {
            return new FaultException<FAClientRegFault>(new FAClientRegFault { Error = Error(description, reason) }, description);
        }

        private static ErrorInfo Error(string description, string reason)
        {
            return new ErrorInfo(ErrorType.Operation, description, reason, "Check the request", string.Empty, ErrorCriticality.Medium);
        }
    }
}

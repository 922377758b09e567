using System;
using System.ServiceModel;
using FA;
using FAService.FaultContracts;

namespace FAService
{
    /// <summary>
    /// Session of a client application with the host: registration, keep-alive and unregistration.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFASessionCallback))]
    public interface IFASession
    {
        /// <summary>
        /// Registers the client and returns its session id; the host may replace the keep-alive
        /// interval (milliseconds, 0 for none).
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAClientRegFault))]
        Guid Register(FAUserInfo userInfo, FAClientAppInfo clientAppInfo, AdditionalInfo additionalInfo, ref int activeSignalInterval);

        [OperationContract]
        void Unregister(Guid sessionId);

        /// <summary>
        /// Keep-alive of a registered session.
        /// </summary>
        [OperationContract]
        void SignalActiveSession(Guid sessionId);
    }

    /// <summary>
    /// Notices of the host to a registered client.
    /// </summary>
    public interface IFASessionCallback
    {
        [OperationContract(IsOneWay = true)]
        void NotifyServerEvents(string message);

        /// <summary>
        /// The host is shutting down.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnServiceShutdown();
    }
}

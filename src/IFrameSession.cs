/*
 * Declares session registration. Register returns a Guid, Unregister takes one, and a
 * parameterless event signals service shutdown.
 */
using System.ServiceModel;

namespace FA.ServiceClients
{
    public delegate void ServiceShutdownDelegate();

    public interface IFrameSession
    {
        /// <summary>
        /// activeSignalInterval is passed by ref, so the implementation can replace the caller's
        /// value.
        /// </summary>
        System.Guid Register(FAUserInfo userInfo, FAClientAppInfo clientAppInfo, AdditionalInfo additionalInfo, ref int activeSignalInterval);

        void Unregister(System.Guid sessionId);

        event ServiceShutdownDelegate ServiceShutdownEvent;
    }
}

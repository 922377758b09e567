// Stand-in for the FAService host: the presentation view service. Its callbacks carry WPF types,
// so it opens only where WPF is present (not under Mono).
using System;
using System.ServiceModel;
using FAService;
using FAServiceHost.Hosting;

namespace FAServiceHost.Services
{
    /// <summary>
    /// Keeps the sessions that registered for presentation requests.
    /// </summary>
    [ServiceBehavior(Name = "FAPresentationViewServices", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FAPresentationViewServicesService : IFAPresentationViewServices
    {
        private readonly SessionCallbacks<IFAPresentationViewServicesCallback> mCallbacks = new SessionCallbacks<IFAPresentationViewServicesCallback>();

        public FAPresentationViewServicesService(ServiceHostRunner host)
        {
        }

        public void Initialize(Guid sessionId, bool hasFrameUi)
        {
            mCallbacks.Register(sessionId);
        }
    }
}

/*
 * Gathers into one interface the client objects for each service area, exposed only as get-only
 * properties, plus a parameterless shutdown event. Callers read a property to get the client for
 * an area. Since no property has a setter, the implementing class alone decides how and when each
 * client is supplied.
 */
using FA.Interfaces;
using FAService.Interfaces;

namespace FA.ServiceClients
{
    public interface IServiceClientProvider
    {
        IDtmLifeCycle DtmLifeCycle { get; }

        IDtmConnectionManagement DtmConnectionManagement { get; }

        IDtmOnlineOperations DtmOnlineOperations { get; }

        IDtmFunctions DtmFunctions { get; }

        IDtmFunctionsExt DtmFunctionsExt { get; }

        IDtmReporting DtmReporting { get; }

        IDtmCatalog DtmCatalog { get; }

        IProjectEngineering ProjectEngineering { get; }

        IProjectEngineeringExt ProjectEngineeringExt { get; }

        IDtmMessaging DtmMessaging { get; }

        IFrameEvents FrameEvents { get; }

        IDtmAssociation DtmAssociation { get; }

        IVendorModelRevisionInfo VMRInfoHelper { get; }

        IDtmDataPersistency DtmDataPersistency { get; }

        IFrameLogger FrameLogger { get; }

        IDtmGeneralEvents DtmGeneralEvents { get; }

        IDataAcquisition DataAcquisition { get; }

        IDtmCompare DtmComparison { get; }

        IDtmPackageSync DtmPackageSync { get; }

        /// <summary>
        /// ServerEvents is of type IFAServiceEvents, which is a different type from FrameEvents and
        /// DtmGeneralEvents.
        /// </summary>
        IFAServiceEvents ServerEvents { get; }

        ICommunicationServices CommunicationServicesClient { get; }

        ICatalogDataService CatalogDataService { get; }

        IScanService FdtNetworkScanService { get; }

        IDtmUiContextFunctions DtmUiContextFunctions { get; }

        IDtmOnparameterChanged DTMOnParameterChanged { get; }

        /// <summary>
        /// Handlers use the parameterless delegate declared in this namespace, so they learn
        /// nothing about the cause of the shutdown.
        /// </summary>
        event DTMWorksServiceShutdownEventHandler DTMWorksServiceShutdownEvent;
    }
}

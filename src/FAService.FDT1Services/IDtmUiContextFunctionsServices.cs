/*
 * Defines a duplex WCF contract through which a client lists the user interface functions of a
 * device, asks for one to be shown in a plugin, and later closes it. The host answers through the
 * callback interface with display, close, document, command and state notices. Only Initialize
 * takes a session id; every other operation names the device by its tag alone. The request
 * operations declare FAOperationFault, and every callback is one-way, so the host does not wait
 * for the client to handle a notice.
 */
using System;
using System.ServiceModel;
using FA;
using FAService.FaultContracts;
using FAService.Interfaces;
using Fdt.Dtm.Functions;

namespace FAService.FDT1Services
{
    /// <summary>
    /// The user interface functions of FDT 1.2 DTMs: looking them up, executing them and closing
    /// them. A user interface function is shown in the plugin whose id the client hands in.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IDtmUiContextFunctionsServicesCallback))]
    public interface IDtmUiContextFunctionsServices
    {
        /// <summary>
        /// Declares no fault contract, so a failure here does not reach the client as a typed
        /// FAOperationFault.
        /// </summary>
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FunctionInfo GetFunctions(string uniqueDeviceTag, bool isGetFromMemory);

        /// <summary>
        /// Keyed by a Guid invoke id, while GetFunctionItemByFunctionId below uses an int function
        /// id; the two keys are separate and not interchangeable.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FunctionItem GetFunctionItem(string uniqueDeviceTag, Guid invokeId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FunctionItem GetFunctionItemByFunctionId(string uniqueDeviceTag, int functionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FunctionItem GetDefaultFunctionItem(string uniqueDeviceTag, bool isCommunicationSet, bool flag);

        /// <summary>
        /// The three status getters share one shape: device tag plus invoke id in, an FAStatusItem
        /// name/state pair out.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FAStatusItem GetDataSourceStatusItem(string uniqueDeviceTag, Guid invokeId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FAStatusItem GetParameterSummaryStatusItem(string uniqueDeviceTag, Guid invokeId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FAStatusItem GetServiceModeStatusItem(string uniqueDeviceTag, Guid invokeId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        int GetExecutedFunctionCount(string uniqueDeviceTag);

        /// <summary>
        /// Returns nothing. How the function is shown, modal or not per isModal, comes back through
        /// the display callbacks below, which carry the invoke id that CloseUiFunction and
        /// OnControlLoaded take.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void ExecuteFunction(string uniqueDeviceTag, Guid uiPluginId, FunctionItem functionItem, bool isModal);

        /// <summary>
        /// Takes a transaction id, not an invoke id; it is the id sent in
        /// OnExecuteCommandStartedEvent and OnExecuteCommandFinishedEvent.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void CancelExecuteCommand(string uniqueDeviceTag, Guid transactionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void CloseUiFunction(string uniqueDeviceTag, Guid invokeId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void OnControlLoaded(string uniqueDeviceTag, Guid invokeId);
    }

    /// <summary>
    /// Notices of the host about executed functions.
    /// </summary>
    [ServiceKnownType(typeof(FunctionItem))]
    public interface IDtmUiContextFunctionsServicesCallback
    {
        /// <summary>
        /// dtmUiFunction is typed object, so its runtime type must be known to the serializer;
        /// FunctionItem is declared through ServiceKnownType on this interface.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnDisplayModalUiFunctionEvent(string uniqueDeviceTag, Guid uiPluginId, object dtmUiFunction, Guid invokeId, string title);

        [OperationContract(IsOneWay = true)]
        void OnDisplayNonModalUiFunctionEvent(string uniqueDeviceTag, Guid uiPluginId, object dtmUiFunction, Guid invokeId, string title);

        [OperationContract(IsOneWay = true)]
        void OnCloseModalUiFunctionEvent(string uniqueDeviceTag, Guid invokeId);

        [OperationContract(IsOneWay = true)]
        void OnCloseNonModalUiFunctionEvent(string uniqueDeviceTag, Guid invokeId);

        [OperationContract(IsOneWay = true)]
        void OnDocumentReadyEvent(string uniqueDeviceTag, Uri documentPath, string mediaType, string label);

        [OperationContract(IsOneWay = true)]
        void OnExecuteCommandStartedEvent(string uniqueDeviceTag, Guid transactionId);

        /// <summary>
        /// Matches the started notice through transactionId and carries both the FunctionResult and
        /// the operation status.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnExecuteCommandFinishedEvent(string uniqueDeviceTag, Guid transactionId, FunctionResult result, FAOperationStatusInfo operationStatusInfo);

        [OperationContract(IsOneWay = true)]
        void OnFunctionChangedEvent(string uniqueDeviceTag, FunctionInfo functionInfo);

        [OperationContract(IsOneWay = true)]
        void OnUiStateChangedEvent(string uniqueDeviceTag, FAStatusItem statusItem);
    }
}

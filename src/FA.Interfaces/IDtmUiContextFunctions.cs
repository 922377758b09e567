using System;
using System.Windows;
using FAService.Interfaces;
using Fdt.Dtm.Functions;

namespace FA.Interfaces
{
    /// <summary>
    /// Raised when the host asks to close a modal user interface function.
    /// </summary>
    public delegate void CloseModalUiFunctionEventHandler(string uniqueDeviceTag, Guid invokeId);

    /// <summary>
    /// Raised when the host asks to close a non-modal user interface function.
    /// </summary>
    public delegate void CloseNonModalUiFunctionEventHandler(string uniqueDeviceTag, Guid invokeId);

    /// <summary>
    /// Raised with the element that shows a modal user interface function.
    /// </summary>
    public delegate void DisplayModalUiFunctionEventHandler(string uniqueDeviceTag, UIElement uiElement, object dtmUiFunction, Guid invokeId, string title);

    /// <summary>
    /// Raised with the element that shows a non-modal user interface function.
    /// </summary>
    public delegate void DisplayNonModalUiFunctionEventHandler(string uniqueDeviceTag, UIElement uiElement, object dtmUiFunction, Guid invokeId, string title);

    /// <summary>
    /// Raised when a document a function produced is ready.
    /// </summary>
    public delegate void DocumentReadyEventHandler(string uniqueDeviceTag, Uri documentPath, string mediaType, string label);

    /// <summary>
    /// Raised when an executed command has started.
    /// </summary>
    public delegate void ExecuteCommandStartedEventHandler(string uniqueDeviceTag, Guid transactionId);

    /// <summary>
    /// Raised when an executed command has finished, with its result.
    /// </summary>
    public delegate void ExecuteCommandFinishedEventHandler(string uniqueDeviceTag, Guid transactionId, FunctionResult result,
        FAOperationStatusInfo operationStatusInfo);

    /// <summary>
    /// Raised when the functions of a device's DTM have changed.
    /// </summary>
    public delegate void FunctionChangedEventHandler(string uniqueDeviceTag, FunctionInfo functionInfo);

    /// <summary>
    /// Raised when a status of a device's user interface has changed.
    /// </summary>
    public delegate void UiStateChangedEventHandler(string uniqueDeviceTag, FAStatusItem statusItem);

    /// <summary>
    /// The user interface functions of FDT 1.2 DTMs.
    /// </summary>
    public interface IDtmUiContextFunctions
    {
        event CloseModalUiFunctionEventHandler CloseModalUiFunctionEvent;

        event CloseNonModalUiFunctionEventHandler CloseNonModalUiFunctionEvent;

        event DisplayModalUiFunctionEventHandler DisplayModalUiFunctionEvent;

        event DisplayNonModalUiFunctionEventHandler DisplayNonModalUiFunctionEvent;

        event DocumentReadyEventHandler DocumentReadyEvent;

        event ExecuteCommandFinishedEventHandler ExecuteCommandFinishedEvent;

        event ExecuteCommandStartedEventHandler ExecuteCommandStartedEvent;

        event FunctionChangedEventHandler FunctionChangedEvent;

        event UiStateChangedEventHandler UiStateChangedEvent;

        FunctionInfo GetFunctions(string uniqueDeviceTag, bool isGetFromMemory = true);

        FunctionItem GetFunctionItem(string uniqueDeviceTag, Guid invokeId);

        FunctionItem GetFunctionItem(string uniqueDeviceTag, int functionId);

        FunctionItem GetDefaultFunctionItem(string uniqueDeviceTag, bool isCommunicationSet, bool flag = false);

        FAStatusItem GetDataSourceStatusItem(string uniqueDeviceTag, Guid invokeId);

        FAStatusItem GetParameterSummaryStatusItem(string uniqueDeviceTag, Guid invokeId);

        FAStatusItem GetServiceModeStatusItem(string uniqueDeviceTag, Guid invokeId);

        int GetExecutedFunctionCount(string uniqueDeviceTag);

        /// <summary>
        /// Executes the function; a user interface function is shown, a command runs and reports
        /// its start and finish.
        /// </summary>
        void ExecuteFunction(string uniqueDeviceTag, FunctionItem functionItem, bool isModal);

        void CancelExecuteCommand(string uniqueDeviceTag, Guid transactionId);

        void CloseUiFunction(string uniqueDeviceTag, Guid invokeId);

        void OnControlLoaded(string uniqueDeviceTag, Guid invokeId);
    }
}

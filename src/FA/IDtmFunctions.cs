using System;
using Fdt.Dtm.Functions;

namespace FA
{
    /// <summary>
    /// Raised when an executed command has finished, with its transaction id and result.
    /// </summary>
    public delegate void ExecuteCommandNotificationDelegate(string uniqueDeviceTag, Guid transactionId, FunctionResult functionResult,
        FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Raised when the functions of a device's DTM have changed.
    /// </summary>
    public delegate void FunctionChangedHandler(string uniqueDeviceTag, FunctionInfo functions);

    /// <summary>
    /// The functions of a device and the execution of its commands.
    /// </summary>
    public interface IDtmFunctions
    {
        event ExecuteCommandNotificationDelegate ExecuteCommandNotificationEvent;

        event FunctionChangedHandler FunctionChangedEvent;

        FunctionInfo GetFunctions(string uniqueDeviceTag);

        /// <summary>
        /// Starts the command and returns its transaction id.
        /// </summary>
        Guid ExecuteCommand(string uniqueDeviceTag, int functionId, object inputParameters);

        void CancelExecuteCommand(Guid transactionId);
    }
}

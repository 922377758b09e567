using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows;
using FA;
using FAService.Interfaces;
using Fdt.Dtm.Functions;

namespace FAService
{
    /// <summary>
    /// Registers a session for the host's presentation requests: the host opens and closes user
    /// interfaces, shows message boxes and progress through the client.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFAPresentationViewServicesCallback))]
    public interface IFAPresentationViewServices
    {
        [OperationContract]
        void Initialize(Guid sessionId, bool hasFrameUi);
    }

    /// <summary>
    /// Presentation requests of the host to a session; those that return a value wait for the
    /// user's answer.
    /// </summary>
    public interface IFAPresentationViewServicesCallback
    {
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetAuditReason(Guid sessionId, string uniqueDeviceTag, FAAuditEventInfo auditEventInfo, AsyncCallback callback, object asyncState);

        string EndGetAuditReason(IAsyncResult asyncResult);

        [OperationContract(IsOneWay = true)]
        void OnPresentationStateChanged(Guid sessionId, string uniqueDeviceTag, FAPresentationOnlineState OnlineState);

        [OperationContract(IsOneWay = true)]
        void OnStatusItemChanged(Guid sessionId, FAStatusItem statusItem);

        [OperationContract(IsOneWay = true)]
        void OpenDtmUi(Guid sessionId, string uniqueDeviceTag, UiFunction function);

        [OperationContract(IsOneWay = true)]
        void CloseDtmUi(Guid sessionId, string uniqueDeviceTag, Guid invokeId);

        [OperationContract]
        FunctionResult OpenDtmUiModal(Guid sessionId, string uniqueDeviceTag, UiFunction function);

        [OperationContract]
        MessageBoxResult ShowMessageBox(Guid sessionId, string uniqueDeviceTag, string messageBoxText, string caption,
            MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);

        [OperationContract]
        Guid ShowProgress(Guid sessionId, string uniqueDeviceTag, string message);

        [OperationContract(IsOneWay = true)]
        void UpdateProgress(Guid sessionId, Guid progressId, FAProgressInfo progressInfo);

        [OperationContract(IsOneWay = true)]
        void UpdateEvent(Guid sessionId, List<string> eventMessages);
    }
}

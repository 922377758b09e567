using System;
using System.Windows;
using Fdt.Dtm.Functions;

namespace FA
{
    /// <summary>
    /// Raised when the host asks to close a non-modal user interface.
    /// </summary>
    public delegate void CloseNonModalUiHandler(string uniqueDeviceTag, Guid invokeId);

    /// <summary>
    /// Raised when the host asks to show a modal user interface; the handler sets the result.
    /// </summary>
    public delegate void OpenModalUiHandler(object sender, OpenUiModalEventArgs args);

    /// <summary>
    /// Raised when the host asks to show a non-modal user interface.
    /// </summary>
    public delegate void OpenNonModalUiHandler(string uniqueDeviceTag, UiFunction function);

    /// <summary>
    /// Raised when the host asks to show a message box; returns the user's answer.
    /// </summary>
    public delegate MessageBoxResult ShowMessageBoxHandler(string uniqueDeviceTag, string messageBoxText, string caption,
        MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);

    /// <summary>
    /// Raised when the host asks to show progress; returns the id of the progress shown.
    /// </summary>
    public delegate Guid ShowProgressHandler(string uniqueDeviceTag, string message);

    /// <summary>
    /// Raised when the host updates a progress shown.
    /// </summary>
    public delegate void UpdateProgressHandler(Guid progressId, FAProgressInfo progressInfo);

    /// <summary>
    /// Presentation requests of the host to the frame application.
    /// </summary>
    public interface IFrameEvents
    {
        event CloseNonModalUiHandler CloseNonModalUiEvent;

        event OpenModalUiHandler OpenModalUiEvent;

        event OpenNonModalUiHandler OpenNonModalUiEvent;

        event ShowMessageBoxHandler ShowMessageBoxEvent;

        event ShowProgressHandler ShowProgressEvent;

        event UpdateProgressHandler UpdateProgressEvent;

        bool CancelProgress(Guid progressId);
    }
}

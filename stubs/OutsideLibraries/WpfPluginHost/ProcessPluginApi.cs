// Stand-in for the WPF plugin host (outside code, WPF-bound): it is not rebuilt. It hands out plugin
// ids so the service clients run; it shows no user interface and hosts no plugin process, so
// GetUiPlugin has no element to return and nothing here can crash.
using System;
using System.Windows;

namespace Welbetor.Utility.WpfPluginHost
{
    /// <summary>
    /// Raised with the host id when the plugin process has crashed.
    /// </summary>
    public delegate void ProcessPluginCrashedDelegate(Guid hostId);

    /// <summary>
    /// Creates, shows and destroys user interface plugins that run in a process of their own.
    /// </summary>
    public class ProcessPluginApi : IDisposable
    {
        private bool mDisposed;

        public ProcessPluginApi()
        {
            HostId = Guid.NewGuid();
        }

        /// <summary>
        /// Id of the plugin host process.
        /// </summary>
        public Guid HostId { get; private set; }

        /// <summary>
        /// Raised when the plugin process has crashed.
        /// </summary>
        public event ProcessPluginCrashedDelegate ProcessPluginCrashed
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Throws when the channel to the plugin process is gone.
        /// </summary>
        public void Validate()
        {
            if (mDisposed)
            {
                throw new InvalidOperationException("The plugin host has been disposed.");
            }
        }

        /// <summary>
        /// Gives the focus to the plugin window; there is none here.
        /// </summary>
        public void SetWindowFocus()
        {
        }

        /// <summary>
        /// Creates a plugin and returns its id.
        /// </summary>
        public Guid CreateUiPlugin()
        {
            Validate();
            return Guid.NewGuid();
        }

        /// <summary>
        /// The element that shows the plugin; this stand-in hosts no plugin and returns null.
        /// </summary>
        public UIElement GetUiPlugin(Guid pluginId)
        {
            Validate();
            return null;
        }

        /// <summary>
        /// Destroys the plugin.
        /// </summary>
        public void DestroyUiPlugin(Guid pluginId)
        {
        }

        public void Dispose()
        {
            mDisposed = true;
        }
    }
}

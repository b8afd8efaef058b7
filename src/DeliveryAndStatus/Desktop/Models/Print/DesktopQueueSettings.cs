using System;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.Print
{
    /// <summary>
    /// The settings window of a print queue.
    /// </summary>
    public abstract class DesktopQueueSettings<T>
    {
        /// <summary>
        /// Initializes a new instance of the DesktopQueueSettings class.
        /// </summary>
        protected DesktopQueueSettings(T queue)
        {
            Queue = queue;
        }

        /// <summary>The queue whose settings are shown.</summary>
        public T Queue { get; }

        /// <summary>The window handle of the settings application.</summary>
        public IntPtr SettingsHandle { get; protected set; }

        /// <summary>The process id of the settings application.</summary>
        public int SettingsProcessId { get; protected set; }

        /// <summary>Shows the settings; false on failure.</summary>
        public abstract bool Show();
    }
}

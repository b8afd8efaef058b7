using IXVEVO.Models.Core;
using IXVEVO.Models.Print.Interfaces;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.Print
{
    /// <summary>
    /// Print queue settings wrapper
    /// </summary>
    public class NativeQueueSettings : DesktopQueueSettings<IPrintQueue>
    {
        /// <summary>
        /// Initializes a new instance of the NativeQueueSettings class.
        /// </summary>
        /// <param name="queue">The print queue to get or set the settings for</param>
        public NativeQueueSettings(IPrintQueue queue)
                   : base(queue)
        {
        }

        /// <summary>
        /// Shows this object.
        /// </summary>
        /// <returns>True if the IXVEVO print settings UI was shown, false on failure</returns>
        public override bool Show()
        {
            bool result;

            // Disposing the Process object releases only its handle; the started settings tool
            // keeps running.
            using (var process = ShowSettings())
            {
                result = process != null;
            }

            return result;
        }

        /// <summary>
        /// Starts up the native print settings application
        /// </summary>
        /// <returns>The process object that was created</returns>
        private Process ShowSettings()
        {
            Process result = null;

            // The file name is relative, so File.Exists resolves it against the current working
            // directory.
            if (File.Exists(HP_EPRINT_EXE) == true)
            {
                var processStartInfo = new ProcessStartInfo()
                {
                    Arguments = PRINT_SETTINGS_COMMAND_LINE + QuoteArgument(Queue.Name),
                    FileName = HP_EPRINT_EXE,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Normal
                };

                result = Process.Start(processStartInfo);

                if (result != null)
                {
                    // MainWindowHandle is read right after the start, so it is IntPtr.Zero if the
                    // tool has not created its window yet.
                    SettingsHandle = result.MainWindowHandle;
                    SettingsProcessId = result.Id;
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps a value in quotes so that it is passed as a single command line argument
        /// </summary>
        /// <param name="value">The value to quote</param>
        /// <returns>The quoted and escaped value</returns>
        private static string QuoteArgument(string value)
        {
            // Example: a queue named Front "A" becomes "Front \"A\"". A name ending in a
            // backslash, Q\, becomes "Q\\", so the backslash cannot escape the closing quote.
            var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return @"""" + escaped + @"""";
        }

        private const string PRINT_SETTINGS_COMMAND_LINE = @"-PrintSettings=";
        private const string HP_EPRINT_EXE = "hpeprint.exe";
    }
}

using System;

namespace IXVEVO.Models.Core
{
    /// <summary>
    /// Settings of the running application.
    /// </summary>
    public static class AppSettings
    {
        /// <summary>
        /// The folder watched for job packages.
        /// </summary>
        public static string JobsDirectory { get; set; }

        /// <summary>
        /// The program's folder, ending with a separator; native libraries are loaded from it.
        /// </summary>
        public static string HomeDirectory { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Whether deliveries start a monitor for their endpoints.
        /// </summary>
        public static bool EnableEndPointMonitor { get; set; } = true;
    }
}

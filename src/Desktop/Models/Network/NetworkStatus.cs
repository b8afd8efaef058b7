using System;
using System.Net.NetworkInformation;

namespace IXVEVO.Desktop.Models.Network
{
    /// <summary>
    /// Whether the network is available, and a notification when that changes.
    /// </summary>
    public static class NetworkStatus
    {
        static NetworkStatus()
        {
            NetworkChange.NetworkAvailabilityChanged += (sender, e) =>
                AvailabilityChanged?.Invoke(null, new NetworkStatusChangedArgs(e.IsAvailable));
        }

        /// <summary>
        /// Raised when the network's availability changes.
        /// </summary>
        public static event EventHandler<NetworkStatusChangedArgs> AvailabilityChanged;

        /// <summary>
        /// Gets whether a network connection is available.
        /// </summary>
        public static bool IsAvailable
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }
    }
}

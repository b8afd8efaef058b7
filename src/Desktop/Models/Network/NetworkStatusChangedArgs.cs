using System;
namespace IXVEVO.Desktop.Models.Network
{
    /// <summary>
    /// Includes information about the availablity of a network for data transmission
    /// </summary>
    public class NetworkStatusChangedArgs : EventArgs
    {
        /// <summary>
        /// Fixed at construction and read-only. DoAvailabilityChanged ignores this value and
        /// rereads NetworkStatus.IsAvailable instead.
        /// </summary>
        private bool _isAvailable;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkStatusChangedArgs" /> class.
        /// </summary>
        /// <param name="isAvailable">Set to true if the network in question is available</param>
        public NetworkStatusChangedArgs(bool isAvailable)
        {
            _isAvailable = isAvailable;
        }

        /// <summary>
        /// Gets a value indicating whether the class was created with isAvailable set to true.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                return _isAvailable;
            }
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Network.Interfaces;

namespace IXVEVO.Models.Network.Interfaces
{
    /// <summary>
    /// The states of a network adapter. Link and CONNECTED are the adapter's connected state.
    /// </summary>
    public enum NetworkConnectionState
    {
        Unknown,
        Connected,
        Link = Connected,
        CONNECTED = Connected,
        Idle,
        Disabled,
        Down,
        ConnectedDisabled,
        OutputTcpPort
    }

    /// <summary>
    /// The kinds of network adapter; the Wi-Fi Direct link is the wireless adapter.
    /// </summary>
    public enum NetworkType
    {
        Ethernet,
        Wireless,
        WIFI_DIRECT = Wireless,
        WACN,
        Loopback
    }

    /// <summary>
    /// A network adapter.
    /// </summary>
    public interface INetworkAdapter
    {
        /// <summary>The adapter's state.</summary>
        NetworkConnectionState State { get; }

        /// <summary>The adapter's kind.</summary>
        NetworkType Type { get; }

        /// <summary>The adapter's name.</summary>
        string Name { get; }

        /// <summary>The adapter's identifier.</summary>
        string Id { get; }
    }

    /// <summary>
    /// Finds the network adapters of this machine.
    /// </summary>
    public interface INetworkConnectivityService
    {
        /// <summary>All adapters.</summary>
        List<INetworkAdapter> GetAdapters();

        /// <summary>The adapters of one kind.</summary>
        List<INetworkAdapter> GetAdaptersByType(NetworkType type);

        /// <summary>Waits until the network is available; false when cancelled.</summary>
        Task<bool> WaitForNetworkAddressChangeAsync(INetworkAdapter adapter, ICancelToken cancelToken);

        /// <summary>The adapter that reaches the address.</summary>
        INetworkAdapter GetAdapterFromIpAddress(IPAddress address);

        /// <summary>The adapter that reaches the host, or null.</summary>
        INetworkAdapter GetAdapterFromHostName(string hostName);
    }

    /// <summary>
    /// A wireless network manager.
    /// </summary>
    public interface IWlanManager
    {
        /// <summary>Adds the SSID to the inventory.</summary>
        bool AddWlan(string wlanSSID);

        /// <summary>Removes the SSID from the inventory.</summary>
        bool RemoveWlan(string wlanSSID);

        /// <summary>Whether the SSID can be activated.</summary>
        bool CanActivateWlan(string wlanSSID, bool activate = true);
    }
}

namespace IXVEVO.Models.Network
{
    /// <summary>
    /// Base of the connectivity services.
    /// </summary>
    public abstract class NetworkConnectivityService : INetworkConnectivityService
    {
        /// <summary>Whether the network is available.</summary>
        protected bool _isAvailable;

        /// <inheritdoc/>
        public abstract List<INetworkAdapter> GetAdapters();

        /// <inheritdoc/>
        public List<INetworkAdapter> GetAdaptersByType(NetworkType type)
        {
            return GetAdapters().Where(adapter => adapter.Type == type).ToList();
        }

        /// <inheritdoc/>
        public abstract Task<bool> WaitForNetworkAddressChangeAsync(INetworkAdapter adapter, ICancelToken cancelToken);

        /// <inheritdoc/>
        public abstract INetworkAdapter GetAdapterFromIpAddress(IPAddress address);

        /// <inheritdoc/>
        public abstract INetworkAdapter GetAdapterFromHostName(string hostName);
    }

    /// <summary>
    /// A network adapter.
    /// </summary>
    public class NetworkAdapter : INetworkAdapter
    {
        /// <summary>Initializes a new instance of the NetworkAdapter class.</summary>
        public NetworkAdapter(NetworkConnectionState state, NetworkType type, string name, string id)
        {
            State = state;
            Type = type;
            Name = name;
            Id = id;
        }

        /// <inheritdoc/>
        public NetworkConnectionState State { get; }

        /// <inheritdoc/>
        public NetworkType Type { get; }

        /// <inheritdoc/>
        public string Name { get; }

        /// <inheritdoc/>
        public string Id { get; }
    }
}

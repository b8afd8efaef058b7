using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Desktop.Models.EndPoints;
using IXVEVO.Models.Core;
using IXVEVO.Models.EndPoints;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.EndPoints
{
    /// <summary>
    /// Polls the printer's host and port every update interval and tells the connected endpoints
    /// when it becomes reachable (Ready) or unreachable (Offline).
    /// </summary>
    public class TcpIpEndPointMonitor : EndPointMonitor
    {
        private const int CONNECT_TIMEOUT_MILLISECONDS = 2000;
        private readonly string _host;
        private readonly int _port;
        private readonly object _pollLock = new object();
        private Timer _timer;
        private PhysicalEndPointState _state;

        /// <summary>
        /// Initializes a new instance of the TcpIpEndPointMonitor class.
        /// </summary>
        public TcpIpEndPointMonitor(TcpIpEndPoint endPoint)
            : base(30)
        {
            Validator.ThrowIfNull(endPoint, "endPoint");
            _host = endPoint.Address;
            _port = endPoint.Port;
        }

        /// <summary>
        /// Changes the interval of a running monitor at once; 0 keeps the interval.
        /// </summary>
        public override uint SetUpdateInterval(uint updateInterval)
        {
            if (updateInterval > 0)
            {
                UpdateIntervalInSeconds = updateInterval;
                _timer?.Change(0, updateInterval * 1000);
            }
            return UpdateIntervalInSeconds;
        }

        /// <inheritdoc/>
        protected override Task<bool> InternalStartAsync()
        {
            _timer = new Timer(Poll, null, 0, UpdateIntervalInSeconds * 1000);
            return Task.FromResult(true);
        }

        /// <inheritdoc/>
        protected override void InternalStopMonitor()
        {
            ObjectExtension.DisposeObject(ref _timer);
        }

        /// <inheritdoc/>
        protected override void DisposeManagedResources()
        {
            InternalStopMonitor();
        }

        private void Poll(object state)
        {
            if (!Monitor.TryEnter(_pollLock))
            {
                return;
            }
            try
            {
                bool reachable;
                using (var client = new TcpClient())
                {
                    try
                    {
                        reachable = client.ConnectAsync(_host, _port).Wait(CONNECT_TIMEOUT_MILLISECONDS);
                    }
                    catch (System.AggregateException)
                    {
                        reachable = false;
                    }
                }
                PhysicalEndPointState newState = reachable ? PhysicalEndPointState.Ready : PhysicalEndPointState.Offline;
                if (newState != _state)
                {
                    _state = newState;
                    NotifyEndPoints(newState, null);
                }
            }
            finally
            {
                Monitor.Exit(_pollLock);
            }
        }
    }

    /// <summary>
    /// Watches the device of a wireless-direct endpoint, as IppEndPointMonitor does for IPP.
    /// </summary>
    public class WirelessDirectEndPointMonitor : IppEndPointMonitor
    {
        /// <summary>
        /// Initializes a new instance of the WirelessDirectEndPointMonitor class.
        /// </summary>
        public WirelessDirectEndPointMonitor(NativeDeliveryEndPoint endPoint)
            : base(endPoint)
        {
        }
    }
}

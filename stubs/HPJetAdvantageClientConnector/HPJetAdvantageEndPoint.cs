/*
 * Stand-in for the JetAdvantage cloud print SDK's client connector. It sends the job to the
 * DestinationAddress ("host:port") of the delivery attributes over TCP and tells its observers of
 * each state as a DeliveryJobEvent, and of the end of the job.
 */
using System.Net.Sockets;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Events;
using IXVEVO.Models.EndPoints;
using IXVEVO.Models.EndPoints.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Network.Interfaces;
using IXVEVO.Models.Observe;

namespace HPJetAdvantageClientConnector
{
    /// <summary>
    /// The SDK's endpoint.
    /// </summary>
    public class HPJetAdvantageEndPoint : Observable, IEndPoint<IEvent>, IAssemblyEndPoint
    {
        private string _host;
        private int _port;
        private TcpClient _client;
        private NetworkStream _stream;

        /// <summary>
        /// Initializes a new instance of the HPJetAdvantageEndPoint class for the named application.
        /// </summary>
        public HPJetAdvantageEndPoint(string appName)
        {
            Validator.ThrowIfNullOrEmpty(appName, "appName");
            AppName = appName;
        }

        /// <summary>The application that sends through this endpoint.</summary>
        public string AppName { get; }

        /// <summary>The adapter to send through.</summary>
        public INetworkAdapter NetworkAdapter { get; private set; }

        /// <inheritdoc/>
        public string Address { get; private set; }

        /// <inheritdoc/>
        public EndPointStatus Status { get; } = new EndPointStatus();

        /// <inheritdoc/>
        public void SetNetworkAdapter(INetworkAdapter adapter)
        {
            NetworkAdapter = adapter;
        }

        /// <summary>
        /// Reads DestinationAddress; false unless it is "host:port".
        /// </summary>
        public bool InitializeEndPoint(IDeliveryAttributes attributes, INetworkConnectivityService connectivityService)
        {
            Address = attributes.Properties.GetValue("DestinationAddress") as string;
            int colon = Address == null ? -1 : Address.LastIndexOf(':');
            _host = colon > 0 ? Address.Substring(0, colon) : null;
            return _host != null && int.TryParse(Address.Substring(colon + 1), out _port);
        }

        /// <inheritdoc/>
        public async Task<bool> ConnectAsync(ICancelToken cancelToken)
        {
            _client = new TcpClient();
            try
            {
                await _client.ConnectAsync(_host, _port);
            }
            catch (SocketException)
            {
                return false;
            }
            _stream = _client.GetStream();
            Notify(EndPointState.Success, 0);
            return true;
        }

        /// <inheritdoc/>
        public void Disconnect()
        {
            Close();
            Notify(EndPointState.Disconnected, 0);
        }

        /// <inheritdoc/>
        public async Task WriteAsync(byte[] buffer, int count, ICancelToken cancelToken)
        {
            await _stream.WriteAsync(buffer, 0, count);
            Notify(EndPointState.Sending, count);
        }

        /// <inheritdoc/>
        public void WriteDone()
        {
            Close();
            Notify(EndPointState.Complete, 0);
            NotifyOnComplete();
        }

        /// <inheritdoc/>
        public string GetEndPointStatusXml()
        {
            return null;
        }

        /// <inheritdoc/>
        public bool SetEndPointStatusResponseXml(string xml)
        {
            return false;
        }

        /// <inheritdoc/>
        protected override void DisposeManagedResources()
        {
            Close();
        }

        private void Notify(EndPointState state, int count)
        {
            Status.State = state;
            Status.Bytes += (ulong)count;
            NotifyOnNext(new DeliveryJobEvent(this, this));
        }

        private void Close()
        {
            ObjectExtension.DisposeObject(ref _stream);
            ObjectExtension.DisposeObject(ref _client);
        }
    }
}

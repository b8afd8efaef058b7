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
using IXVEVO.Models.EndPoints;
using IXVEVO.Models.EndPoints.Interfaces;
using IXVEVO.Models.Network.Interfaces;

namespace HPJetAdvantageClientConnector
{
    /// <summary>
    /// The SDK's endpoint.
    /// </summary>
    public class HPJetAdvantageEndPoint : EndPoint, IAssemblyEndPoint
    {
        private string _host;
        private int _port;
        private TcpClient _client;
        private NetworkStream _stream;

        /// <summary>
        /// Initializes a new instance of the HPJetAdvantageEndPoint class for the named application.
        /// </summary>
        public HPJetAdvantageEndPoint(string appName)
            : base(null, null)
        {
            Validator.ThrowIfNullOrEmpty(appName, "appName");
            AppName = appName;
        }

        /// <summary>The application that sends through this endpoint.</summary>
        public string AppName { get; }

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
        public override async Task<bool> ConnectAsync(ICancelToken cancelToken)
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
            NotifyEndPointStatus(EndPointState.Success);
            return true;
        }

        /// <inheritdoc/>
        public override void Disconnect()
        {
            Close();
            NotifyEndPointStatus(EndPointState.Disconnected);
        }

        /// <inheritdoc/>
        public override async Task WriteAsync(byte[] buffer, int count, ICancelToken cancelToken)
        {
            await _stream.WriteAsync(buffer, 0, count);
            NotifyEndPointStatus(EndPointState.Sending, count);
        }

        /// <inheritdoc/>
        public override void WriteDone()
        {
            Close();
            NotifyEndPointStatus(EndPointState.Complete);
            NotifyOnComplete();
        }

        /// <inheritdoc/>
        protected override void DisposeManagedResources()
        {
            Close();
        }

        private void Close()
        {
            ObjectExtension.DisposeObject(ref _stream);
            ObjectExtension.DisposeObject(ref _client);
        }
    }
}

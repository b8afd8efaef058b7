using System.Net.Sockets;
using System.Threading.Tasks;
using IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.EndPoints;
using IXVEVO.Models.Network.Interfaces;

namespace IXVEVO.Desktop.Models.EndPoints
{
    /// <summary>
    /// Sends a job over a raw TCP connection to Address_t, on the port of the "port" attribute
    /// (9100 when it is not set).
    /// </summary>
    public class TcpIpEndPoint : EndPoint
    {
        private TcpClient _client;
        private NetworkStream _stream;

        /// <summary>
        /// Initializes a new instance of the TcpIpEndPoint class.
        /// </summary>
        public TcpIpEndPoint(IDeliveryAttributes attributes, INetworkConnectivityService connectivityService)
            : base(attributes, connectivityService)
        {
            Validator.ThrowIfNull(attributes, "attributes");
            Address = attributes.Properties.GetValue("Address_t") as string;
            string port = attributes.Properties.GetValue(TcpIpDeliveryConstants.ATTRIBUTE_PORT) as string;
            Port = string.IsNullOrEmpty(port) ? TcpIpDeliveryConstants.DEFAULT_PORT : int.Parse(port);
        }

        /// <summary>The printer's port.</summary>
        public int Port { get; }

        /// <summary>
        /// Connects to the printer; false when it refuses the connection.
        /// </summary>
        public override async Task<bool> ConnectAsync(ICancelToken cancelToken)
        {
            Validator.ThrowIfNullOrEmpty(Address, "Address");
            _client = new TcpClient();
            try
            {
                await _client.ConnectAsync(Address, Port);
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
        }

        /// <inheritdoc/>
        public override async Task WriteAsync(byte[] buffer, int count, ICancelToken cancelToken)
        {
            await _stream.WriteAsync(buffer, 0, count);
            NotifyEndPointStatus(EndPointState.Sending, count);
        }

        /// <summary>
        /// Closes the connection, which ends the job at the printer, and completes.
        /// </summary>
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

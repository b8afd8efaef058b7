/*
 * Sends jobs over TCP/IP. It creates a TcpIpEndPoint from each job's delivery attributes, and when
 * its NetworkDeliveryService base asks for a monitor it pairs that endpoint with a
 * TcpIpEndPointMonitor. The base is told to allow at most three active endpoints.
 */
using System;
using System.Threading.Tasks;
using IXVEVO.Models.EndPoints.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Network.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Desktop.Models.EndPoints;
using IXVEVO.DeliveryAndStatus.Desktop.Models.EndPoints;

namespace IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery
{
    public class TcpIpDeliveryService : NetworkDeliveryService
    {
        // Up to three active endpoint at any given time
        private const uint MAX_ACTIVE_ENDPOINTS = 3;

        public TcpIpDeliveryService(INetworkConnectivityService connectivityService)
            : base(connectivityService, MAX_ACTIVE_ENDPOINTS, false)
        {   
        }

        public async override Task<IEndPoint<IEvent>> CreateEndPointAsync(IContentJobDelivery<IEvent> delivery, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(delivery, "delivery");
            Validator.ThrowIfNull(cancelToken, "cancelToken");

            // A zero delay is already complete, so the endpoint is built synchronously behind the
            // async signature.
            await Task.Delay(0);

            // A cancelled request returns null instead of throwing, so callers must handle a
            // missing endpoint.
            if (cancelToken.IsCancellationRequested)
                return null;

            return new TcpIpEndPoint(delivery.Attributes, ConnectivityService);
        }

        protected override IEndPointMonitor<IEvent> InternalCreateEndPointMonitor(IEndPoint<IEvent> endPoint)
        {
            // Any endpoint that is not a TcpIpEndPoint fails the cast, and the base gets null,
            // meaning no monitor.
            TcpIpEndPoint tcpIpEndPoint = endPoint as TcpIpEndPoint;
            if (tcpIpEndPoint != null)
                return new TcpIpEndPointMonitor(tcpIpEndPoint);
            else
                return null;
        }
    }
}

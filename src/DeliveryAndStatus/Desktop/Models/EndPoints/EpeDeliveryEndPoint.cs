/*
 * Delivery end point that adds no behaviour of its own: its constructor passes the delivery
 * attributes, connectivity service and address key name straight to PPLDeliveryEndPoint, so it
 * inherits that class's output TCP port connection state and its XML status on WriteDone.
 */
using Microsoft.Win32.SafeHandles;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Events;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.Events;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Desktop.Models.EndPoints;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.EndPoints
{
    public class EpeDeliveryEndPoint : PPLDeliveryEndPoint
    {
        public EpeDeliveryEndPoint(IDeliveryAttributes attributes, IXVEVO.Models.Network.Interfaces.INetworkConnectivityService connectivityService, string addressKeyName)
            : base(attributes, connectivityService, addressKeyName)
        {
        }
    }
}

/*
 * Delivery end point that uses the output TCP port connection state and, when writing finishes,
 * also publishes the end point's XML status.
 */
namespace IXVEVO.Desktop.Models.EndPoints
{
    using System;
    using Microsoft.Win32.SafeHandles;
    using IXVEVO.Models.DeliveryAndStatus;
    using IXVEVO.Models.DeliveryAndStatus.Events;
    using IXVEVO.Models.DeliveryAndStatus.Delivery;
    using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
    using IXVEVO.Models.Core;
    using IXVEVO.Models.Events;
    using IXVEVO.Models.Events.Interfaces;
    using IXVEVO.Models.Properties;
    using IXVEVO.Models.Network.Interfaces;
    using IXVEVO.Models.DeliveryAndStatus.Interfaces;

    public class PPLDeliveryEndPoint : NativeDeliveryEndPoint
    {

        public PPLDeliveryEndPoint(IDeliveryAttributes attributes,
                                   INetworkConnectivityService connectivityService,
                                   string addressKeyName)
            : base(attributes, connectivityService, addressKeyName, NetworkConnectionState.OutputTcpPort)
        {
        }

        /// <summary>
        /// Finishes writing through WriteDoneNoNotifyOnComplete, then raises an XMLStatusEvent if
        /// GetEndPointStatusXml returns a non-empty string, and only then calls NotifyOnComplete,
        /// so observers see the status before completion. A null or empty status skips the event,
        /// but completion is still sent.
        /// </summary>
        public override void WriteDone()
        {
            WriteDoneNoNotifyOnComplete();
            String endPointStatus = GetEndPointStatusXml();
            if (!String.IsNullOrEmpty(endPointStatus))
            {
                NotifyOnNext(new XMLStatusEvent(this, endPointStatus));
            }
            NotifyOnComplete();
        }
    }
}

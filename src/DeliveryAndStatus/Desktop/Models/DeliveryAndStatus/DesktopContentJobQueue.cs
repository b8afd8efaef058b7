using System.ComponentModel.Composition;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.DeliveryAndStatus
{
    /// <summary>
    /// the desktop content job queue
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IContentJobQueue<IEvent>))]
    public class DesktopContentJobQueue : ContentJobQueue
    {
    }
}

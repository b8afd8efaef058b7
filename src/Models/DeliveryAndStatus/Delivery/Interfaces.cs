using System;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Observe.Interfaces;
using IXVEVO.Models.Properties.Interfaces;
using IXVEVO.Models.Streams.Interfaces;

namespace IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces
{
    /// <summary>
    /// The last stage of a job: writes the job's bytes to an endpoint of its delivery service.
    /// </summary>
    public interface IContentJobDelivery<T> : IDataWriteStream, IHPObservable<T>, IDisposable
    {
        /// <summary>The delivery attributes of the job.</summary>
        IDeliveryAttributes Attributes { get; }

        /// <summary>The delivery's state.</summary>
        object State { get; }

        /// <summary>Waits for the service to take the job, then creates and connects the endpoint.</summary>
        Task StartAsync(ICancelToken cancelToken);
    }

    /// <summary>
    /// The attributes that say where and how a job is delivered.
    /// </summary>
    public interface IDeliveryAttributes
    {
        /// <summary>The attribute values by key.</summary>
        IPropertyBag Properties { get; }
    }

    /// <summary>
    /// A delivery service: creates the endpoints of one delivery type.
    /// </summary>
    public interface IContentDeliveryService : IDisposable
    {
        /// <summary>Whether the service can take a job with these attributes now.</summary>
        bool CanDeliverJob(IDeliveryAttributes attributes);
    }

    /// <summary>
    /// Builds the delivery of a job; registered under IContentJobDelivery.
    /// </summary>
    public interface IContentJobDeliveryFactory
    {
        /// <summary>Builds the delivery from the job's configuration.</summary>
        IContentJobDelivery<IEvent> CreateDelivery(IJobConfiguration jobConfig);
    }
}

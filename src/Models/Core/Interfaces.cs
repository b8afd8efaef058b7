using System;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Observe.Interfaces;

namespace IXVEVO.Models.Core.Interfaces
{
    /// <summary>
    /// A store of values that holds a resource until it is disposed.
    /// </summary>
    public interface IDisposableValue : IDisposable
    {
    }
}

namespace IXVEVO.DeliveryAndStatus.Models.Core.Interfaces
{
    /// <summary>
    /// Observes one job and writes its events to the job's log.
    /// </summary>
    public interface IContentJobEventLogger : IHPObserver<IEvent>, IDisposable
    {
        /// <summary>
        /// Writes a line to the job log.
        /// </summary>
        void WriteToLogfile(string output);
    }
}

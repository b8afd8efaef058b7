using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.DeliveryAndStatus.Models.Core.Interfaces;
using IXVEVO.Models.Cancellation;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Events;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Factory;
using IXVEVO.Models.Observe;
using IXVEVO.Models.Observe.Interfaces;
using IXVEVO.Models.Streams;
using IXVEVO.Models.Streams.Interfaces;

namespace IXVEVO.Models.DeliveryAndStatus
{
    /// <summary>
    /// A job: its content is read from the content source, turned through the filters in order
    /// (each writing into a pipe read by the next) and written by the last filter into the delivery.
    /// The job ends once: Completed when the delivery completes, Error on the first error of a stage,
    /// Canceled on a cancel. Its observers get every event of its stages and a JobStateEvent per state.
    /// </summary>
    public class ContentJob : Observable, IContentJob<IEvent>, IHPObserver<IEvent>
    {
        private readonly List<IContentJobFilter<IEvent>> _filters;
        private readonly IContentJobDelivery<IEvent> _delivery;
        private readonly CancelTokenSource _cancelSource = new CancelTokenSource();
        private int _ended;
        private ulong _byteCount;

        /// <summary>
        /// Initializes a new instance of the ContentJob class.
        /// </summary>
        public ContentJob(IJobConfiguration jobConfig, List<IContentJobFilter<IEvent>> filters, IContentJobDelivery<IEvent> delivery)
        {
            Validator.ThrowIfNull(jobConfig, "jobConfig");
            Validator.ThrowIfNull(filters, "filters");
            Validator.ThrowIfNull(delivery, "delivery");
            JobConfiguration = jobConfig;
            _filters = filters;
            _delivery = delivery;
        }

        /// <inheritdoc/>
        public IJobConfiguration JobConfiguration { get; }

        /// <summary>The job's state.</summary>
        public ContentJobState State { get; private set; }

        /// <summary>Whether the job has ended.</summary>
        public bool HasEnded
        {
            get { return _ended != 0; }
        }

        /// <summary>
        /// Lets the logger observe the job.
        /// </summary>
        public void StartJobLogger(IContentJobEventLogger logger)
        {
            Subscribe(logger);
        }

        /// <summary>
        /// Runs the job's stages until they have all stopped.
        /// </summary>
        public async Task StartAsync()
        {
            IContentSource source = null;
            var pipes = new List<ISynchronizedDataStream>();
            try
            {
                SetState(ContentJobState.Processing);
                source = ((ContentSourceFactory)FactorySingleton.GetFactory(typeof(IContentSource))).CreateContentSource(JobConfiguration);
                var pipeFactory = (DataStreamFactory)FactorySingleton.GetFactory(typeof(ISynchronizedDataStream));
                _delivery.Subscribe(this);
                var stages = new List<Task> { Watch(_delivery.StartAsync(_cancelSource.Token)) };
                IContentSource input = source;
                for (int i = 0; i < _filters.Count; i++)
                {
                    IDataWriteStream output = _delivery;
                    if (i < _filters.Count - 1)
                    {
                        pipes.Add(pipeFactory.CreateDataStream());
                        output = pipes[i];
                    }
                    _filters[i].Subscribe(this);
                    stages.Add(Watch(_filters[i].RunAsync(input, output, _cancelSource.Token)));
                    input = output as IContentSource;
                }
                await Task.WhenAll(stages);
            }
            catch (Exception e)
            {
                Fail(e);
            }
            finally
            {
                if (source != null)
                {
                    source.Dispose();
                }
                pipes.ForEach(pipe => pipe.Dispose());
                _filters.ForEach(filter => filter.TryDisposeObject());
            }
        }

        /// <summary>
        /// Applies the operation to the filters; a cancel ends the job as Canceled.
        /// </summary>
        /// <returns>false when the job had already ended</returns>
        public bool Execute(StateOperation operation)
        {
            if (operation == StateOperation.CancelJob)
            {
                if (Interlocked.Exchange(ref _ended, 1) != 0)
                {
                    return false;
                }
                _cancelSource.Cancel();
            }
            _filters.ForEach(filter => filter.Execute(operation));
            if (operation == StateOperation.CancelJob)
            {
                End(ContentJobState.Canceled);
            }
            return true;
        }

        /// <summary>
        /// Ends the job as Error, telling the observers of the error first.
        /// </summary>
        public void Fail(Exception error)
        {
            if (Interlocked.Exchange(ref _ended, 1) == 0)
            {
                _cancelSource.Cancel();
                _filters.ForEach(filter => filter.Execute(StateOperation.CancelJob));
                NotifyOnError(error);
                End(ContentJobState.Error);
            }
        }

        /// <inheritdoc/>
        public void OnCompleted(IHPObservable<IEvent> observable)
        {
            if (observable == _delivery && Interlocked.Exchange(ref _ended, 1) == 0)
            {
                End(ContentJobState.Completed);
            }
        }

        /// <inheritdoc/>
        public void OnError(Exception error, IHPObservable<IEvent> observable)
        {
            Fail(error);
        }

        /// <inheritdoc/>
        public void OnNext(IEvent value, IHPObservable<IEvent> observable)
        {
            var deliveryEvent = value as DeliveryJobEvent;
            if (deliveryEvent != null)
            {
                _byteCount = deliveryEvent.DeliveryEndPoint.Status.Bytes;
            }
            NotifyOnNext(value);
        }

        private void SetState(ContentJobState state)
        {
            State = state;
            NotifyOnNext(new JobStateEvent(this, state, _byteCount));
        }

        private void End(ContentJobState state)
        {
            _delivery.Dispose();
            SetState(state);
            NotifyOnComplete();
        }

        private async Task Watch(Task stage)
        {
            try
            {
                await stage;
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }
    }
}

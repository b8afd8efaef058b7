using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Factory;
using IXVEVO.Models.Factory.Interfaces;
using IXVEVO.Models.Observe.Interfaces;

namespace IXVEVO.Models.DeliveryAndStatus
{
    /// <summary>
    /// The jobs of one job package.
    /// </summary>
    public class ContentJobPackage : IContentJobPackage<IEvent>
    {
        private readonly ConcurrentDictionary<Guid, IContentJob<IEvent>> _jobs = new ConcurrentDictionary<Guid, IContentJob<IEvent>>();

        /// <summary>
        /// Initializes a new instance of the ContentJobPackage class.
        /// </summary>
        public ContentJobPackage(JobPackageConfiguration packageConfig)
        {
            Validator.ThrowIfNull(packageConfig, "packageConfig");
            JobPackageConfig = packageConfig;
        }

        /// <summary>The package's settings.</summary>
        public JobPackageConfiguration JobPackageConfig { get; }

        /// <inheritdoc/>
        public Guid Uuid
        {
            get { return JobPackageConfig.Uuid; }
        }

        /// <summary>Processing until its jobs ended: then Processed, or Error when one failed.</summary>
        public ContentJobPackageState State { get; set; }

        /// <inheritdoc/>
        public IDictionary<Guid, IContentJob<IEvent>> ContentJobs
        {
            get { return _jobs; }
        }

        /// <inheritdoc/>
        public IContentJob<IEvent> GetJob(Guid jobId)
        {
            IContentJob<IEvent> job;
            _jobs.TryGetValue(jobId, out job);
            return job;
        }

        /// <inheritdoc/>
        public void AddJob(IContentJob<IEvent> job)
        {
            Validator.ThrowIfNull(job, "job");
            _jobs[job.JobConfiguration.Uuid] = job;
        }

        /// <summary>
        /// Sets the state from the jobs' states.
        /// </summary>
        /// <returns>whether all jobs ended</returns>
        public bool UpdateState()
        {
            var jobs = _jobs.Values.OfType<ContentJob>().ToList();
            bool ended = jobs.All(job => job.HasEnded);
            if (ended)
            {
                State = jobs.Any(job => job.State == ContentJobState.Error) ? ContentJobPackageState.Error : ContentJobPackageState.Processed;
            }
            return ended;
        }
    }

    /// <summary>
    /// The packages and their jobs; adding a job raises JobAdded.
    /// </summary>
    public class ContentJobQueue : IContentJobQueue<IEvent>
    {
        private readonly ConcurrentDictionary<Guid, IContentJobPackage<IEvent>> _packages = new ConcurrentDictionary<Guid, IContentJobPackage<IEvent>>();

        /// <inheritdoc/>
        public event Action<IContentJob<IEvent>> JobAdded;

        /// <inheritdoc/>
        public IDictionary<Guid, IContentJobPackage<IEvent>> Packages
        {
            get { return _packages; }
        }

        /// <inheritdoc/>
        public void AddPackageJob(IContentJobPackage<IEvent> package, IContentJob<IEvent> job)
        {
            Validator.ThrowIfNull(package, "package");
            Validator.ThrowIfNull(job, "job");
            _packages[package.Uuid] = package;
            JobAdded?.Invoke(job);
        }

        /// <inheritdoc/>
        public IContentJobPackage<IEvent> GetJobPackage(IContentJob<IEvent> job)
        {
            return _packages.Values.FirstOrDefault(package => package.ContentJobs.Values.Contains(job));
        }

        /// <inheritdoc/>
        public void RemovePackage(IContentJobPackage<IEvent> package)
        {
            IContentJobPackage<IEvent> removed;
            _packages.TryRemove(package.Uuid, out removed);
        }
    }

    /// <summary>
    /// Creates packages, starts the jobs added to the queue (the jobs of one package one after
    /// another, in the order they were added, once no job was added to the package for a second, so
    /// that a package's first job cannot end before the package's other jobs were added), cancels jobs
    /// that show no progress for InactiveJobsTimeoutInSeconds, and removes ended jobs and packages.
    /// </summary>
    public class ContentJobManager : IContentJobManager<IEvent>, IHPObserver<IEvent>
    {
        private const int DEFAULT_INACTIVE_JOBS_TIMEOUT_IN_SECONDS = 300;
        private const int PACKAGE_SETTLE_MILLISECONDS = 1000;
        private readonly ConcurrentDictionary<IContentJob<IEvent>, DateTime> _lastActivity = new ConcurrentDictionary<IContentJob<IEvent>, DateTime>();
        private readonly List<(IContentJob<IEvent> Job, DateTime Added)> _waitingJobs = new List<(IContentJob<IEvent>, DateTime)>();
        private readonly Timer _inactivityTimer;

        /// <summary>
        /// Initializes a new instance of the ContentJobManager class.
        /// </summary>
        public ContentJobManager(IContentJobQueue<IEvent> jobQueue)
        {
            Validator.ThrowIfNull(jobQueue, "jobQueue");
            JobQueue = jobQueue;
            InactiveJobsTimeoutInSeconds = DEFAULT_INACTIVE_JOBS_TIMEOUT_IN_SECONDS;
            JobQueue.JobAdded += OnJobAdded;
            _inactivityTimer = new Timer(CancelInactiveJobs, null, 1000, 1000);
        }

        /// <inheritdoc/>
        public IContentJobQueue<IEvent> JobQueue { get; }

        /// <inheritdoc/>
        public DeliveryPausedState DeliveryPausedState { get; protected set; }

        /// <summary>Milliseconds a finished job's folder is kept; 0 removes it at once.</summary>
        public int JobDirectoryLifetime { get; set; }

        /// <summary>Seconds without progress after which a job is cancelled.</summary>
        public int InactiveJobsTimeoutInSeconds { get; set; }

        /// <inheritdoc/>
        public virtual async Task<IContentJobPackage<IEvent>> CreateJobPackageAsync(JobPackageConfiguration packageConfig, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(packageConfig, "packageConfig");
            var package = new ContentJobPackage(packageConfig);
            var factory = FactorySingleton.GetFactory(typeof(IContentJob<IEvent>)) as IContentJobFactory;
            IContentJob<IEvent> job = null;
            if (factory != null && packageConfig.JobConfigs.Count > 0)
            {
                job = await factory.CreateContentJobAsync(packageConfig.JobConfigs[0], cancelToken, DeliveryPausedState);
            }
            if (job == null)
            {
                package.State = ContentJobPackageState.Error;
                RemoveBadPackage(package);
                return null;
            }
            package.AddJob(job);
            JobQueue.AddPackageJob(package, job);
            return package;
        }

        /// <summary>
        /// Updates the ended job's package, calls JobRemoved, removes the package from the queue once
        /// all its jobs ended, and starts the package's next job.
        /// </summary>
        public virtual void OnCompleted(IHPObservable<IEvent> observable)
        {
            var job = observable as IContentJob<IEvent>;
            DateTime lastActivity;
            if (job != null && _lastActivity.TryRemove(job, out lastActivity))
            {
                job.Unsubscribe(this);
                var package = JobQueue.GetJobPackage(job) as ContentJobPackage;
                bool packageEnded = package != null && package.UpdateState();
                JobRemoved(job);
                if (packageEnded)
                {
                    JobQueue.RemovePackage(package);
                }
                StartWaitingJobs();
            }
        }

        /// <inheritdoc/>
        public virtual void OnError(Exception error, IHPObservable<IEvent> observable)
        {
        }

        /// <summary>
        /// Counts the event as progress of its job.
        /// </summary>
        public virtual void OnNext(IEvent value, IHPObservable<IEvent> observable)
        {
            var job = observable as IContentJob<IEvent>;
            if (job != null && _lastActivity.ContainsKey(job))
            {
                _lastActivity[job] = DateTime.UtcNow;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Starts the job.
        /// </summary>
        protected virtual Task<bool> StartPackageJobAsync(IContentJob<IEvent> job)
        {
            var contentJob = job as ContentJob;
            if (contentJob != null)
            {
                Task.Run(() => contentJob.StartAsync());
            }
            return Task.FromResult(contentJob != null);
        }

        /// <summary>
        /// Called after an ended job was removed from the queue.
        /// </summary>
        protected virtual void JobRemoved(IContentJob<IEvent> job)
        {
        }

        /// <summary>
        /// Called for a package whose first job cannot be built.
        /// </summary>
        protected virtual void RemoveBadPackage(ContentJobPackage pkg)
        {
        }

        /// <summary>
        /// Stops watching the queue and the jobs' progress.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                JobQueue.JobAdded -= OnJobAdded;
                _inactivityTimer.Dispose();
            }
        }

        private void OnJobAdded(IContentJob<IEvent> job)
        {
            lock (_waitingJobs)
            {
                _waitingJobs.Add((job, DateTime.UtcNow));
            }
            Task.Delay(PACKAGE_SETTLE_MILLISECONDS).ContinueWith(delay => StartWaitingJobs());
        }

        /// <summary>
        /// Starts each waiting job whose package has no running job and got no job in the last second.
        /// </summary>
        private void StartWaitingJobs()
        {
            var starting = new List<IContentJob<IEvent>>();
            lock (_waitingJobs)
            {
                DateTime settled = DateTime.UtcNow.AddMilliseconds(-PACKAGE_SETTLE_MILLISECONDS);
                foreach (var waiting in _waitingJobs.ToArray())
                {
                    var package = JobQueue.GetJobPackage(waiting.Job);
                    if (!_lastActivity.Keys.Any(running => JobQueue.GetJobPackage(running) == package) &&
                        _waitingJobs.All(other => other.Added <= settled || JobQueue.GetJobPackage(other.Job) != package))
                    {
                        _waitingJobs.Remove(waiting);
                        _lastActivity[waiting.Job] = DateTime.UtcNow;
                        starting.Add(waiting.Job);
                    }
                }
            }
            foreach (var job in starting)
            {
                // A job that cannot be started fails, and ends as any job does.
                StartPackageJobAsync(job).ContinueWith(start =>
                {
                    (job as ContentJob)?.Fail(start.Exception.GetBaseException());
                    OnCompleted(job);
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        private void CancelInactiveJobs(object state)
        {
            DateTime limit = DateTime.UtcNow.AddSeconds(-InactiveJobsTimeoutInSeconds);
            foreach (var entry in _lastActivity.Where(entry => entry.Value < limit))
            {
                (entry.Key as ContentJob)?.Execute(StateOperation.CancelJob);
            }
        }
    }

    /// <summary>
    /// Builds a job from its job INI through the registered factories; registered under IContentJob.
    /// </summary>
    public class ContentJobFactory : IFactory, IContentJobFactory
    {
        /// <summary>
        /// Builds the job, or gives null when its configuration, filters or delivery cannot be built.
        /// </summary>
        public virtual Task<IContentJob<IEvent>> CreateContentJobAsync(string jobConfigFile, ICancelToken cancelToken, DeliveryPausedState deliveryPausedState)
        {
            Validator.ThrowIfNullOrEmpty(jobConfigFile, "jobConfigFile");
            return Task.Run<IContentJob<IEvent>>(() =>
            {
                try
                {
                    var jobConfig = ((IJobConfigFactory)FactorySingleton.GetFactory(typeof(IJobConfiguration))).CreateJobConfig(jobConfigFile);
                    var filters = ((ContentJobFilterFactory)FactorySingleton.GetFactory(typeof(IContentJobFilter<IEvent>))).CreateFilters(jobConfig, cancelToken);
                    if (filters == null)
                    {
                        return null;
                    }
                    var delivery = ((Delivery.Interfaces.IContentJobDeliveryFactory)FactorySingleton.GetFactory(typeof(Delivery.Interfaces.IContentJobDelivery<IEvent>))).CreateDelivery(jobConfig);
                    return new ContentJob(jobConfig, filters, delivery);
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }
    }
}

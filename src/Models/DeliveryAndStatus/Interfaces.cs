using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Observe.Interfaces;
using IXVEVO.Models.Streams.Interfaces;

namespace IXVEVO.Models.DeliveryAndStatus.Interfaces
{
    /// <summary>
    /// The settings of one job, read from its job INI.
    /// </summary>
    public interface IJobConfiguration
    {
        /// <summary>The job INI file.</summary>
        string JobConfigFile { get; }

        /// <summary>The job's name.</summary>
        string JobName { get; }

        /// <summary>The job's identifier.</summary>
        Guid Uuid { get; }

        /// <summary>The job's folder, ending with a separator.</summary>
        string ContentFolder { get; }

        /// <summary>The content file's name in the content folder.</summary>
        string SourceFile { get; }

        /// <summary>The content's MIME type.</summary>
        string MimeType { get; }
    }

    /// <summary>
    /// A job: content turned through filters and delivered.
    /// </summary>
    public interface IContentJob<T> : IHPObservable<T>
    {
        /// <summary>The job's settings.</summary>
        IJobConfiguration JobConfiguration { get; }
    }

    /// <summary>
    /// The jobs of one job package.
    /// </summary>
    public interface IContentJobPackage<T>
    {
        /// <summary>The package's identifier.</summary>
        Guid Uuid { get; }

        /// <summary>The package's jobs by their identifiers.</summary>
        IDictionary<Guid, IContentJob<T>> ContentJobs { get; }

        /// <summary>Gets the job with the identifier, or null.</summary>
        IContentJob<T> GetJob(Guid jobId);

        /// <summary>Adds a job to the package.</summary>
        void AddJob(IContentJob<T> job);
    }

    /// <summary>
    /// The packages and jobs being processed.
    /// </summary>
    public interface IContentJobQueue<T>
    {
        /// <summary>Raised when a job is added.</summary>
        event Action<IContentJob<T>> JobAdded;

        /// <summary>The packages by their identifiers.</summary>
        IDictionary<Guid, IContentJobPackage<T>> Packages { get; }

        /// <summary>Registers the package and adds its job to the queue.</summary>
        void AddPackageJob(IContentJobPackage<T> package, IContentJob<T> job);

        /// <summary>Gets the package that holds the job, or null.</summary>
        IContentJobPackage<T> GetJobPackage(IContentJob<T> job);

        /// <summary>Removes a package whose jobs all ended.</summary>
        void RemovePackage(IContentJobPackage<T> package);
    }

    /// <summary>
    /// Creates job packages and runs their jobs.
    /// </summary>
    public interface IContentJobManager<T> : IDisposable
    {
        /// <summary>The delivery pause state handed to new jobs.</summary>
        DeliveryPausedState DeliveryPausedState { get; }

        /// <summary>The queue of packages and jobs.</summary>
        IContentJobQueue<T> JobQueue { get; }

        /// <summary>Creates a package with its first job and starts the job.</summary>
        Task<IContentJobPackage<T>> CreateJobPackageAsync(JobPackageConfiguration packageConfig, ICancelToken cancelToken);
    }

    /// <summary>
    /// Watches for job packages and hands their jobs to the manager.
    /// </summary>
    public interface IJobMonitor : IDisposable
    {
        /// <summary>Starts watching.</summary>
        Task StartAsync();

        /// <summary>Stops watching.</summary>
        void Stop();
    }

    /// <summary>
    /// Reads job configurations.
    /// </summary>
    public interface IJobConfigFactory
    {
        /// <summary>Reads the job INI.</summary>
        IJobConfiguration CreateJobConfig(string jobConfig);
    }

    /// <summary>
    /// Builds jobs from their job INI.
    /// </summary>
    public interface IContentJobFactory
    {
        /// <summary>Builds the job, or gives null when it cannot be built.</summary>
        Task<IContentJob<IEvent>> CreateContentJobAsync(string jobConfigFile, ICancelToken cancelToken, DeliveryPausedState deliveryPausedState);
    }

    /// <summary>
    /// One stage of a job's filter chain.
    /// </summary>
    public interface IContentJobFilter<T> : IHPObservable<T>
    {
        /// <summary>Reads the input to its end and writes the filtered content to the output.</summary>
        /// <returns>true when the output was completed</returns>
        Task<bool> RunAsync(IContentSource input, IDataWriteStream output, ICancelToken cancelToken);

        /// <summary>Applies a state change, such as a cancel.</summary>
        bool Execute(StateOperation operation);
    }

    /// <summary>
    /// Something a filter reads a job's content from.
    /// </summary>
    public interface IContentSource : IDisposable
    {
        /// <summary>Reads up to count bytes; 0 at the end of the content.</summary>
        Task<int> ReadAsync(byte[] buffer, int count, ICancelToken cancelToken);
    }
}

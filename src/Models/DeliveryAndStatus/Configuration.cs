using System;
using System.Collections.Generic;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Factory.Interfaces;

namespace IXVEVO.Models.DeliveryAndStatus
{
    /// <summary>
    /// The states of a job.
    /// </summary>
    public enum ContentJobState
    {
        Pending,
        Processing,
        WaitingForDelivery,
        Completed,
        Canceled,
        Deleted,
        Error
    }

    /// <summary>
    /// The states of a job package.
    /// </summary>
    public enum ContentJobPackageState
    {
        Processing,
        Processed,
        Error
    }

    /// <summary>
    /// Whether the application holds its deliveries.
    /// </summary>
    public enum DeliveryPausedState
    {
        NotPaused,
        Paused
    }

    /// <summary>
    /// State changes applied to a job and its filters.
    /// </summary>
    public enum StateOperation
    {
        PauseJob,
        CancelJob
    }

    /// <summary>
    /// The settings of one job.
    /// </summary>
    public class JobConfiguration : IJobConfiguration
    {
        /// <inheritdoc/>
        public string JobConfigFile { get; set; }

        /// <inheritdoc/>
        public string JobName { get; set; }

        /// <inheritdoc/>
        public Guid Uuid { get; set; }

        /// <inheritdoc/>
        public string ContentFolder { get; set; }

        /// <inheritdoc/>
        public string SourceFile { get; set; }

        /// <summary>The number of pages.</summary>
        public int PageCount { get; set; }

        /// <inheritdoc/>
        public string MimeType { get; set; }

        /// <summary>The print ticket that overrides the default one.</summary>
        public string JobTicketFile { get; set; }

        /// <summary>The destination file of a file delivery.</summary>
        public string DestFile { get; set; }
    }

    /// <summary>
    /// Reads job configurations; registered under IJobConfiguration.
    /// </summary>
    public abstract class JobConfigFactory : IFactory, IJobConfigFactory
    {
        /// <inheritdoc/>
        public abstract IJobConfiguration CreateJobConfig(string jobConfig);
    }

    /// <summary>
    /// The settings of a job package: its package file, name, identifier, job INIs and source files.
    /// </summary>
    public class JobPackageConfiguration
    {
        private readonly List<string> _jobConfigs = new List<string>();
        private readonly List<string> _sourceFiles = new List<string>();

        /// <summary>
        /// Initializes a new instance of the JobPackageConfiguration class.
        /// </summary>
        public JobPackageConfiguration(string configSource, string name, string uuid)
        {
            ConfigSource = configSource;
            Name = name;
            Uuid = Guid.Parse(uuid);
        }

        /// <summary>The package file.</summary>
        public string ConfigSource { get; }

        /// <summary>The package's name.</summary>
        public string Name { get; }

        /// <summary>The package's identifier.</summary>
        public Guid Uuid { get; }

        /// <summary>The job INIs added so far.</summary>
        public IList<string> JobConfigs
        {
            get { return _jobConfigs.AsReadOnly(); }
        }

        /// <summary>The source files added so far.</summary>
        public IList<string> SourceFiles
        {
            get { return _sourceFiles.AsReadOnly(); }
        }

        /// <summary>Adds a job INI.</summary>
        public void AddJobConfig(string jobConfigFile)
        {
            _jobConfigs.Add(jobConfigFile);
        }

        /// <summary>Adds a source file.</summary>
        public void AddSourceFile(string sourceFileName)
        {
            _sourceFiles.Add(sourceFileName);
        }
    }
}

namespace IXVEVO.Models.DeliveryAndStatus.Events
{
    using IXVEVO.Models.DeliveryAndStatus.Filter;
    using IXVEVO.Models.EndPoints.Interfaces;
    using IXVEVO.Models.Events.Interfaces;

    /// <summary>
    /// A job's state and the bytes it delivered so far.
    /// </summary>
    public class JobStateEvent : IEvent
    {
        /// <summary>Initializes a new instance of the JobStateEvent class.</summary>
        public JobStateEvent(object source, ContentJobState state, ulong byteCount)
        {
            Source = source;
            State = state;
            ByteCount = byteCount;
        }

        /// <summary>The job.</summary>
        public object Source { get; }

        /// <summary>The job's state.</summary>
        public ContentJobState State { get; }

        /// <summary>The bytes delivered so far.</summary>
        public ulong ByteCount { get; }
    }

    /// <summary>
    /// A change of a delivery's endpoint.
    /// </summary>
    public class DeliveryJobEvent : IEvent
    {
        /// <summary>Initializes a new instance of the DeliveryJobEvent class.</summary>
        public DeliveryJobEvent(object source, IEndPoint<IEvent> deliveryEndPoint)
        {
            Source = source;
            DeliveryEndPoint = deliveryEndPoint;
        }

        /// <summary>The delivery (or the endpoint itself, when raised by the endpoint).</summary>
        public object Source { get; }

        /// <summary>The endpoint whose status changed.</summary>
        public IEndPoint<IEvent> DeliveryEndPoint { get; }
    }

    /// <summary>
    /// A filter's progress.
    /// </summary>
    public class ContentJobFilterStateEvent : IEvent
    {
        /// <summary>Initializes a new instance of the ContentJobFilterStateEvent class.</summary>
        public ContentJobFilterStateEvent(object source, FilterState state, uint bytes)
        {
            Source = source;
            State = state;
            Bytes = bytes;
        }

        /// <summary>The filter.</summary>
        public object Source { get; }

        /// <summary>The filter's state.</summary>
        public FilterState State { get; }

        /// <summary>The bytes of this step.</summary>
        public uint Bytes { get; }
    }
}

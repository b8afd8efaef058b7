using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Events;
using IXVEVO.Models.DeliveryAndStatus.Filter;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Factory;
using IXVEVO.Models.Factory.Interfaces;
using IXVEVO.Models.Streams.Interfaces;

namespace IXVEVO.Models.DeliveryAndStatus
{
    /// <summary>
    /// Copies its input to its output unchanged.
    /// </summary>
    public class PassthroughContentJobFilter : ContentJobFilter
    {
        /// <summary>
        /// Initializes a new instance of the PassthroughContentJobFilter class.
        /// </summary>
        public PassthroughContentJobFilter(IJobConfiguration jobConfig, string mimeType)
            : base(jobConfig, 20480)
        {
            MimeType = mimeType;
        }

        /// <inheritdoc/>
        protected override async Task<bool> ProcessDataAsync(IDataWriteStream write, byte[] buffer, int count, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(write, "write");
            if (count > 0)
            {
                await write.WriteAsync(buffer, count, cancelToken);
                TotalBytesWritten += (uint)count;
                NotifyOnNext(new ContentJobFilterStateEvent(this, State = FilterState.Processing, (uint)count));
            }
            if (ReadDone)
            {
                write.WriteDone();
                WriteDone = true;
                NotifyOnNext(new ContentJobFilterStateEvent(this, State = FilterState.WriteComplete, TotalBytesWritten));
            }
            return true;
        }
    }

    /// <summary>
    /// Builds the filter chain of a job; registered under IContentJobFilter.
    /// </summary>
    public abstract class ContentJobFilterFactory : IFactory
    {
        /// <summary>
        /// Builds the job's filters in chain order, or gives null when there are none.
        /// </summary>
        public virtual List<IContentJobFilter<IEvent>> CreateFilters(IJobConfiguration jobConfig, ICancelToken cancelToken)
        {
            var filters = new List<IContentJobFilter<IEvent>>();
            return PopulateFilterList(filters, jobConfig, cancelToken) ? filters : null;
        }

        /// <summary>
        /// Adds the job's filters to the list.
        /// </summary>
        /// <returns>Whether the filters were created</returns>
        protected abstract bool PopulateFilterList(List<IContentJobFilter<IEvent>> filters, IJobConfiguration jobConfig, ICancelToken cancelToken);
    }

    /// <summary>
    /// Opens a job's content (ContentFolder + SourceFile) through the Stream factory; registered under IContentSource.
    /// </summary>
    public class ContentSourceFactory : IFactory
    {
        /// <summary>
        /// Opens the job's content.
        /// </summary>
        /// <exception cref="FileNotFoundException">The content file does not exist.</exception>
        public virtual IContentSource CreateContentSource(IJobConfiguration jobConfig)
        {
            Validator.ThrowIfNull(jobConfig, "jobConfig");
            string source = jobConfig.ContentFolder + jobConfig.SourceFile;
            var streamFactory = (StreamFactory)FactorySingleton.GetFactory(typeof(Stream));
            Stream stream = streamFactory.CreateInputStream(source);
            if (stream == null)
            {
                throw new FileNotFoundException("Source file not found: " + source, source);
            }
            return new StreamContentSource(stream);
        }

        private sealed class StreamContentSource : IContentSource
        {
            private readonly Stream _stream;

            public StreamContentSource(Stream stream)
            {
                _stream = stream;
            }

            public Task<int> ReadAsync(byte[] buffer, int count, ICancelToken cancelToken)
            {
                return _stream.ReadAsync(buffer, 0, count);
            }

            public void Dispose()
            {
                _stream.Dispose();
            }
        }
    }
}

using System;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Observe;
using IXVEVO.Models.Streams.Interfaces;

namespace IXVEVO.Models.DeliveryAndStatus.Filter
{
    /// <summary>
    /// The states of a filter.
    /// </summary>
    public enum FilterState
    {
        Idle,
        Processing,
        ReadComplete,
        WriteComplete
    }

    /// <summary>
    /// A stage of a job: reads its input into Buffer and hands each chunk to ProcessDataAsync,
    /// which writes the filtered bytes to the next stage.
    /// </summary>
    public abstract class ContentJobFilter : Observable, IContentJobFilter<IEvent>
    {
        /// <summary>
        /// Initializes a new instance of the ContentJobFilter class.
        /// </summary>
        protected ContentJobFilter(IJobConfiguration jobConfig, int bufferSize)
        {
            JobConfig = jobConfig;
            MimeType = jobConfig.MimeType;
            Buffer = new byte[bufferSize];
        }

        /// <summary>The buffer the input is read into.</summary>
        public byte[] Buffer { get; }

        /// <summary>The MIME type of the filter's output.</summary>
        public string MimeType { get; set; }

        /// <summary>The job's settings.</summary>
        public IJobConfiguration JobConfig { get; }

        /// <summary>The filter's state.</summary>
        public FilterState State { get; set; }

        /// <summary>Whether the end of the input was read.</summary>
        public bool ReadDone { get; set; }

        /// <summary>Whether the output was completed.</summary>
        public bool WriteDone { get; set; }

        /// <summary>The bytes written to the output.</summary>
        public uint TotalBytesWritten { get; set; }

        /// <inheritdoc/>
        public virtual bool Execute(StateOperation operation)
        {
            return true;
        }

        /// <summary>
        /// Reads the input until its end (ReadDone, with a last call of count 0), the filter asks to
        /// stop, or the job is cancelled. A filter that stops without completing its output reports
        /// an error, unless the job was cancelled.
        /// </summary>
        public virtual async Task<bool> RunAsync(IContentSource input, IDataWriteStream output, ICancelToken cancelToken)
        {
            bool more = true;
            while (more && !ReadDone && !WasCancelled(cancelToken))
            {
                int count = await input.ReadAsync(Buffer, Buffer.Length, cancelToken);
                ReadDone = count == 0;
                more = await ProcessDataAsync(output, Buffer, count, cancelToken);
            }

            if (!WriteDone && !WasCancelled(cancelToken))
            {
                NotifyOnError(new InvalidOperationException(GetType().Name + " stopped before its output was complete."));
            }
            return WriteDone;
        }

        /// <summary>
        /// Filters count bytes of the buffer into the output.
        /// </summary>
        /// <returns>false to stop the filter</returns>
        protected abstract Task<bool> ProcessDataAsync(IDataWriteStream write, byte[] buffer, int count, ICancelToken cancelToken);

        /// <summary>
        /// Gets whether the token asks the job to stop.
        /// </summary>
        protected bool WasCancelled(ICancelToken cancelToken)
        {
            return cancelToken != null && cancelToken.IsCancellationRequested;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Factory.Interfaces;
using IXVEVO.Models.Streams.Interfaces;

namespace IXVEVO.Models.Streams.Interfaces
{
    /// <summary>
    /// The writing side of a stage: bytes go in, then the end is signaled.
    /// </summary>
    public interface IDataWriteStream
    {
        /// <summary>Writes count bytes of the buffer.</summary>
        Task WriteAsync(byte[] buffer, int count, ICancelToken cancelToken);

        /// <summary>Signals that nothing more will be written.</summary>
        void WriteDone();
    }

    /// <summary>
    /// A blocking pipe between two stages: one writes, the other reads.
    /// </summary>
    public interface ISynchronizedDataStream : IDataWriteStream, IContentSource
    {
    }
}

namespace IXVEVO.Models.Streams
{
    /// <summary>
    /// Creates the pipes between the stages of a job.
    /// </summary>
    public class DataStreamFactory : IFactory
    {
        /// <summary>
        /// Creates a pipe that holds a few written chunks before the writer waits for the reader.
        /// </summary>
        public virtual ISynchronizedDataStream CreateDataStream()
        {
            return new SynchronizedDataStream();
        }

        private sealed class SynchronizedDataStream : ISynchronizedDataStream
        {
            private const int WAIT_MILLISECONDS = 100;
            private readonly BlockingCollection<byte[]> _chunks = new BlockingCollection<byte[]>(8);
            private byte[] _current;
            private int _offset;

            public Task WriteAsync(byte[] buffer, int count, ICancelToken cancelToken)
            {
                var chunk = new byte[count];
                Array.Copy(buffer, chunk, count);
                return Task.Run(() =>
                {
                    while (!_chunks.TryAdd(chunk, WAIT_MILLISECONDS))
                    {
                        ThrowIfCancelled(cancelToken);
                    }
                });
            }

            public void WriteDone()
            {
                _chunks.CompleteAdding();
            }

            public Task<int> ReadAsync(byte[] buffer, int count, ICancelToken cancelToken)
            {
                return Task.Run(() =>
                {
                    while (_current == null || _offset == _current.Length)
                    {
                        if (_chunks.IsCompleted)
                        {
                            return 0;
                        }
                        _offset = 0;
                        _chunks.TryTake(out _current, WAIT_MILLISECONDS);
                        ThrowIfCancelled(cancelToken);
                    }
                    int read = Math.Min(count, _current.Length - _offset);
                    Array.Copy(_current, _offset, buffer, 0, read);
                    _offset += read;
                    return read;
                });
            }

            public void Dispose()
            {
                _chunks.Dispose();
            }

            private static void ThrowIfCancelled(ICancelToken cancelToken)
            {
                if (cancelToken != null && cancelToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }
            }
        }
    }
}

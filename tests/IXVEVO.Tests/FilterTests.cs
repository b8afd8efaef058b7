/*
 * Tests native filter plug-ins loaded from sdkfilter.dll, and the ContentJobFilter loop beneath
 * them. Each filter is an ini section named in Filters_t and built by Filter. Jobs run either in a
 * host process watching a jobs folder or in this process through JobRecorder, and Convert rebuilds
 * the output the plug-in is expected to write. The last two tests run StoppingFilter over
 * in-memory pipes to show how the base class feeds chunks, detects the end of input and reports a
 * filter that quits early.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Filter;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Streams;
using IXVEVO.Models.Streams.Interfaces;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// Native filter plug-ins (SDK, SDKConverter, MTI) and the filter rules they rest on.
    /// </summary>
    public class FilterTests
    {
        private const string Source = "hello filters\nsecond line\n";

        /// <summary>
        /// Every section gets the InitJobStreaming export; extra key lines such as mime types
        /// follow it.
        /// </summary>
        private static string[] Filter(string section, string type, string dll, params string[] more)
        {
            return new[] { "[" + section + "]", "FilterType_t=" + type, "FilterDll_t=" + dll, "FilterExport_t=InitJobStreaming" }.Concat(more).ToArray();
        }

        /// <summary>What the stand-in plug-in makes of its input.</summary>
        private static string Convert(string header, string input)
        {
            // For Source, which is 26 bytes, the result is the header, then HELLO FILTERS and
            // SECOND LINE on their own lines, then "[end bytes=26]" and a newline.
            return header + input.ToUpperInvariant() + "[end bytes=" + Encoding.UTF8.GetByteCount(input) + "]\n";
        }

        [Fact]
        public void JobWithTwoFilters_TurnsItsContentThroughBoth_InOrder()
        {
            using (var dir = new TempFolder())
            {
                string jobs = dir.Path + "jobs/";
                // A converts text/plain to application/pdf with the SDKConverter type. B is the
                // MTI type, and its SetJobConfigFile export gets the job's ini file.
                string[] config = new[] { "MimeType_t=text/plain", "Filters_t=A;B", "DeliveryType_t=File", "DestFileName_t=" + dir.Path + "out" }
                    .Concat(Filter("A", "SDKConverter", "sdkfilter.dll", "InputMimeType_t=text/plain", "MimeType_t=application/pdf"))
                    .Concat(Filter("B", "MTI", "sdkfilter.dll", "MtiJobConfigExport_t=SetJobConfigFile", "MimeType_t=application/vnd.hp-pcl")).ToArray();
                string ini = dir.WriteJob("content", "J", Encoding.UTF8.GetBytes(Source), config);
                using (var host = new HostProcess(jobs, dir.Path))
                {
                    dir.WritePackage(jobs + "p.hpjpkg", true, ini);
                    Assert.True(HostProcess.WaitFor(() => !Directory.Exists(dir.Path + "content")));
                    host.Stop();
                }
                // Only the SDKConverter pass reports input and output mime types; the MTI pass
                // reports none but names the job ini as its config. B runs over A's whole output,
                // so A's header is upper-cased as well.
                string afterA = Convert("[sdkfilter job=1 in=text/plain out=application/pdf ticket= accounting= config=]\n", Source);
                string afterB = Convert("[sdkfilter job=1 in= out= ticket= accounting= config=" + ini + "]\n", afterA);
                Assert.Equal(afterB, File.ReadAllText(dir.Path + "out"));
            }
        }

        [Fact]
        public void PackageWithAnUnsupportedFilterType_IsRemovedAsABadPackage()
        {
            using (var dir = new TempFolder())
            {
                string jobs = dir.Path + "jobs/";
                string ini = dir.WriteJob("content", "J", Encoding.UTF8.GetBytes(Source),
                    new[] { "MimeType_t=text/plain", "Filters_t=A", "DeliveryType_t=File", "DestFileName_t=" + dir.Path + "out" }
                        .Concat(Filter("A", "Bogus", "sdkfilter.dll")).ToArray());
                using (var host = new HostProcess(jobs, dir.Path))
                {
                    dir.WritePackage(jobs + "p.hpjpkg", true, ini);
                    // An unknown filter type makes the host drop the package file without
                    // delivering anything.
                    Assert.True(HostProcess.WaitFor(() => !File.Exists(jobs + "p.hpjpkg")));
                    host.Stop();
                }
                Assert.False(File.Exists(dir.Path + "out"));
            }
        }

        [Fact]
        public void FilterWhosePlugInIsMissing_EndsTheJobInError()
        {
            using (var dir = new TempFolder())
            {
                string ini = dir.WriteJob("content", "J", Encoding.UTF8.GetBytes(Source),
                    new[] { "MimeType_t=text/plain", "Filters_t=A", "DeliveryType_t=File", "DestFileName_t=" + dir.Path + "out" }
                        .Concat(Filter("A", "SDK", "missing.dll")).ToArray());
                var recorder = new JobRecorder();
                // The missing dll ends the job in Error with exactly one error, which says the
                // output stopped before it was complete.
                Assert.Equal(ContentJobState.Error, JobRecorder.Run(ini, recorder));
                Assert.Contains("stopped before its output was complete", recorder.Errors.Single().Message);
            }
        }

        [Fact]
        public void CancellingAStreamingJob_ReachesThePlugInsCancelStreaming()
        {
            using (var dir = new TempFolder())
            {
                // Port 0 lets the system choose a free port, and the job's port key is set from
                // it.
                var printer = new TcpListener(IPAddress.Loopback, 0);
                printer.Start();
                string record = dir.Path + "record";
                // The plug-in writes the calls it receives to this file, which is how the test
                // sees InitJobStreaming and CancelStreaming.
                Environment.SetEnvironmentVariable("SDKFILTER_RECORD", record);
                try
                {
                    // 8 MiB of content is more than the socket can buffer, so the delivery blocks
                    // while the printer never reads.
                    string ini = dir.WriteJob("content", "J", new byte[8 << 20],
                        new[] { "MimeType_t=text/plain", "Filters_t=A", "DeliveryType_t=TcpIp", "Address_t=127.0.0.1",
                                "port=" + ((IPEndPoint)printer.LocalEndpoint).Port }.Concat(Filter("A", "SDK", "sdkfilter.dll")).ToArray());
                    var recorder = new JobRecorder();
                    ContentJob job = JobRecorder.Build(ini, recorder);
                    Task.Run(() => job.StartAsync());
                    using (TcpClient accepted = printer.AcceptTcpClient())
                    {
                        // The printer reads nothing, so the plug-in blocks in its output callback.
                        Assert.True(HostProcess.WaitFor(() => File.Exists(record) && File.ReadAllText(record).Contains("InitJobStreaming")));
                        // A short pause lets the plug-in settle into its blocked write before the
                        // cancel.
                        Thread.Sleep(500);
                        Assert.True(job.Execute(StateOperation.CancelJob));
                        // Completion must arrive within 10 seconds even though the printer never
                        // read anything.
                        Assert.True(recorder.Completed.Wait(10000));
                    }
                    Assert.Equal(ContentJobState.Canceled, job.State);
                    Assert.Contains("CancelStreaming job=", File.ReadAllText(record));
                }
                finally
                {
                    // Clears the variable so later tests that load the plug-in do not record.
                    Environment.SetEnvironmentVariable("SDKFILTER_RECORD", null);
                    printer.Stop();
                }
            }
        }

        /// <summary>A filter that copies a given number of chunks, then asks to stop.</summary>
        private class StoppingFilter : ContentJobFilter
        {
            public int Calls;
            public int LastCount = -1;
            private readonly int _stopAfter;

            /// <summary>
            /// The base gets a chunk size of 4, so ten bytes arrive as 4, 4 and 2, followed by a
            /// final call with 0.
            /// </summary>
            public StoppingFilter(int stopAfter)
                : base(new JobConfiguration(), 4)
            {
                _stopAfter = stopAfter;
            }

            /// <summary>
            /// Returns false, asking the base to stop, once Calls reaches the limit. When ReadDone
            /// is set, it also ends the output stream and sets WriteDone.
            /// </summary>
            protected override async Task<bool> ProcessDataAsync(IDataWriteStream write, byte[] buffer, int count, ICancelToken cancelToken)
            {
                Calls++;
                LastCount = count;
                await write.WriteAsync(buffer, count, cancelToken);
                if (ReadDone)
                {
                    write.WriteDone();
                    WriteDone = true;
                }
                return Calls < _stopAfter;
            }
        }

        /// <summary>
        /// Fills a pipe and marks it done, so readers reach its end after the text.
        /// </summary>
        private static ISynchronizedDataStream PipeOf(string text)
        {
            ISynchronizedDataStream pipe = new DataStreamFactory().CreateDataStream();
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            pipe.WriteAsync(bytes, bytes.Length, null).Wait();
            pipe.WriteDone();
            return pipe;
        }

        private static string ReadAll(IContentSource source)
        {
            var text = new StringBuilder();
            // A 3-byte buffer makes the reads cut across the filter's 4-byte chunks; reading stops
            // at the first 0.
            var buffer = new byte[3];
            int count;
            while ((count = source.ReadAsync(buffer, buffer.Length, null).Result) > 0)
            {
                text.Append(Encoding.ASCII.GetString(buffer, 0, count));
            }
            return text.ToString();
        }

        [Fact]
        public void Filter_ReadsToTheEndOfItsInput_AndEndsWithACallOfNoBytes()
        {
            var filter = new StoppingFilter(int.MaxValue);
            var output = new DataStreamFactory().CreateDataStream();
            var errors = new JobRecorder();
            filter.Subscribe(errors);
            Assert.True(filter.RunAsync(PipeOf("0123456789"), output, null).Result);
            // Four calls, the last carrying 0 bytes, show that the end of input arrives as an
            // empty call.
            Assert.Equal(4, filter.Calls);
            Assert.Equal(0, filter.LastCount);
            Assert.Equal("0123456789", ReadAll(output));
            Assert.Empty(errors.Errors);
        }

        [Fact]
        public void FilterThatStopsBeforeItsOutputIsComplete_ReportsAnError_UnlessCancelled()
        {
            var filter = new StoppingFilter(1);
            var errors = new JobRecorder();
            filter.Subscribe(errors);
            // Stopping after the first chunk leaves the output incomplete, so RunAsync returns
            // false and one error is raised.
            Assert.False(filter.RunAsync(PipeOf("0123456789"), new DataStreamFactory().CreateDataStream(), null).Result);
            Assert.Single(errors.Errors);

            using (var cancel = new IXVEVO.Models.Cancellation.CancelTokenSource())
            {
                var cancelled = new StoppingFilter(int.MaxValue);
                var none = new JobRecorder();
                cancelled.Subscribe(none);
                // Cancelled before the run starts: no call reaches the filter, RunAsync returns
                // false and no error is reported.
                cancel.Cancel();
                Assert.False(cancelled.RunAsync(PipeOf("0123456789"), new DataStreamFactory().CreateDataStream(), cancel.Token).Result);
                Assert.Equal(0, cancelled.Calls);
                Assert.Empty(none.Errors);
            }
        }
    }
}

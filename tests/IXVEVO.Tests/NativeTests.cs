using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Desktop.Models.EndPoints;
using IXVEVO.DeliveryAndStatus.Desktop.Models.EndPoints;
using IXVEVO.Models.Cancellation;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Models.DeliveryAndStatus.Events;
using IXVEVO.Models.EndPoints;
using IXVEVO.Models.Events;
using IXVEVO.Models.Properties;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// Native, IPP and pull-print delivery through the native job-delivery library, and the native device monitor.
    /// </summary>
    public class NativeTests
    {
        /// <summary>
        /// 70000 bytes of a repeating 0..252 pattern, so a delivery that drops, repeats or reorders
        /// any part fails the byte-for-byte match in Printer.Received.
        /// </summary>
        private static readonly byte[] Content = Enumerable.Range(0, 70000).Select(i => (byte)(i % 253)).ToArray();
        /// <summary>
        /// The status XML that answering printers send back once the sender closes its side;
        /// pull-print tests look for exactly this string in an XMLStatusEvent.
        /// </summary>
        private const string Answer = "<JobStatus><JobReleaseCode>4711</JobReleaseCode></JobStatus>";

        /// <summary>
        /// Each job gets its own content folder, "content" + name, so one job's folder can be
        /// checked for removal on its own. The extra lines follow the mime type, delivery type and
        /// address lines; for example, the IPP job adds an IPPPrintPath line naming the device to
        /// poll.
        /// </summary>
        private static string Job(TempFolder dir, string name, string type, string address, params string[] more)
        {
            return dir.WriteJob("content" + name, name, Content,
                new[] { "MimeType_t=application/octet-stream", "DeliveryType_t=" + type, "Address_t=" + address }.Concat(more).ToArray());
        }

        [Fact]
        public void NativeIppPplAndEpeJobs_DeliverTheirBytes_AndTheIppJobIsMonitored()
        {
            using (var dir = new TempFolder())
            using (var device = new Device("Ready"))
            using (Printer native = new Printer(), ipp = new Printer(held: true), ppl = new Printer(answer: Answer), epe = new Printer())
            {
                string jobs = dir.Path + "jobs/";
                string[] inis =
                {
                    Job(dir, "N", "Native", native.Address), Job(dir, "I", "IPPPrinter", ipp.Address, "IPPPrintPath=" + device.Address),
                    Job(dir, "P", "PPL", ppl.Address), Job(dir, "E", "Epe", epe.Address)
                };
                // The HostProcess constructor returns only after the host prints "Watching", so
                // the package below is written into a folder that is already watched.
                using (var host = new HostProcess(jobs, dir.Path))
                {
                    dir.WritePackage(jobs + "p.hpjpkg", true, inis);
                    // The held IPP printer reads nothing yet, so the IPP job is still running when
                    // the first poll is seen; this shows the monitor ran during that job.
                    Assert.True(HostProcess.WaitFor(() => device.Polls > 0));
                    ipp.Release();
                    Assert.True(native.Received(Content) && ipp.Received(Content) && ppl.Received(Content) && epe.Received(Content));
                    // Waiting for the Epe job's content folder to go before Stop keeps the host
                    // from being stopped in the middle of its cleanup.
                    Assert.True(HostProcess.WaitFor(() => !Directory.Exists(dir.Path + "contentE")));
                    host.Stop();
                }
            }
        }

        [Fact]
        public void WithTheEndPointMonitorDisabled_NoMonitorStarts_AndTheJobStillDelivers()
        {
            using (var dir = new TempFolder())
            using (var device = new Device("Ready"))
            using (var ipp = new Printer())
            {
                string jobs = dir.Path + "jobs/";
                string ini = Job(dir, "I", "IPPPrinter", ipp.Address, "IPPPrintPath=" + device.Address);
                // The value is split on '\' and '=' into key DAS, name EnableEndPointMonitor and
                // value 0, and is written as an int under the host's print settings.
                using (var host = new HostProcess(jobs, dir.Path, "DAS\\EnableEndPointMonitor=0"))
                {
                    dir.WritePackage(jobs + "p.hpjpkg", true, ini);
                    Assert.True(ipp.Received(Content));
                    host.Stop();
                }
                // Checked after the host stopped, so no poll happened at any point in the run.
                Assert.Equal(0, device.Polls);
            }
        }

        [Theory]
        [InlineData("PPL")]
        [InlineData("Epe")]
        public void PullPrintJob_PublishesTheServersAnswer_BeforeItCompletes(string type)
        {
            using (var dir = new TempFolder())
            using (Printer answering = new Printer(answer: Answer), silent = new Printer())
            {
                var recorder = new JobRecorder();
                // Run waits up to 20 s for OnCompleted before reading the job's state.
                Assert.Equal(ContentJobState.Completed, JobRecorder.Run(Job(dir, "A", type, answering.Address), recorder));
                var events = recorder.Events.ToList();
                int published = events.FindIndex(e => (e as XMLStatusEvent)?.StatusXml == Answer);
                int completed = events.FindIndex(e => (e as JobStateEvent)?.State == ContentJobState.Completed);
                // FindIndex gives -1 when nothing matches, so this fails if the answer was never
                // published or came after the Completed event.
                Assert.InRange(published, 0, completed);

                var quiet = new JobRecorder();
                Assert.Equal(ContentJobState.Completed, JobRecorder.Run(Job(dir, "S", type, silent.Address), quiet));
                // The silent printer sends nothing back, so no status XML may be published.
                Assert.Empty(quiet.Events.OfType<XMLStatusEvent>());
            }
        }

        [Fact]
        public void TwoIppJobsToOneAddress_RunOneAfterTheOther()
        {
            using (var dir = new TempFolder())
            using (var printer = new Printer(held: true))
            {
                var recorders = new[] { new JobRecorder(), new JobRecorder() };
                var jobs = recorders.Select((r, i) => JobRecorder.Build(Job(dir, "I" + i, "IPPPrinter", printer.Address), r)).ToArray();
                foreach (var job in jobs)
                {
                    Task.Run(() => job.StartAsync());
                }
                // A held printer accepts connections but reads nothing, so Accepted counts the
                // jobs that have connected so far.
                Assert.True(HostProcess.WaitFor(() => printer.Accepted == 1));
                // The second job gets a full second to connect; Accepted staying at 1 shows that
                // it waits for the first job to finish.
                Thread.Sleep(1000);
                Assert.Equal(1, printer.Accepted);
                printer.Release();
                Assert.All(recorders, r => Assert.True(r.Completed.Wait(20000)));
                Assert.All(jobs, job => Assert.Equal(ContentJobState.Completed, job.State));
                // Serve enqueues a connection's bytes only after the sender closes, which can
                // happen after the job reports completion, so this waits.
                Assert.True(HostProcess.WaitFor(() => printer.Jobs.Count(job => job.SequenceEqual(Content)) == 2));
            }
        }

        [Fact]
        public void NativeJobCancelledWhileTheLibraryEndsIt_IsCanceled_AndTheNextJobStillDelivers()
        {
            using (var dir = new TempFolder())
            using (Printer held = new Printer(held: true), next = new Printer())
            {
                var recorder = new JobRecorder();
                ContentJob job = JobRecorder.Build(Job(dir, "C", "Native", held.Address), recorder);
                Task.Run(() => job.StartAsync());
                // All bytes sent: the library's WriteEndPointDone now waits for the held printer's answer.
                Assert.True(HostProcess.WaitFor(() => recorder.Events.OfType<DeliveryJobEvent>().Any(e => e.DeliveryEndPoint.Status.Bytes == (ulong)Content.Length)));
                // Extra time so the job has reached the wait described above before the cancel
                // arrives.
                Thread.Sleep(500);
                // The cancel is accepted and the state is Canceled at once, while the library's
                // call is still blocked on the held printer.
                Assert.True(job.Execute(StateOperation.CancelJob));
                Assert.Equal(ContentJobState.Canceled, job.State);
                // Releasing lets the blocked call finish; the next native job then shows the
                // library still delivers after that cancel.
                held.Release();
                Assert.True(HostProcess.WaitFor(() => held.Jobs.Count == 1));
                Thread.Sleep(500);
                Assert.Equal(ContentJobState.Completed, JobRecorder.Run(Job(dir, "N", "Native", next.Address)));
                Assert.True(next.Received(Content));
            }
        }

        [Fact]
        public void MissingNativeLibrary_EndsTheJobInError()
        {
            using (var dir = new TempFolder())
            using (var printer = new Printer())
            {
                var recorder = new JobRecorder();
                ContentJob job = JobRecorder.Build(Job(dir, "N", "Native", printer.Address), recorder);
                string home = AppSettings.HomeDirectory;
                // This must come after Build, because Build calls UseProgramFolder and sets
                // HomeDirectory to the program folder. The temp folder holds no native library, so
                // loading it fails.
                AppSettings.HomeDirectory = dir.Path;
                try
                {
                    Task.Run(() => job.StartAsync());
                    Assert.True(recorder.Completed.Wait(20000));
                }
                finally
                {
                    // HomeDirectory is static, so the finally restores it for other tests even
                    // when the wait fails.
                    AppSettings.HomeDirectory = home;
                }
                Assert.Equal(ContentJobState.Error, job.State);
                // Exactly one error reaches OnError, and it is the failed library load.
                Assert.IsType<DllNotFoundException>(recorder.Errors.Single());
            }
        }

        [Fact]
        public void IppMonitor_ReportsTheDeviceStates_AndHearsOfConnectedEndPoints()
        {
            using (var device = new Device("MediaJam"))
            using (var printer = new Printer())
            using (var cancel = new CancelTokenSource())
            {
                var ipp = new IppsAuthDeliveryEndPoint(Delivery.Attributes("Address_t", printer.Address, "IPPPrintPath", device.Address), null, "Address_t");
                // This endpoint is never connected itself; it only receives the states the monitor
                // reports.
                var other = new TcpIpEndPoint(Delivery.Attributes("Address_t", "127.0.0.1"), null);
                Assert.True(ipp.ConnectAsync(cancel.Token).Result);
                using (var monitor = new IppEndPointMonitor(ipp))
                {
                    monitor.SetUpdateInterval(1);
                    // One endpoint is registered before the monitor starts and the other after, so
                    // both paths are covered.
                    monitor.EndPointConnected(other);
                    Assert.True(monitor.StartAsync().Result);
                    monitor.EndPointConnected(ipp);
                    Assert.True(HostProcess.WaitFor(() => other.Status.PhysicalState == PhysicalEndPointState.MediaJam));
                    Assert.Equal("MediaJam", other.Status.StatusMessage);
                    // The device name comes from the endpoint's own Address_t, not from the polled
                    // device.
                    Assert.Equal("127.0.0.1", other.Status.DeviceName);

                    // A ready device is busy while the native endpoint is connected; a state that needs
                    // no attention carries no status XML.
                    device.Status = "Ready";
                    Assert.True(HostProcess.WaitFor(() => other.Status.PhysicalState == PhysicalEndPointState.Busy));
                    Assert.Null(other.Status.StatusMessage);
                    // Once the native endpoint disconnects, the same Ready device is reported as
                    // Ready instead of Busy.
                    monitor.EndPointDisconnected(ipp);
                    Assert.True(HostProcess.WaitFor(() => other.Status.PhysicalState == PhysicalEndPointState.Ready));

                    // Stopping the device's listener makes the next poll fail, which is reported
                    // as Offline.
                    device.Dispose();
                    Assert.True(HostProcess.WaitFor(() => other.Status.PhysicalState == PhysicalEndPointState.Offline));
                }
                ipp.Dispose();
            }
        }

        [Fact]
        public void IppMonitor_HoldsItsReportsWhilePaused_AndTakesANewIntervalWhileRunning()
        {
            using (var device = new Device("Ready"))
            {
                // Nothing listens on this address and the endpoint is never connected; only the
                // device named by IPPPrintPath is polled.
                var ipp = new IppsAuthDeliveryEndPoint(Delivery.Attributes("Address_t", "127.0.0.1", "IPPPrintPath", device.Address), null, "Address_t");
                using (var monitor = new IppEndPointMonitor(ipp))
                {
                    monitor.EndPointConnected(ipp);
                    Assert.True(monitor.StartAsync().Result);
                    Assert.True(HostProcess.WaitFor(() => ipp.Status.PhysicalState == PhysicalEndPointState.Ready));
                    device.Status = "LidOpen";
                    // With the interval the monitor had before, the new LidOpen state has not been
                    // reported 2.5 s later.
                    Thread.Sleep(2500);
                    Assert.NotEqual(PhysicalEndPointState.LidOpen, ipp.Status.PhysicalState);
                    // The call is expected to return 1, and the new interval takes effect without
                    // a restart.
                    Assert.Equal(1u, monitor.SetUpdateInterval(1));
                    Assert.True(HostProcess.WaitFor(() => ipp.Status.PhysicalState == PhysicalEndPointState.LidOpen, 5));

                    // While paused, the MediaJam state must not replace LidOpen; after resuming it
                    // is reported within 5 s.
                    monitor.PauseMonitor(true);
                    device.Status = "MediaJam";
                    Thread.Sleep(2500);
                    Assert.Equal(PhysicalEndPointState.LidOpen, ipp.Status.PhysicalState);
                    monitor.PauseMonitor(false);
                    Assert.True(HostProcess.WaitFor(() => ipp.Status.PhysicalState == PhysicalEndPointState.MediaJam, 5));
                }
            }
        }

        [Fact]
        public void IppMonitorWithoutAnAddressToWatch_DoesNotStart()
        {
            // Without IPPPrintPath there is no device to poll, so StartAsync gives false and the
            // monitor is not running.
            var ipp = new IppsAuthDeliveryEndPoint(Delivery.Attributes("Address_t", "127.0.0.1"), null, "Address_t");
            using (var monitor = new IppEndPointMonitor(ipp))
            {
                Assert.False(monitor.StartAsync().Result);
                Assert.False(monitor.IsRunning());
            }
        }
    }
}

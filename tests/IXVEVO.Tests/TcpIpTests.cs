/*
 * Runs raw TCP/IP delivery end to end against a local test printer, checks that the endpoint
 * monitor sees the printer come and go, and checks the desktop connectivity service's adapter
 * lookup and network waits. Jobs are either written as job files and packaged for a host process,
 * or built and started directly with a JobRecorder that collects their events. The printer-limit
 * test turns off the global endpoint monitor while it runs and restores it afterwards, because the
 * monitor's polls would otherwise show up at the printer as extra connections.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using IXVEVO.Desktop.Models.EndPoints;
using IXVEVO.Desktop.Models.Network;
using IXVEVO.DeliveryAndStatus.Desktop.Models.EndPoints;
using IXVEVO.Models.Cancellation;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Models.DeliveryAndStatus.Events;
using IXVEVO.Models.EndPoints;
using IXVEVO.Models.Network.Interfaces;
using IXVEVO.Models.Properties;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// Raw TCP/IP delivery, its monitor, and the network connectivity service.
    /// </summary>
    public class TcpIpTests
    {
        /// <summary>
        /// 100000 bytes that repeat every 251 values, so a dropped, repeated or shifted block shows
        /// up as a mismatch in the byte comparisons below.
        /// </summary>
        private static readonly byte[] Content = Enumerable.Range(0, 100000).Select(i => (byte)(i % 251)).ToArray();

        private static string TcpIpJob(TempFolder dir, string name, byte[] content, int port)
        {
            return dir.WriteJob("content" + name, name, content, "MimeType_t=application/octet-stream", "DeliveryType_t=TcpIp",
                                "Address_t=127.0.0.1", "port=" + port);
        }

        [Fact]
        public void TcpIpJob_DeliversExactlyItsBytes_AndLogsTheEndpointStates()
        {
            using (var dir = new TempFolder())
            using (var printer = new Printer())
            {
                // The log sits in "content" plus the job name, so job "J" logs to
                // contentJ/job.log.
                string jobs = dir.Path + "jobs/", log = dir.Path + "contentJ/job.log";
                string ini = TcpIpJob(dir, "J", Content, printer.Port);
                using (var host = new HostProcess(jobs, dir.Path, "IXVEVO ePrint APP\\JobDirLifetime=60000"))
                {
                    dir.WritePackage(jobs + "p.hpjpkg", true, ini);
                    Assert.True(printer.Received(Content));
                    // The test treats "bye" in the log as the end of the job's logging, so it
                    // waits for it before stopping the host and reading the log.
                    Assert.True(HostProcess.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("bye")));
                    host.Stop();
                }
                // The monitor's polls reach the printer as connections without data.
                Assert.All(printer.Jobs.Where(job => !job.SequenceEqual(Content)), job => Assert.Empty(job));
                string text = File.ReadAllText(log);
                // The log must show each endpoint state in order of progress: Success with nothing
                // sent, Sending, then Complete and the job's Completed, both at the full 100000
                // bytes.
                Assert.Contains("endpoint=Success; bytes=0", text);
                Assert.Contains("endpoint=Sending; bytes=", text);
                Assert.Contains("endpoint=Complete; bytes=100000", text);
                Assert.Contains(": Completed; bytes=100000", text);
            }
        }

        [Fact]
        public void JobWhosePrinterRefusesTheConnection_EndsInError()
        {
            using (var dir = new TempFolder())
            {
                // A port that refuses connections, so the job fails at connect time rather than
                // partway through sending.
                int port = Printer.RefusingPort();
                var recorder = new JobRecorder();
                // Run returns the job's final state, and the recorder must hold exactly one error
                // naming the address it could not connect to.
                Assert.Equal(ContentJobState.Error, JobRecorder.Run(TcpIpJob(dir, "J", Content, port), recorder));
                Assert.Contains("Could not connect to 127.0.0.1", recorder.Errors.Single().Message);
            }
        }

        [Fact]
        public void FourJobsToOnePrinter_RunAtMostThreeAtOnce_AndTheFourthWaits()
        {
            // Monitor polls arrive at the printer as empty connections, so they would raise
            // printer.Accepted and spoil the count of three.
            bool monitor = AppSettings.EnableEndPointMonitor;
            AppSettings.EnableEndPointMonitor = false;
            try
            {
                using (var dir = new TempFolder())
                using (var printer = new Printer(held: true))
                {
                    // 8 << 20 is 8,388,608 bytes per job; the held printer does not finish any of
                    // them until Release.
                    byte[] big = new byte[8 << 20];
                    var recorders = Enumerable.Range(0, 4).Select(i => new JobRecorder()).ToArray();
                    var jobs = recorders.Select((recorder, i) => JobRecorder.Build(TcpIpJob(dir, "J" + i, big, printer.Port), recorder)).ToArray();
                    foreach (var job in jobs)
                    {
                        Task.Run(() => job.StartAsync());
                    }
                    // Three connections accepted and one job reporting WaitingForDelivery show
                    // that three jobs are sending and the fourth is queued.
                    Assert.True(HostProcess.WaitFor(() => printer.Accepted == 3));
                    Assert.True(HostProcess.WaitFor(() => recorders.Any(r => r.Events.OfType<JobStateEvent>().Any(e => e.State == ContentJobState.WaitingForDelivery))));
                    // A second later the count must still be 3, which shows the fourth job is
                    // actually waiting and not just slow to connect.
                    System.Threading.Thread.Sleep(1000);
                    Assert.Equal(3, printer.Accepted);
                    printer.Release();
                    Assert.All(recorders, r => Assert.True(r.Completed.Wait(20000)));
                    Assert.All(jobs, job => Assert.Equal(ContentJobState.Completed, job.State));
                    // Once the printer is released, all four full-length payloads must arrive, the
                    // waiting job's included.
                    Assert.True(HostProcess.WaitFor(() => printer.Jobs.Count(job => job.Length == big.Length) == 4));
                }
            }
            finally
            {
                AppSettings.EnableEndPointMonitor = monitor;
            }
        }

        [Fact]
        public void Monitor_ReportsThePrinterReachable_ThenUnreachableAfterItStops()
        {
            var printer = new Printer();
            var endPoint = new TcpIpEndPoint(Delivery.Attributes("Address_t", "127.0.0.1", "port", printer.Port.ToString()), null);
            using (var monitor = new TcpIpEndPointMonitor(endPoint))
            {
                var recorder = new JobRecorder();
                monitor.Subscribe(recorder);
                monitor.EndPointConnected(endPoint);
                // Polls often, so the Ready and Offline changes show up within the WaitFor
                // timeouts.
                monitor.SetUpdateInterval(1);
                Assert.True(monitor.StartAsync().Result);
                Assert.True(HostProcess.WaitFor(() => endPoint.Status.PhysicalState == PhysicalEndPointState.Ready));
                // Disposing the printer closes its listener, so the next poll can no longer
                // connect.
                printer.Dispose();
                Assert.True(HostProcess.WaitFor(() => endPoint.Status.PhysicalState == PhysicalEndPointState.Offline));
                monitor.StopMonitor();
                // Exactly two events are expected, one for each state change waited for above.
                Assert.Equal(2, recorder.Events.OfType<DeliveryJobEvent>().Count());
            }
        }

        [Fact]
        public void EndPointWithoutAPort_UsesPort9100()
        {
            // With no "port" attribute the endpoint falls back to 9100.
            Assert.Equal(9100, new TcpIpEndPoint(Delivery.Attributes("Address_t", "127.0.0.1"), null).Port);
        }

        [Fact]
        public void ConnectivityService_FindsTheLoopbackAdapter_ByHostNameAndAddress()
        {
            var service = new DesktopConnectivityService();
            var adapters = service.GetAdapters();
            INetworkAdapter loopback = adapters.Single(adapter => adapter.Type == NetworkType.Loopback);
            Assert.Contains(adapters, adapter => adapter.State == NetworkConnectionState.Connected);
            Assert.Equal(loopback.Id, service.GetAdapterFromHostName("localhost").Id);
            Assert.Equal(loopback.Id, service.GetAdapterFromIpAddress(IPAddress.Loopback).Id);
            // The ".invalid" top-level domain is reserved and never resolves, so the lookup must
            // return null.
            Assert.Null(service.GetAdapterFromHostName("no-such-host.invalid"));
        }

        /// <summary>
        /// Sets the service's _isAvailable flag to false, so a wait for an address change cannot
        /// return until it is cancelled.
        /// </summary>
        private class UnavailableNetwork : DesktopConnectivityService
        {
            public UnavailableNetwork()
            {
                _isAvailable = false;
            }
        }

        [Fact]
        public void WaitForNetwork_ReturnsAtOnceWhenAvailable_AndFalseWhenCancelledWhileUnavailable()
        {
            var service = new DesktopConnectivityService();
            INetworkAdapter adapter = service.GetAdapters().First();
            using (var cancel = new CancelTokenSource())
            {
                // With the network available, the wait must finish within 5 seconds and return
                // true.
                Assert.True(service.WaitForNetworkAddressChangeAsync(adapter, cancel.Token).Wait(5000));
                Assert.True(service.WaitForNetworkAddressChangeAsync(adapter, cancel.Token).Result);

                var unavailable = new UnavailableNetwork();
                // Each wait blocks a thread on .Result, and LongRunning gives it a thread of its
                // own so the two waits cannot starve each other.
                Func<Task<bool>> wait = () => Task.Factory.StartNew(() => unavailable.WaitForNetworkAddressChangeAsync(adapter, cancel.Token).Result, TaskCreationOptions.LongRunning);
                Task<bool>[] waits = { wait(), wait() };
                // WaitAny returns -1 when the 500 ms run out, meaning neither wait has finished.
                Assert.Equal(-1, Task.WaitAny(waits, 500));
                cancel.Cancel();
                // A single Cancel on the shared token must release both waiters, and each must
                // return false.
                Assert.All(waits, wait => Assert.False(wait.Result));
            }
        }
    }
}

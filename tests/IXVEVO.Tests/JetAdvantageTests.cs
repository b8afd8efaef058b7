/*
 * Tests delivery through the SDK end point. One test sends a job through a host process to a local
 * Printer and reads the states the delivery logged. The rest build end points in this process,
 * with HostProcess.InFolder choosing the folder the program runs from. They cover adapter choice
 * by connection state, failure when the assembly is absent or the destination refuses, and how
 * observers subscribed to the end point receive events from the SDK's own end point object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using IXVEVO.Desktop.Models.EndPoints;
using IXVEVO.Desktop.Models.Network;
using IXVEVO.Models.Cancellation;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Models.DeliveryAndStatus.Events;
using IXVEVO.Models.EndPoints;
using IXVEVO.Models.Network;
using IXVEVO.Models.Network.Interfaces;
using IXVEVO.Models.Properties;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// JetAdvantage delivery through the SDK assembly.
    /// </summary>
    public class JetAdvantageTests
    {
        /// <summary>
        /// 30000 bytes cycling through the values 0 to 248, so the content is not a single repeated
        /// byte.
        /// </summary>
        private static readonly byte[] Content = Enumerable.Range(0, 30000).Select(i => (byte)(i % 249)).ToArray();

        private static string JetAdvantageJob(TempFolder dir, string destination)
        {
            return dir.WriteJob("content", "J", Content, "MimeType_t=application/pdf", "DeliveryType_t=JetAdvantage", "DestinationAddress=" + destination);
        }

        [Fact]
        public void JetAdvantageJob_DeliversItsBytes_AndLogsTheSdkEndPointsStates()
        {
            using (var dir = new TempFolder())
            using (var printer = new Printer())
            {
                string jobs = dir.Path + "jobs/", log = dir.Path + "content/job.log";
                string ini = JetAdvantageJob(dir, printer.Address);
                // The extra setting raises JobDirLifetime to 60000, so content/job.log is still
                // there to read after the job.
                using (var host = new HostProcess(jobs, dir.Path, "IXVEVO ePrint APP\\JobDirLifetime=60000"))
                {
                    dir.WritePackage(jobs + "p.hpjpkg", true, ini);
                    Assert.True(printer.Received(Content));
                    Assert.True(HostProcess.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("bye")));
                    host.Stop();
                }
                string text = File.ReadAllText(log);
                // The log records the end point at Success with 0 bytes, then at Complete with all
                // 30000, and the job as Completed with 30000.
                Assert.Contains("endpoint=Success; bytes=0", text);
                Assert.Contains("endpoint=Complete; bytes=30000", text);
                Assert.Contains(": Completed; bytes=30000", text);
            }
        }

        [Fact]
        public void EndPoint_PicksAConnectedAdapter_BeforeAnIdleOne_BeforeADisabledOne()
        {
            // Builds an end point over Ethernet adapters with the given states, named eth0, eth1
            // and so on by position, and returns the adapter it picked.
            Func<NetworkConnectionState[], INetworkAdapter> pick = states =>
                new JetAdvantageEndPoint(Delivery.Attributes("DestinationAddress", "127.0.0.1:1"), new Adapters(NetworkType.Ethernet, states), "test").NetworkAdapter;
            // A connected adapter beats an idle one, and among idle ones the first is taken. A
            // disabled adapter is chosen only when nothing better exists, and a list holding only
            // a Down adapter gives null.
            Assert.Equal("eth1", pick(new[] { NetworkConnectionState.Idle, NetworkConnectionState.Connected }).Name);
            Assert.Equal("eth1", pick(new[] { NetworkConnectionState.Disabled, NetworkConnectionState.Idle, NetworkConnectionState.Idle }).Name);
            Assert.Equal("eth0", pick(new[] { NetworkConnectionState.Disabled, NetworkConnectionState.Down }).Name);
            Assert.Null(pick(new[] { NetworkConnectionState.Down }));
            // With the real connectivity service, the adapter picked on the test machine is
            // connected.
            Assert.Equal(NetworkConnectionState.Connected,
                new JetAdvantageEndPoint(Delivery.Attributes("DestinationAddress", "127.0.0.1:1"), new DesktopConnectivityService(), "test").NetworkAdapter.State);
        }

        [Fact]
        public void WithoutTheSdkAssemblyBesideTheProgram_TheJobEndsInError()
        {
            using (var dir = new TempFolder())
            using (var printer = new Printer())
            {
                ContentJob job = null;
                var recorder = new JobRecorder();
                // The empty temp folder holds no SDK assembly, so the job must fail without the
                // printer ever accepting a connection.
                HostProcess.InFolder(dir.Path, () =>
                {
                    job = JobRecorder.Build(JetAdvantageJob(dir, printer.Address), recorder);
                    Task.Run(() => job.StartAsync());
                    Assert.True(recorder.Completed.Wait(20000));
                });
                Assert.Equal(ContentJobState.Error, job.State);
                Assert.Equal(0, printer.Accepted);
            }
        }

        [Fact]
        public void RefusedDestination_EndsTheJobInError_AndAWriteWithoutAConnectionReportsError()
        {
            using (var dir = new TempFolder())
            using (var cancel = new CancelTokenSource())
            {
                // RefusingPort gives a port where connections are refused.
                string address = "127.0.0.1:" + Printer.RefusingPort();
                HostProcess.InFolder(HostProcess.ProgramFolder, () =>
                {
                    Assert.Equal(ContentJobState.Error, JobRecorder.Run(JetAdvantageJob(dir, address)));

                    var endPoint = new JetAdvantageEndPoint(Delivery.Attributes("DestinationAddress", address), new Adapters(NetworkType.Ethernet), "test");
                    Assert.False(endPoint.ConnectAsync(cancel.Token).Result);
                    // A write after the failed connect does not throw; it puts the end point into
                    // Error.
                    endPoint.WriteAsync(Content, 10, cancel.Token).Wait();
                    Assert.Equal(EndPointState.Error, endPoint.Status.State);
                });
            }
        }

        [Fact]
        public void Observers_MoveToTheSdkEndPoint_AndAreToldOnce()
        {
            using (var printer = new Printer())
            using (var cancel = new CancelTokenSource())
            {
                HostProcess.InFolder(HostProcess.ProgramFolder, () =>
                {
                    var endPoint = new JetAdvantageEndPoint(Delivery.Attributes("DestinationAddress", printer.Address), new Adapters(NetworkType.Ethernet, NetworkConnectionState.Connected), "test");
                    var recorder = new JobRecorder();
                    endPoint.Subscribe(recorder);
                    Assert.True(endPoint.ConnectAsync(cancel.Token).Result);
                    endPoint.WriteAsync(Content, Content.Length, cancel.Token).Wait();
                    endPoint.WriteDone();
                    // Completed is already set when WriteDone returns.
                    Assert.True(recorder.Completed.IsSet);
                    var states = recorder.Events.OfType<DeliveryJobEvent>().Select(e => e.DeliveryEndPoint).ToList();
                    // Every delivery event carries the SDK's end point, not the one subscribed to,
                    // and there are three of them. The outer end point still reaches Complete.
                    Assert.All(states, sdk => Assert.NotSame(endPoint, sdk));
                    Assert.Equal(3, states.Count);
                    Assert.Equal(EndPointState.Complete, endPoint.Status.State);
                    endPoint.Dispose();
                });
                // The printer must have received all 30000 bytes.
                Assert.True(printer.Received(Content));
            }
        }

        [Fact]
        public void Observers_StayWithTheEndPoint_AfterAFailedConnect_AndAfterADisconnect()
        {
            using (var printer = new Printer())
            using (var cancel = new CancelTokenSource())
            {
                HostProcess.InFolder(HostProcess.ProgramFolder, () =>
                {
                    var refused = new JetAdvantageEndPoint(Delivery.Attributes("DestinationAddress", "127.0.0.1:" + Printer.RefusingPort()), new Adapters(NetworkType.Ethernet), "test");
                    var recorder = new JobRecorder();
                    refused.Subscribe(recorder);
                    Assert.False(refused.ConnectAsync(cancel.Token).Result);
                    Assert.False(refused.ConnectAsync(cancel.Token).Result);
                    // Each failed connect reports one Error event to the same recorder, so the
                    // subscription survives a failure.
                    Assert.Equal(2, recorder.Events.OfType<DeliveryJobEvent>().Count(e => e.DeliveryEndPoint.Status.State == EndPointState.Error));

                    var endPoint = new JetAdvantageEndPoint(Delivery.Attributes("DestinationAddress", printer.Address), new Adapters(NetworkType.Ethernet), "test");
                    recorder = new JobRecorder();
                    endPoint.Subscribe(recorder);
                    Assert.True(endPoint.ConnectAsync(cancel.Token).Result);
                    // After a disconnect and a new connect, WriteDone still completes the
                    // recorder, so observers follow the end point across reconnects.
                    endPoint.Disconnect();
                    Assert.True(endPoint.ConnectAsync(cancel.Token).Result);
                    endPoint.WriteDone();
                    Assert.True(recorder.Completed.IsSet);
                    endPoint.Dispose();
                });
            }
        }
    }
}

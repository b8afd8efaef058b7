/*
 * Tests wireless direct delivery: which jobs the service accepts, how it claims and releases its
 * single endpoint, loading and releasing the native WLAN library, a full job delivered through it,
 * and a job that waits with no wireless adapter until the inactive-job timeout cancels it. Most
 * tests fake the adapter list with Adapters. The library check reads the process's own memory map,
 * so it only works where /proc exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Desktop.Models.Network;
using IXVEVO.Models.Cancellation;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Network;
using IXVEVO.Models.Network.Interfaces;
using IXVEVO.Models.Properties;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// Wireless direct delivery.
    /// </summary>
    public class WirelessDirectTests
    {
        private static bool WlanLibraryLoaded()
        {
            // On Linux, /proc/self/maps lists every file mapped into this process, so the
            // library's name appears there only while it is loaded.
            return File.ReadAllText("/proc/self/maps").Contains("hpwlanmanager.dll");
        }

        [Fact]
        public void CanDeliverJob_NeedsAnSsid_AConnectedWirelessAdapter_AndAFreeEndPoint()
        {
            JobRecorder.UseProgramFolder();
            using (var connected = new WirelessDirectDeliveryService(new Adapters(NetworkType.Wireless, NetworkConnectionState.Connected)))
            using (var idle = new WirelessDirectDeliveryService(new Adapters(NetworkType.Wireless, NetworkConnectionState.Idle)))
            using (var here = new WirelessDirectDeliveryService(new DesktopConnectivityService()))
            using (var cancel = new CancelTokenSource())
            {
                // The job must have a DWSSID attribute and the adapter must be a Connected
                // wireless one; an Idle adapter is turned down.
                Assert.True(connected.CanDeliverJob(Delivery.Attributes("DWSSID", "DIRECT-printer")));
                Assert.False(connected.CanDeliverJob(Delivery.Attributes()));
                Assert.False(idle.CanDeliverJob(Delivery.Attributes("DWSSID", "DIRECT-printer")));
                // The real connectivity service is expected to report no connected wireless
                // adapter on the test machine, so it declines.
                Assert.False(here.CanDeliverJob(Delivery.Attributes("DWSSID", "DIRECT-printer")));

                var endPoint = connected.TryCreateEndPointAsync(new ContentJobDelivery(Delivery.Attributes("DWSSID", "DIRECT-printer"), connected), cancel.Token).Result;
                // While an endpoint from this service is still held, a job for another SSID is
                // turned down until ReleaseEndPoint frees it.
                Assert.False(connected.CanDeliverJob(Delivery.Attributes("DWSSID", "DIRECT-other")));
                connected.ReleaseEndPoint(endPoint);
                Assert.True(connected.CanDeliverJob(Delivery.Attributes("DWSSID", "DIRECT-other")));
            }
        }

        [Fact]
        public void SsidThatCannotBeActivated_IsRemovedAgain_AndTheLibraryIsReleasedWithTheService()
        {
            JobRecorder.UseProgramFolder();
            // 40 characters is more than the 32-byte SSID limit in 802.11, so this SSID cannot be
            // activated.
            string tooLong = new string('S', 40);
            using (var service = new WirelessDirectDeliveryService(new Adapters(NetworkType.Wireless, NetworkConnectionState.Connected)))
            {
                Assert.False(service.CanDeliverJob(Delivery.Attributes("DWSSID", tooLong)));
                Assert.True(service.CanDeliverJob(Delivery.Attributes("DWSSID", "DIRECT-kept")));
                using (var manager = new NativeWlanManager())
                {
                    // Removing the long SSID fails because the service already removed it after
                    // the failed activation, while the accepted SSID is still there to remove.
                    Assert.False(manager.RemoveWlan(tooLong));
                    Assert.True(manager.RemoveWlan("DIRECT-kept"));
                }
                // The library stays loaded while the service is alive and is gone once the service
                // is disposed.
                Assert.True(WlanLibraryLoaded());
            }
            Assert.False(WlanLibraryLoaded());
        }

        [Fact]
        public void WithAConnectedWirelessAdapter_AJobIsDelivered_AndMonitored()
        {
            using (var dir = new TempFolder())
            using (var printer = new Printer(held: true))
            using (var device = new Device("Ready"))
            using (var service = new WirelessDirectDeliveryService(new Adapters(NetworkType.Wireless, NetworkConnectionState.Connected)))
            {
                JobRecorder.UseProgramFolder();
                byte[] content = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(dir.Path + "job.bin", content);
                var config = new JobConfiguration { Uuid = Guid.NewGuid(), ContentFolder = dir.Path, SourceFile = "job.bin", MimeType = "application/octet-stream" };
                // The printer's address is passed as DWSSID and the device's address as
                // IPPPrintPath, as the delivery service and monitor expect here.
                var delivery = new ContentJobDelivery(Delivery.Attributes("DeliveryType_t", "WirelessDirect", "DWSSID", printer.Address, "IPPPrintPath", device.Address), service);
                var job = new ContentJob(config, new List<IContentJobFilter<IEvent>> { new PassthroughContentJobFilter(config, config.MimeType) }, delivery);
                var recorder = new JobRecorder();
                job.Subscribe(recorder);
                Task.Run(() => job.StartAsync());
                // The device must be polled before the printer is released, which shows the job is
                // being monitored while its data is held.
                Assert.True(HostProcess.WaitFor(() => device.Polls > 0));
                printer.Release();
                Assert.True(recorder.Completed.Wait(20000));
                Assert.Equal(ContentJobState.Completed, job.State);
                Assert.True(printer.Received(content));
            }
        }

        [Fact]
        public void WithoutAWirelessAdapter_AJobWaits_UntilTheInactiveJobTimeoutEndsAndCleansItUp()
        {
            using (var dir = new TempFolder())
            {
                string jobs = dir.Path + "jobs/", log = dir.Path + "content/job.log";
                string ini = dir.WriteJob("content", "W", new byte[100], "MimeType_t=application/octet-stream",
                                          "DeliveryType_t=WirelessDirect", "DWSSID=DIRECT-printer");
                // InactiveJobsTimeout=3 is short so that the waiting job is cancelled within the
                // test's wait.
                using (var host = new HostProcess(jobs, dir.Path, "DAS\\InactiveJobsTimeout=3", "IXVEVO ePrint APP\\JobDirLifetime=60000"))
                {
                    dir.WritePackage(jobs + "p.hpjpkg", true, ini);
                    Assert.True(HostProcess.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("WaitingForDelivery")));
                    Assert.True(HostProcess.WaitFor(() => File.ReadAllText(log).Contains("bye"), 10));
                    host.Stop();
                }
                // The job ends Canceled with nothing sent, and its package remains in the content
                // folder after cleanup.
                Assert.Contains(": Canceled; bytes=0", File.ReadAllText(log));
                Assert.True(File.Exists(dir.Path + "content/p.hpjpkg"));
            }
        }
    }
}

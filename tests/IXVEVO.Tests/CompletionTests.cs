/*
 * Exercises how finished jobs are handled: completion agents, the one monitor allowed per jobs
 * folder, packages that gain a job late, the pending-package check, monitor restarts, agent
 * command-line splitting and timed removal of content folders. The end-to-end tests start the host
 * as a separate process on a TempFolder, write job ini files and a package into its jobs folder,
 * then poll with HostProcess.WaitFor for files that deliveries or agents leave behind. The other
 * tests drive DesktopContentJobManager, DesktopJobMonitor and JobCompletionHandler in this
 * process, with nested subclasses replacing their hooks. AppSettings.JobsDirectory is static and
 * shared, so tests that change it put the old value back in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.DeliveryAndStatus.Desktop.Models.DeliveryAndStatus;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// Completion agents, cleanup rules, registry settings and the single running monitor.
    /// </summary>
    public class CompletionTests
    {
        [Fact]
        public void FailedJob_RunsItsExeAndUrlAgents_ACompletedJobRunsNone()
        {
            using (var dir = new TempFolder())
            {
                string jobs = dir.Path + "jobs/", browser = dir.Path + "browser/";
                Directory.CreateDirectory(browser);
                // Puts a copy of the settings program, which logs each argument beside itself, in
                // its own folder and registers it as the command that opens http links. The url
                // agent's link therefore ends up in browser/hpeprint.log.
                File.Copy(HostProcess.ProgramFolder + "hpeprint.exe", browser + "hpeprint.exe");
                HostProcess.WriteRegistry(dir.Path, "HKCR/HTTP/shell/open/command", "", "string", "\"" + browser + "hpeprint.exe\" \"%1\"");
                // Three agent sections: Bad with an empty command, Exe that touches a file whose
                // name starts with ran-, and Url that opens a link. The test expects Exe and Url
                // to run despite Bad.
                string[] agents =
                {
                    "JobCompleteAgents_t=Bad;Exe;Url", "[Bad]", "AgentType_t=exe", "Agent_t=",
                    "[Exe]", "AgentType_t=exe", "Agent_t=/usr/bin/touch " + dir.Path + "ran-", "[Url]", "AgentType_t=url", "Agent_t=http://localhost/failed"
                };
                var good = new List<string> { "MimeType_t=text/plain", "DeliveryType_t=File", "DestFileName_t=" + dir.Path + "out" };
                good.AddRange(agents);
                string completed = dir.WriteJob("content", "A", new byte[10], good.ToArray());
                string failed = dir.WriteJob("content", "B", new byte[10], good.ToArray());
                // WriteJob returns the ini path, so the marker name is set per job: A's agent
                // would create ran-A and B's would create ran-B, showing which job ran its agents.
                File.WriteAllText(completed, File.ReadAllText(completed).Replace("ran-", "ran-A"));
                File.WriteAllText(failed, File.ReadAllText(failed).Replace("ran-", "ran-B"));
                // Removing B's data file makes job B fail, while A still has its 10 bytes to
                // deliver.
                File.Delete(dir.Path + "content/B.bin");
                using (var host = new HostProcess(jobs, dir.Path))
                {
                    dir.WritePackage(jobs + "p.hpjpkg", true, completed, failed);
                    // Both agents of the failed job must run: B's marker appears and the settings
                    // program logs the link.
                    Assert.True(HostProcess.WaitFor(() => File.Exists(dir.Path + "ran-B") && File.Exists(browser + "hpeprint.log")));
                    host.Stop();
                }
                // The completed job A runs no agent, so ran-A never appears.
                Assert.False(File.Exists(dir.Path + "ran-A"));
                // The log holds exactly one line, the link of the Url agent.
                Assert.Equal("http://localhost/failed", File.ReadAllText(browser + "hpeprint.log").Trim());
            }
        }

        [Fact]
        public void SecondStartOnTheSameJobsFolder_LeavesNewPackagesToTheFirst_WhichRemovesItsIdOnStop()
        {
            using (var dir = new TempFolder())
            {
                // pid is the registry values file under the temp home, where a running monitor
                // stores its "pid" value.
                string jobs = dir.Path + "jobs/", pid = dir.Path + "home/.mono/registry/CurrentUser/software/ixvevo/ixvevo print settings/das/values.xml";
                string first = dir.WriteJob("content1", "A", new byte[10], "MimeType_t=text/plain", "DeliveryType_t=File", "DestFileName_t=" + dir.Path + "outA");
                string second = dir.WriteJob("content2", "B", new byte[10], "MimeType_t=text/plain", "DeliveryType_t=File", "DestFileName_t=" + dir.Path + "outB");
                using (var running = new HostProcess(jobs, dir.Path))
                using (var another = new HostProcess(jobs, dir.Path))
                {
                    // Waits until a monitor has registered itself; the test treats the first host
                    // as the registered one.
                    Assert.True(HostProcess.WaitFor(() => File.Exists(pid) && File.ReadAllText(pid).Contains("\"pid\"")));
                    dir.WritePackage(jobs + "a.hpjpkg", true, first);
                    Assert.True(HostProcess.WaitFor(() => File.Exists(dir.Path + "outA")));
                    // Stopping the registered host must exit with 0 and take its "pid" entry out
                    // of the values file.
                    Assert.Equal(0, running.Stop());
                    Assert.DoesNotContain("\"pid\"", File.ReadAllText(pid));

                    // The second host was started while the first was running. It does not take up
                    // packages even after the first stops, so outB is still missing after three
                    // seconds.
                    dir.WritePackage(jobs + "b.hpjpkg", true, second);
                    Thread.Sleep(3000);
                    Assert.False(File.Exists(dir.Path + "outB"));
                    Assert.Equal(0, another.Stop());
                }
            }
        }

        [Fact]
        public void PackagesFirstJob_WaitsForAJobAddedSoonAfter_SoThePackageEndsWithItsLastJob()
        {
            using (var dir = new TempFolder())
            using (var manager = new DesktopContentJobManager(new DesktopContentJobQueue()))
            using (var cancel = new IXVEVO.Models.Cancellation.CancelTokenSource())
            {
                JobRecorder.UseProgramFolder();
                string a = dir.WriteJob("content", "A", new byte[10], "MimeType_t=text/plain", "DeliveryType_t=File", "DestFileName_t=" + dir.Path + "outA");
                string b = dir.WriteJob("content", "B", new byte[20], "MimeType_t=text/plain", "DeliveryType_t=File", "DestFileName_t=" + dir.Path + "outB");
                // The package file lists both jobs, but the configuration given to the manager
                // holds only A. B joins the running package 300 ms later.
                dir.WritePackage(dir.Path + "p.hpjpkg", true, a, b);
                var config = new JobPackageConfiguration(dir.Path + "p.hpjpkg", "p", Guid.NewGuid().ToString());
                config.AddJobConfig(a);
                var package = manager.CreateJobPackageAsync(config, cancel.Token).Result;
                Thread.Sleep(300);
                var second = new ContentJobFactory().CreateContentJobAsync(b, cancel.Token, DeliveryPausedState.NotPaused).Result;
                package.AddJob(second);
                // B goes into both the package and the manager's queue, as a job arriving after
                // the package started.
                manager.JobQueue.AddPackageJob(package, second);
                // Waits for the content folder to be removed, then checks that outB holds B's 20
                // bytes, showing the package ran on to its last job.
                Assert.True(HostProcess.WaitFor(() => !Directory.Exists(dir.Path + "content")));
                Assert.Equal(20, new FileInfo(dir.Path + "outB").Length);
            }
        }

        [Fact]
        public void HasPendingJobs_TellsWhetherPackageFilesWait()
        {
            using (var dir = new TempFolder())
            {
                string jobs = AppSettings.JobsDirectory;
                try
                {
                    AppSettings.JobsDirectory = dir.Path + "missing";
                    // A jobs folder that does not exist counts as no pending jobs, not as an
                    // error.
                    Assert.False(DesktopJobMonitor.HasPendingJobs());
                    AppSettings.JobsDirectory = dir.Path;
                    File.WriteAllText(dir.Path + "other.txt", "");
                    // Only .hpjpkg files count: other.txt alone gives false, and an empty p.hpjpkg
                    // gives true.
                    Assert.False(DesktopJobMonitor.HasPendingJobs());
                    File.WriteAllText(dir.Path + "p.hpjpkg", "");
                    Assert.True(DesktopJobMonitor.HasPendingJobs());
                }
                finally
                {
                    AppSettings.JobsDirectory = jobs;
                }
            }
        }

        /// <summary>
        /// Monitor that always reports no other monitor running and never marks itself as running,
        /// so the test's monitor starts regardless of any other.
        /// </summary>
        private class Monitor : DesktopJobMonitor
        {
            public Monitor(DesktopContentJobManager manager)
                : base(manager)
            {
            }

            public override bool IsAnotherMonitorRunning()
            {
                return false;
            }

            protected override void SetMonitorRunning(bool set)
            {
            }
        }

        [Fact]
        public void StoppedMonitor_StartedAgain_ProcessesANewPackage()
        {
            using (var dir = new TempFolder())
            using (var manager = new DesktopContentJobManager(new DesktopContentJobQueue()))
            {
                string jobs = AppSettings.JobsDirectory;
                try
                {
                    JobRecorder.UseProgramFolder();
                    AppSettings.JobsDirectory = dir.Path + "jobs/";
                    using (var monitor = new Monitor(manager))
                    {
                        // StartAsync returns a task that ends after Stop. The test waits for it
                        // before starting again, so the two runs never overlap.
                        Task run = monitor.StartAsync();
                        Assert.True(HostProcess.WaitFor(() => monitor.IsRunning));
                        monitor.Stop();
                        run.Wait();
                        // The package is written after the restart, so only the second run can
                        // deliver it to out.
                        run = monitor.StartAsync();
                        dir.WritePackage(AppSettings.JobsDirectory + "p.hpjpkg", true, dir.WriteJob("content", "A", new byte[10], "MimeType_t=text/plain", "DeliveryType_t=File", "DestFileName_t=" + dir.Path + "out"));
                        Assert.True(HostProcess.WaitFor(() => File.Exists(dir.Path + "out"), 10));
                        monitor.Stop();
                        run.Wait();
                    }
                }
                finally
                {
                    AppSettings.JobsDirectory = jobs;
                }
            }
        }

        /// <summary>
        /// Records each agent start as "command|parameters" instead of starting a process, so the
        /// way a command line is split can be checked.
        /// </summary>
        private class Agents : JobCompletionHandler
        {
            public readonly List<string> Started = new List<string>();

            public Agents()
                : base(new JobConfiguration())
            {
            }

            public void Run(string commandLine)
            {
                ExecuteJobCompleteCommandLine(commandLine);
            }

            protected override Process StartAgentProcess(string command, string parameters = null)
            {
                Started.Add(command + "|" + parameters);
                return null;
            }
        }

        [Fact]
        public void ExeAgent_SplitsItsProgramFromItsArguments_AfterTheExeOrTheFirstSpace()
        {
            var agents = new Agents();
            // When .EXE appears, even in upper case, the program ends after it and the rest,
            // leading space included, becomes the parameters: " -job 7". Otherwise the split falls
            // at the first space, giving /usr/bin/touch and " /tmp/a b". With no space at all, the
            // parameters come out empty.
            agents.Run(@"C:\Program Files\Vendor\notify.EXE -job 7");
            agents.Run("/usr/bin/touch /tmp/a b");
            agents.Run("/usr/bin/notify");
            Assert.Equal(new[] { @"C:\Program Files\Vendor\notify.EXE| -job 7", "/usr/bin/touch| /tmp/a b", "/usr/bin/notify|" }, agents.Started);
        }

        [Fact]
        public void ContentFolder_IsRemovedOnlyOnceItIsJobDirLifetimeOld()
        {
            using (var dir = new TempFolder())
            using (var manager = new DesktopContentJobManager(new DesktopContentJobQueue()))
            {
                string folder = dir.Path + "job";
                Directory.CreateDirectory(folder);
                // Lifetimes are in milliseconds. A folder just created is younger than 1500, so
                // the first RemoveJobPackage keeps it; after sleeping 1600 it is old enough to be
                // removed.
                manager.JobDirectoryLifetime = 1500;
                manager.RemoveJobPackage(folder);
                Assert.True(Directory.Exists(folder));
                Thread.Sleep(1600);
                manager.RemoveJobPackage(folder);
                Assert.False(Directory.Exists(folder));

                Directory.CreateDirectory(folder);
                // A lifetime of 0 removes the folder on the first call.
                manager.JobDirectoryLifetime = 0;
                manager.RemoveJobPackage(folder);
                Assert.False(Directory.Exists(folder));
            }
        }
    }
}

/*
 * Tests the host process's basic path. A package dropped into the watched jobs folder names job
 * INIs, each job's source file is passed through to a file destination, and the shared content
 * folder is then removed unless a JobDirLifetime registry value keeps it. Each test writes jobs
 * with TempFolder, runs HostProcess on the jobs folder, stops it with Enter or Ctrl+C, and checks
 * the output files, the jobs folder and the job log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// The basic job path, from the start: package, passthrough, file delivery, completion.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// 50000 bytes of i * 7, wrapping at 256; the log check below expects its bytes=50000.
        /// </summary>
        private static readonly byte[] ContentA = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();
        private static readonly byte[] ContentB = Encoding.ASCII.GetBytes("second job");

        /// <summary>
        /// Both jobs share the "content" folder, so its removal marks the end of the whole package.
        /// Output goes to "out" + name.
        /// </summary>
        private static string FileJob(TempFolder dir, string name, byte[] content)
        {
            return dir.WriteJob("content", name, content, "MimeType_t=application/octet-stream", "DeliveryType_t=File",
                                "DestFileName_t=" + dir.Path + "out" + name);
        }

        [Fact]
        public void PackageOfTwoJobs_IsDeliveredToFiles_AndItsContentFolderRemoved()
        {
            using (var dir = new TempFolder())
            {
                string jobs = dir.Path + "jobs/";
                string a = FileJob(dir, "A", ContentA), b = FileJob(dir, "B", ContentB);
                using (var host = new HostProcess(jobs, dir.Path))
                {
                    Assert.True(Directory.Exists(jobs));
                    dir.WritePackage(jobs + "p.hpjpkg", true, a, b);
                    Assert.True(HostProcess.WaitFor(() => !Directory.Exists(dir.Path + "content")));
                    // Enter stops the host, and its exit code is expected to be 0.
                    Assert.Equal(0, host.Stop());
                }
                Assert.Equal(ContentA, File.ReadAllBytes(dir.Path + "outA"));
                Assert.Equal(ContentB, File.ReadAllBytes(dir.Path + "outB"));
                // The package file is taken out of the jobs folder once it has been processed.
                Assert.Empty(Directory.GetFiles(jobs));
            }
        }

        [Fact]
        public void FinishedPackage_LeavesLogMarkersAndPackageFile_InAKeptContentFolder()
        {
            using (var dir = new TempFolder())
            {
                string jobs = dir.Path + "jobs/", content = dir.Path + "content/";
                string a = FileJob(dir, "A", ContentA), b = FileJob(dir, "B", ContentB);
                // With JobDirLifetime set, the content folder stays and the package file is moved
                // into it, which is what the wait below looks for.
                using (var host = new HostProcess(jobs, dir.Path, "IXVEVO ePrint APP\\JobDirLifetime=60000"))
                {
                    dir.WritePackage(jobs + "p.hpjpkg", true, a, b);
                    Assert.True(HostProcess.WaitFor(() => File.Exists(content + "p.hpjpkg")));
                    host.Stop();
                }
                string log = File.ReadAllText(content + "job.log");
                // Each of the two jobs leaves one .Completed marker, one starting line and one
                // Completed state line in the log.
                Assert.Equal(2, Directory.GetFiles(content, "*.Completed").Length);
                Assert.Equal(2, log.Split('\n').Count(line => line.StartsWith("--> Starting job[")));
                Assert.Equal(2, log.Split('\n').Count(line => line.StartsWith("ContentJob - Change") && line.Contains(": Completed; bytes=")));
                Assert.Contains("endpoint=Sending; bytes=50000", log);
                Assert.Empty(Directory.GetFiles(jobs));
            }
        }

        [Fact]
        public void IncompletePackage_IsProcessedWhenCompleted()
        {
            using (var dir = new TempFolder())
            {
                string jobs = dir.Path + "jobs/";
                string a = FileJob(dir, "A", ContentA);
                using (var host = new HostProcess(jobs, dir.Path))
                {
                    // Without PackageComplete_t the package names no jobs; 2 s later nothing has
                    // been delivered.
                    dir.WritePackage(jobs + "p.hpjpkg", false);
                    Thread.Sleep(2000);
                    Assert.False(File.Exists(dir.Path + "outA"));
                    // Rewriting the same path as a complete package with the job starts
                    // processing.
                    dir.WritePackage(jobs + "p.hpjpkg", true, a);
                    Assert.True(HostProcess.WaitFor(() => !Directory.Exists(dir.Path + "content")));
                    host.Stop();
                }
                Assert.Equal(ContentA, File.ReadAllBytes(dir.Path + "outA"));
            }
        }

        [Fact]
        public void PackageWithoutUuid_DeliversNothing_AndStays()
        {
            using (var dir = new TempFolder())
            {
                string jobs = dir.Path + "jobs/";
                string a = FileJob(dir, "A", ContentA);
                using (var host = new HostProcess(jobs, dir.Path))
                {
                    // Written by hand without Uuid_t; the package is neither run nor removed from
                    // the jobs folder.
                    File.WriteAllLines(jobs + "p.hpjpkg", new[] { "[Package]", "JobNames_t=A", "PackageComplete_t=1", "[A]", "JobConfig_t=" + a });
                    Thread.Sleep(3000);
                    host.Stop();
                }
                Assert.False(File.Exists(dir.Path + "outA"));
                Assert.True(File.Exists(jobs + "p.hpjpkg"));
            }
        }

        [Fact]
        public void JobWithoutItsSourceFile_EndsInError_AndTheLogSaysWhy()
        {
            using (var dir = new TempFolder())
            {
                string jobs = dir.Path + "jobs/", log = dir.Path + "content/job.log";
                string a = FileJob(dir, "A", ContentA);
                // The source file is removed after the INI is written, so the job fails when it
                // runs. JobDirLifetime keeps the log for reading.
                File.Delete(dir.Path + "content/A.bin");
                using (var host = new HostProcess(jobs, dir.Path, "IXVEVO ePrint APP\\JobDirLifetime=60000"))
                {
                    dir.WritePackage(jobs + "p.hpjpkg", true, a);
                    // "bye" in the log marks that processing has ended.
                    Assert.True(HostProcess.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("bye")));
                    host.Stop();
                }
                string text = File.ReadAllText(log);
                Assert.Contains("Exception Caught", text);
                Assert.Contains("Source file not found: " + dir.Path + "content/A.bin", text);
                Assert.Contains(": Error; bytes=0", text);
                Assert.False(File.Exists(dir.Path + "outA"));
            }
        }

        [Fact]
        public void PackageWhoseFirstJobFails_StillRunsItsNextJob_ThenRemovesTheContentFolder()
        {
            using (var dir = new TempFolder())
            {
                string jobs = dir.Path + "jobs/";
                // Nothing listens on the refusing port, so job A fails to connect, while job B
                // must still be delivered.
                string a = dir.WriteJob("content", "A", ContentA, "MimeType_t=application/octet-stream", "DeliveryType_t=TcpIp",
                                        "Address_t=127.0.0.1", "port=" + Printer.RefusingPort());
                string b = FileJob(dir, "B", ContentB);
                using (var host = new HostProcess(jobs, dir.Path))
                {
                    dir.WritePackage(jobs + "p.hpjpkg", true, a, b);
                    Assert.True(HostProcess.WaitFor(() => !Directory.Exists(dir.Path + "content")));
                    host.Stop();
                }
                Assert.Equal(ContentB, File.ReadAllBytes(dir.Path + "outB"));
            }
        }

        [Fact]
        public void CtrlC_StopsTheStart()
        {
            using (var dir = new TempFolder())
            using (var host = new HostProcess(true, dir.Path + "jobs", dir.Path))
            {
                Assert.Equal(0, host.PressCtrlC());
            }
        }
    }
}

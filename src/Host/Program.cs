using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.DeliveryAndStatus.Desktop.Models.DeliveryAndStatus;
using IXVEVO.Desktop.Models.DeliveryAndStatus;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;

namespace IXVEVO.Host
{
    /// <summary>
    /// The start: does what the application hosting the delivery-and-status library does. It watches
    /// the jobs folder given as its argument until Enter or Ctrl+C.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the job monitor on the jobs folder.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: IXVEVO.Host.exe JOBS_FOLDER");
                return 2;
            }
            // Mono makes the console's writers on first use; made while another thread first uses a
            // writer, stdout's could lack its line end (NullReferenceException): make them first.
            Console.Out.Flush();
            int exitCode = 0;
            AppSettings.JobsDirectory = Path.GetFullPath(args[0]);
            Directory.SetCurrentDirectory(AppSettings.HomeDirectory);
            DesktopFactorySingleton.RegisterFactories();

            using (var stop = new ManualResetEventSlim())
            using (var container = new CompositionContainer(new AssemblyCatalog(typeof(DesktopJobMonitor).Assembly)))
            {
                var monitor = container.GetExportedValue<IJobMonitor>();
                Task run = monitor.StartAsync();
                // The monitor takes a Stop only once it runs (or it ended: another start's monitor runs).
                SpinWait.SpinUntil(() => ((DesktopJobMonitor)monitor).IsRunning || run.IsCompleted);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                // Enter stops; the end of the input (none attached) does not.
                Task.Run(() =>
                {
                    if (Console.In.ReadLine() != null)
                    {
                        stop.Set();
                    }
                });
                Console.WriteLine("Watching {0}. Press Enter or Ctrl+C to stop.", AppSettings.JobsDirectory);
                stop.Wait();
                monitor.Stop();
                try
                {
                    run.Wait();
                }
                catch (AggregateException e)
                {
                    // A package that the monitor could not read (for example a job INI without a
                    // PageCount_i) is reported when the monitor stops.
                    Console.Error.WriteLine("A package could not be processed: {0}", e.GetBaseException().Message);
                    exitCode = 1;
                }
            }
            DesktopFactorySingleton.Shutdown();
            Console.WriteLine("Stopped.");
            return exitCode;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Desktop.Utility;
using IXVEVO.Models.Cancellation;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Factory;
using Microsoft.Win32;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.DeliveryAndStatus
{
    /// <summary>
    /// This class watches the jobs directory and processes marked up job packages, placing individual jobs into queues
    /// </summary>
    [Export(typeof(IJobMonitor))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class DesktopJobMonitor : DisposableBase, IJobMonitor
    {
        /// <summary>
        /// The maximum number of package threads to execute
        /// </summary>
        private int MAX_NUMBER_OF_THREADS = 5;

        /// <summary>
        /// The number of milliseconds to wait before checking for a new package
        /// </summary>
        private int CHECK_FOR_NEW_PACKAGE_TIMEOUT = 5000;

        /// <summary>
        /// Thread semaphore for thread-safe operations
        /// </summary>
        private readonly SemaphoreSlim _lock;
        /// <summary>
        /// Event to notify that a job package is ready to be processed
        /// </summary>
        private readonly ManualResetEvent _jobPkgReady;
        /// <summary>
        /// Event to notify the monitor to stop processing job packages
        /// </summary>
        private readonly ManualResetEvent _stop;
        /// <summary>
        /// Watches for new job packages added to the Jobs directory
        /// </summary>
        private readonly FileSystemWatcher _watcher;
        /// <summary>
        /// Reference to the job manager to use
        /// </summary>
        private readonly IContentJobManager<IEvent> _jobManager;
        /// <summary>
        /// Dictionary to keep track of pending job packages
        /// </summary>
        private readonly ConcurrentDictionary<string, PackageCondition> _pendingJobPackages;
        /// <summary>
        /// Cancel token for graceful shutdown
        /// </summary>
        private readonly CancelTokenSource _cancelSource;

        /// <summary>
        /// Lifecycle of a pending package: Checking (seen, not yet read), then Processing (jobs
        /// queued, waiting for the completion marker), then Complete. Complete is final: later file
        /// events no longer signal it.
        /// </summary>
        private enum PackageCondition
        {
            Checking,
            Processing,
            Complete
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="jobManager">reference to a job manager</param>
        [ImportingConstructor]
        public DesktopJobMonitor(IContentJobManager<IEvent> jobManager)
        {
            // Validate the parameter
            Validator.ThrowIfNull(jobManager, "jobManager");

            // Semaphore limiting the number of threads in the guarded sections
            _lock = new SemaphoreSlim(MAX_NUMBER_OF_THREADS);
            
            // Signaled when a package file is created or changed
            _jobPkgReady = new ManualResetEvent(false);

            // Stopping event signal for manual stoppage
            _stop = new ManualResetEvent(false);

            // Ensure the directory exists
            if (!Directory.Exists(AppSettings.JobsDirectory))
            {
                Directory.CreateDirectory(AppSettings.JobsDirectory);
            }

            // Configure the file watcher
            _watcher = new FileSystemWatcher(AppSettings.JobsDirectory, "*.hpjpkg");
            // Size and LastWrite make every write to a package file raise Changed again, so a
            // package still being written is signalled more than once.
            _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size |
                                    NotifyFilters.LastWrite;
            // Created and Changed share one handler; TryAddPackage ignores a path it already
            // holds, so repeated events only signal the loop again.
            _watcher.Changed += OnChanged;
            _watcher.Created += OnChanged;

            // Set the job manager to update
            _jobManager = jobManager;

            // Create the concurrent dictionary for pending job packages
            _pendingJobPackages = new ConcurrentDictionary<string, PackageCondition>();

            // Create cancel source for tasks
            _cancelSource = new CancelTokenSource();

            // Seeds the WaitAny timeout. It is read on every pass, so a new value takes effect on
            // the next wait.
            CheckForNewPackageTimeout = CHECK_FOR_NEW_PACKAGE_TIMEOUT;
        }

        #region Properties

        /// <summary>
        /// Is the monitor running
        /// </summary>
        public bool IsRunning { get; protected set; }

        /// <summary>
        /// Gets or sets the number of milliseconds to check for new package files
        /// </summary>
        public int CheckForNewPackageTimeout { get; set; }

        #endregion

        #region IJobMonitor

        /// <summary>
        /// Asynchronous task to start monitoring, do not wait for this task to complete
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            MessageId = "Microsoft.Win32.Registry.CurrentUser.CreateSubKey(System.String,System.Boolean)",
            Justification = "Reviewed - Objects already disposed."),
         SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
             Justification = "Reviewed - This method is silent, it is only setting a registry value."),
         SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults",
             Justification = "Reviewed - This method only wants to enumerate the directory packages for log purposes.")]
        public async Task StartAsync()
        {
            Validator.ThrowIfCondition<InvalidOperationException>(IsRunning);

            // The whole monitor loop runs on a pool thread. The returned task completes only after
            // Stop or cancellation and after all package tasks finish.
            await Task.Run(() =>
                {
                    // Check if monitor is already running in the user context
                    if (IsAnotherMonitorRunning())
                    {
                        // Another live process is registered for this user, so this instance stays
                        // not running and the task completes at once.
                        return;
                    }

                    // Set the monitor as running
                    SetMonitorRunning(true);

                    // A Stop of an earlier run left the stop event set
                    _stop.Reset();
                    this.IsRunning = true;

                    // Watch for any existing package files
                    AddExistingPackages();

                    // Events are enabled only after the first scan. A file created between the
                    // scan and this line is caught by the rescan on the timeout pass.
                    _watcher.EnableRaisingEvents = true;

                    var tasks = new List<Task>();
                    int waitIndex;
                    // The index order is relied on below: 0 is a new package, 1 is stop, 2 is
                    // cancellation. Only 0 or a timeout keeps the loop going.
                    var handles = new[] { _jobPkgReady, _stop, _cancelSource.Token.WaitHandle };
                    do
                    {
                        waitIndex = WaitHandle.WaitAny(handles, CheckForNewPackageTimeout);

                        // New package file available or timeout
                        if (waitIndex == WaitHandle.WaitTimeout || waitIndex == 0)
                        {
                            // TryAddPackage, reached through AddExistingPackages below, takes the
                            // semaphore again while this thread holds it. The semaphore count must
                            // stay above one or this thread blocks itself.
                            _lock.Wait();
                            string jobPkgReady = null;

                            // Check to see if any of the pending packages are ready to process
                            if (!_pendingJobPackages.IsEmpty)
                            {
                                // At most one package is picked per pass: the first Processing
                                // package whose completion marker is present, or the first
                                // Checking package. Dictionary enumeration order is unspecified.
                                foreach (var kvp in _pendingJobPackages)
                                {
                                    if (kvp.Value == PackageCondition.Processing && JobCompletionMarker.IsPackageComplete(kvp.Key))
                                    {
                                        jobPkgReady = kvp.Key;
                                        // A finished package is marked Complete and is still
                                        // handed to ProcessJobPackageChangeAsync once more. There,
                                        // already completed jobs are skipped.
                                        _pendingJobPackages[jobPkgReady] = PackageCondition.Complete;
                                        break;
                                    }

                                    if (kvp.Value == PackageCondition.Checking)
                                    {
                                        jobPkgReady = kvp.Key;
                                        break;
                                    }
                                }

                                // Only a picked Checking package moves to Processing; a Complete
                                // package keeps that state.
                                if (jobPkgReady != null && _pendingJobPackages[jobPkgReady] != PackageCondition.Complete)
                                {
                                    _pendingJobPackages[jobPkgReady] = PackageCondition.Processing;
                                }
                            }

                            // Reset the event handle if there is not a job package to process
                            if (jobPkgReady == null && AddExistingPackages())
                            {
                                _lock.Release();
                            }
                            else
                            {
                                if (jobPkgReady != null)
                                {
                                    // Process the job package - Do not lock this part of the process we want multiple threads to process
                                    tasks.Add(ProcessJobPackageChangeAsync(jobPkgReady));
                                }

                                _lock.Release();

                                // A signal that arrives after the release can be cleared here. The
                                // timeout pass is what picks such a package up.
                                _jobPkgReady.Reset();
                            }
                        }

                        // Continue processing until one of the wait handles are signaled (not including timeout or other job packages)
                    } while (waitIndex == WaitHandle.WaitTimeout || waitIndex == 0);

                    // Unset the monitor as running
                    SetMonitorRunning(false);

                    // Task.WaitAll rethrows any failed package task as an AggregateException,
                    // which faults the StartAsync task. The finally block still clears IsRunning.
                    _watcher.EnableRaisingEvents = false;

                    // Wait until all the tasks are complete
                    _lock.Wait();
                    try
                    {
                        Task.WaitAll(tasks.ToArray());
                    }
                    finally
                    {
                        this.IsRunning = false;
                        _lock.Release();
                    }

                });
        }

        /// <summary>
        /// Stop the monitor service
        /// </summary>
        public void Stop()
        {
            // This only signals the loop. IsRunning stays true until the loop in StartAsync has
            // waited for its package tasks.
            if (IsRunning)
            {
                SetMonitorRunning(false);
                _watcher.EnableRaisingEvents = false;
                _stop.Set();
            }
        }

        /// <summary>
        /// Is a job monitor in another context running
        /// </summary>
        /// <returns></returns>
        public virtual bool IsAnotherMonitorRunning()
        {
            bool isAnotherRunning = false;

            // Read the value from the user registry and look up the process if it exists
            try
            {
                // CreateSubKey creates the key when it is absent, so even this check writes to the
                // registry.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\IXVEVO\\IXVEVO Print Settings\\DAS"))
                {
                    if (key != null)
                    {
                        var pid = key.GetValue("pid");
                        if (pid != null)
                        {
                            // A pid value that is not an int throws InvalidCastException, and an
                            // id with no process throws ArgumentException. Both are caught and
                            // read as no other monitor.
                            var value = (int)pid;
                            if (value != 0)
                            {
                                using (var process = Process.GetProcessById(value))
                                {
                                    isAnotherRunning = !process.HasExited;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Process registry does not exist (quietly)
            }

            return isAnotherRunning;
        }

        /// <summary>
        /// Are there pending job packages
        /// </summary>
        /// <returns></returns>
        public static bool HasPendingJobs()
        {
            bool hasPendingJobs = false;
            try
            {
                // This is static and independent of any running monitor. Every listed IO or path
                // failure counts as no pending jobs.
                string[] pendingJobPackages = Directory.GetFiles(AppSettings.JobsDirectory, "*.hpjpkg");
                hasPendingJobs = pendingJobPackages.Length > 0;
            }
            catch (ArgumentNullException)
            {
                hasPendingJobs = false;
            }
            catch (ArgumentException)
            {
                hasPendingJobs = false;
            }
            catch (UnauthorizedAccessException)
            {
                hasPendingJobs = false;
            }
            catch (PathTooLongException)
            {
                hasPendingJobs = false;
            }
            catch (DirectoryNotFoundException)
            {
                hasPendingJobs = false;
            }
            catch (IOException)
            {
                hasPendingJobs = false;
            }
            return hasPendingJobs;
        }

        #endregion

        #region Disposable

        protected override void DisposeManagedResources()
        {
            // Stop runs first so the loop is signalled before its wait handles are disposed.
            Stop();
            if (_stop != null)
            {
                _stop.Dispose();
            }

            if (_cancelSource != null)
            {
                _cancelSource.Dispose();
            }

            _watcher.Dispose();
            _jobPkgReady.Dispose();
            _lock.Dispose();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Asynchronously process the corresponding job package file
        /// </summary>
        /// <param name="jobPackageFile">name of the file created</param>
         /// <returns>task reference</returns>
        protected virtual async Task ProcessJobPackageChangeAsync(string jobPackageFile)
        {
            // Run the work as a Task so it is not processed on the UI thread
            await Task.Run(async () =>
            {
                // Review the job package file and confirm it is ready to go
                bool isPackageEnqueued = false;
                // A null path returns without touching the dictionary. A missing file, a missing
                // Uuid_t or a package with no job sections falls through to the end and is put
                // back to Checking, so a later pass tries it again.
                if (jobPackageFile != null && File.Exists(jobPackageFile))
                {
                    // Create the package file configuration
                    IniConfigFile packageCfgFile = new IniConfigFile(jobPackageFile, "Package");

                    // Match up a job package instance using the UUID of the package
                    string uniqueId = packageCfgFile.ReadValue("Uuid_t");
                    if (!string.IsNullOrEmpty(uniqueId))
                    {
                        // Parse all the job sections in the package
                        string[] packageJobSections = GetPackageJobSections(packageCfgFile);

                        foreach (string jobSection in packageJobSections ?? new string[0])
                        {
                            // Parse the job config file from the package
                            string jobFile = packageCfgFile.ReadValue(jobSection, "JobConfig_t");
                            // Once cancellation is requested the remaining jobs are skipped. If
                            // none was queued, the package returns to Checking.
                            if (!string.IsNullOrEmpty(jobFile) && !_cancelSource.IsCancellationRequested)
                            {
                                // Flag for the package to be added to the dictionary
                                isPackageEnqueued = true;

                                // Add the job to the content job manager
                                await AddJobToPackageAsync(packageCfgFile, uniqueId, jobFile, _jobManager.DeliveryPausedState);
                            }
                        }
                    }
                }

                // Once any job section was handed on, the package keeps the state the loop gave
                // it, which is Processing or Complete.
                if (!isPackageEnqueued && jobPackageFile != null)
                {
                    _pendingJobPackages[jobPackageFile] = PackageCondition.Checking;
                }
            });
        }

        /// <summary>
        /// Add a job to an existing package
        /// </summary>
        /// <param name="packageCfgFile">The package configuration file</param>
        /// <param name="uuid">The string value of the unique package identifier</param>
        /// <param name="jobFile">The job configuration file to add to the package</param>
        /// <param name="deliveryPausedState">The delivery pause state of the application</param>
        protected virtual async Task AddJobToPackageAsync(IniConfigFile packageCfgFile, string uuid, string jobFile, DeliveryPausedState deliveryPausedState)
        {
            // Ensure the package is registered, and if not, create the package
            IContentJobPackage<IEvent> package = null;
            Guid jobPackageId;
            bool existingJobInPackage = false;

            try
            {
                jobPackageId = Guid.Parse(uuid);
                // A uuid that does not parse leaves package null. A new package is then created
                // with that raw uuid string.
                _jobManager.JobQueue.Packages.TryGetValue(jobPackageId, out package);
            }
            catch (ArgumentException)
            {
                // No registered package for this identifier
            }
            catch (FormatException)
            {
                // No registered package for this identifier
            }

            // Create the job configuration in memory
            IJobConfigFactory jobConfigFactory = FactorySingleton.GetFactory(typeof(IJobConfiguration)) as IJobConfigFactory;
            IJobConfiguration jobConfiguration = null;
            if (jobConfigFactory != null)
            {
                jobConfiguration = jobConfigFactory.CreateJobConfig(jobFile);
            }

            // Confirm the job package is interested in this job (not completed already)
            if (JobCompletionMarker.IsCompleted(jobConfiguration))
            {
                return;
            }

            // Check package condition, it has already been created for processing, add a new job to it
            if (package != null)
            {
                // Look-up the existing job, if not found, then add this job to the package 
                IContentJob<IEvent> existingJob = package.GetJob(jobConfiguration.Uuid);
                // A job with the same Uuid already in the package is skipped. Repeated file events
                // therefore do not duplicate jobs.
                if (existingJob != null)
                {
                    existingJobInPackage = true;
                }
            }

            // Create the package with the job, or add the job to the existing package
            if (!existingJobInPackage)
            {
                // Create and register the job package
                if (package == null)
                {
                    // The first job of an unregistered package creates the package holding only
                    // that job. Later sections of the same package take the else branch.
                    JobPackageConfiguration packageConfig = new JobPackageConfiguration(packageCfgFile.Name, packageCfgFile.ReadValue("Name_t"), uuid);
                    packageConfig.AddJobConfig(jobFile);

                    string sourceFileName = packageCfgFile.ReadValue("SourceFileName_t");
                    packageConfig.AddSourceFile(sourceFileName);
                    package = await _jobManager.CreateJobPackageAsync(packageConfig, _cancelSource.Token);
                }
                else
                {
                    // Create and register the job - Send in the pause state with job creation
                    IContentJobFactory factory = FactorySingleton.GetFactory(typeof(IContentJob<IEvent>)) as IContentJobFactory;
                    if (factory != null)
                    {
                        // Create the job with the current delivery pause state
                        IContentJob<IEvent> newJob = await factory.CreateContentJobAsync(jobFile, _cancelSource.Token, deliveryPausedState);
                        // A job the factory could not create is dropped with no retry.
                        if (newJob != null)
                        {
                            // Add the job to the package and then to the job queue
                            package.AddJob(newJob);
                            // The job goes into the package before the queue, so the queue never
                            // holds a job its package does not list.
                            _jobManager.JobQueue.AddPackageJob(package, newJob);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Use the registry to set if the job monitor is running for the user context
        /// </summary>
        /// <param name="set">true = set, false = unset</param>
        protected virtual void SetMonitorRunning(bool set)
        {
            // Exceptions from CreateSubKey itself are outside the try and reach the caller.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\IXVEVO\\IXVEVO Print Settings\\DAS"))
            {
                try
                {
                    if (key != null)
                    {
                        if (set)
                        {
                            // The pid stored here is what IsAnotherMonitorRunning in other
                            // processes of the same user reads.
                            key.SetValue("pid", Process.GetCurrentProcess().Id);
                        }
                        else
                        {
                            var pid = key.GetValue("pid");
                            if (pid != null)
                            {
                                // DeleteValue throws when the value is absent, hence the check
                                // above.
                                key.DeleteValue("pid");
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Process registry does not exist (quietly)
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Handle the event signaled when a file system object is changed.
        /// </summary>
        /// <param name="sender">reference to the changed file system object</param>
        /// <param name="args">arguments</param>
        private void OnChanged(object sender, FileSystemEventArgs args)
        {
            // Add the full path of the changed file to the list of pending packages
            TryAddPackage(args.FullPath);
        }

        /// <summary>
        /// Process any existing packages in the jobs work directory when the watcher is first started
        /// </summary>
        /// <returns>if any packages were added</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
             Justification = "Reviewed - This method is silent, any exception means there are no existing working packages.")]
        private bool AddExistingPackages()
        {
            bool bAdded = false;

            try
            {
                // The scan uses the watcher's own path and filter, so it sees the same files the
                // watcher reports.
                foreach (var path in Directory.EnumerateFiles(_watcher.Path, _watcher.Filter))
                {
                    // The |= operator visits every file without short-circuiting, so all of them
                    // are registered.
                    bAdded |= TryAddPackage(path);
                }
            }
            catch (Exception)
            {
                // There are no existing packages or a temporary IO issue, return false
            }

            return bAdded;
        }

        /// <summary>
        /// Tries to add the specified package file to the list of packages being processed
        /// </summary>
        /// <param name="packageFile">name of the file created</param>
        /// <returns></returns>
        private bool TryAddPackage(string packageFile)
        {
            bool bAdded = false;

            if (!string.IsNullOrEmpty(packageFile))
            {
                _lock.Wait();

                // Attempt to add the package to the processing queue
                PackageCondition condition;
                // A new path starts as Checking and wakes the loop.
                if (!_pendingJobPackages.TryGetValue(packageFile, out condition))
                {
                    _pendingJobPackages.TryAdd(packageFile, PackageCondition.Checking);
                    _jobPkgReady.Set();
                    bAdded = true;
                }
                        // Or if the package is pending completion, set the flag to allow a new check for completeness
                else if (condition != PackageCondition.Complete)
                {
                    _jobPkgReady.Set();
                }

                _lock.Release();
            }

            return bAdded;
        }

        /// <summary>
        /// Get the list of job sections from the package.
        /// </summary>
        /// <param name="packageIni">Package configuration file</param>
        /// <returns>list of job sections, null if none</returns>
        private static string[] GetPackageJobSections(IniConfigFile packageIni)
        {
            string[] sectionArray = null;

            if (packageIni != null)
            {
                string sections = packageIni.ReadValue("JobNames_t");
                if (!string.IsNullOrEmpty(sections))
                {
                    // Empty entries are kept: "A;;B" gives "A", "" and "B".
                    sectionArray = sections.Split(";".ToCharArray());
                }
            }

            return sectionArray;
        }

        #endregion
    }
}

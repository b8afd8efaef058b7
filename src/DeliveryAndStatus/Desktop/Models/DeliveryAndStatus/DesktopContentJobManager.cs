using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading.Tasks;
using IXVEVO.DeliveryAndStatus.Desktop.Models.Core;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Events;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Observe.Interfaces;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.DeliveryAndStatus
{
    /// <summary>
    /// Used to manage ContentJobs, including host side content delivery, logging, and contentJobPackage management.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IContentJobManager<IEvent>))]
    public class DesktopContentJobManager : ContentJobManager
    {
        private bool _disposed = false;
        private readonly ConcurrentDictionary<Guid, ContentJobEventLogger> _jobLogs = new ConcurrentDictionary<Guid, ContentJobEventLogger>();

        /// <summary>
        /// Initializes a new instance of the <see cref="DesktopContentJobManager"/> class.
        /// </summary>
        /// <param name="jobQueue">The <see cref="IContentJobQueue"/> used to manage jobs.</param>
        [ImportingConstructor]
        public DesktopContentJobManager(IContentJobQueue<IEvent> jobQueue)
            : base(jobQueue)
        {
            ApplyAppSettings();
        }

        ///<inheritdoc/>
        public override void OnCompleted(IHPObservable<IEvent> observable)
        {
            var job = observable as ContentJob;
            if (job != null)
            {
                // Completion actions run here only for jobs that ended in Error; other end states
                // are marked complete in OnNext.
                if (job.State == ContentJobState.Error)
                {
                    new JobCompletionHandler(job.JobConfiguration).ProcessJobCompleteAgents();
                    //the observer used to  watch for this may have been removed, just make sure this cleanupevent is unsubscribed
                    job.Unsubscribe(this);
                }
            }
            base.OnCompleted(observable);
        }

        /// <inheritdoc/>
        public override void OnNext(IEvent value, IHPObservable<IEvent> observable)
        {
            var e = value as JobStateEvent;
            if (e != null)
            {
                var job = e.Source as ContentJob;
                if (job != null)
                {
                    switch (job.State)
                    {
                        // Deleted and Canceled count as completion too, so a package can still be
                        // reported as having all jobs completed.
                        case ContentJobState.Deleted:
                        case ContentJobState.Canceled:
                        case ContentJobState.Completed:
                            JobCompletionMarker.Complete(job.JobConfiguration);
                            break;
                    }
                }
            }
            base.OnNext(value, observable);
        }

        /// <summary>
        /// Removes the package from the file system.
        /// </summary>
        /// <param name="packageFolder">The full package folder path</param>
        public void RemoveJobPackage(string packageFolder)
        {
            Validator.ThrowIfNullOrEmpty(packageFolder, "packageFolder");
            var created = Directory.GetCreationTime(packageFolder);
            var now = DateTime.Now;
            // Ticks are 100 ns, so dividing by 10,000 gives milliseconds; a folder made 2.5 s ago
            // gives 25,000,000 ticks and a delta of 2,500.
            var delta = (now.Ticks - created.Ticks) / 10000; // 10,000 ticks in a millisecond
            // JobDirectoryLifetime is compared in milliseconds; zero means delete at once,
            // otherwise the folder is kept until it is at least that old and is left in place on
            // this call.
            if (JobDirectoryLifetime == 0 || JobDirectoryLifetime <= delta)
            {
                try
                {
                    Directory.Delete(packageFolder, true);
                }
                catch (DirectoryNotFoundException)
                {
                }//if we can't delete the directory because it's not found, don't want to take the process down, just keep cleaning up.
                catch (IOException)
                {
                }
            }
        }

            /// <inheritdoc/>
        protected override async Task<bool> StartPackageJobAsync(IContentJob<IEvent> job)
        {
            // Creating the logger creates logfiles etc, so we do it a bit later instead of when we create the job...
            // Keeping areference is so we can stop it when the job is deleted.
            StartJobLogging(job as ContentJob);
            // Subscribing lets OnNext and OnCompleted see this job's state changes, which drive
            // completion marking and completion actions.
            job.Subscribe(this);
            return await base.StartPackageJobAsync(job);
        }

        /// <inheritdoc/>
        protected override void JobRemoved(IContentJob <IEvent> job)
        {
            base.JobRemoved(job);
            // Logging is stopped after the base removal so the logger can still record events
            // raised while the job is removed.
            StopJobLogging(job as ContentJob);

            var pkg = JobQueue.GetJobPackage(job) as ContentJobPackage;

            if (pkg != null)
            {
                //Remove the job package folder when it is no longer needed
                switch (pkg.State)
                {
                    case ContentJobPackageState.Processed:
                    case ContentJobPackageState.Error:
                        {
                            bool isBadConfigFile = false;
                            // The config file is moved into the content folder only when the
                            // package is marked complete and every job in it has completed.
                            var isCompletedPkg = JobCompletionMarker.IsPackageComplete(pkg.JobPackageConfig.ConfigSource) &&
                                                 JobCompletionMarker.AllJobsCompleted(pkg);
                            try
                            {
                                if (isCompletedPkg && File.Exists(pkg.JobPackageConfig.ConfigSource))
                                {
                                    Directory.Move(pkg.JobPackageConfig.ConfigSource, Path.Combine(job.JobConfiguration.ContentFolder, Path.GetFileName(pkg.JobPackageConfig.ConfigSource)));
                                }
                            }
                            catch (Exception)
                            {
                                // Any failure to move the config file is treated as a bad config
                                // file, which is then deleted so it is not picked up again.
                                isBadConfigFile = true;
                            }
                            if(isBadConfigFile)
                            {
                                try
                                {
                                    File.Delete(pkg.JobPackageConfig.ConfigSource);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // The content folder is removed for completed packages, bad config
                            // files and packages in Error; a Processed package still waiting on
                            // other jobs keeps its folder.
                            if (isCompletedPkg || isBadConfigFile || pkg.State == ContentJobPackageState.Error)
                            {
                                RemoveJobPackage(job.JobConfiguration.ContentFolder);
                            }
                        }
                        break;
                }
            }
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The base class is disposed first; the flag keeps repeated Dispose calls from
            // disposing the loggers twice.
            if (!_disposed)
            {
                if (disposing)
                {
                    foreach (var eventLogger in _jobLogs.Values)
                    {
                        eventLogger.Dispose();
                    }
                    _jobLogs.Clear();
                }

                _disposed = true;
            }
        }

        private void ApplyAppSettings()
        {
            using (var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\IXVEVO\IXVEVO Print Settings\DAS"))
            {
                if (regKey != null)
                {
                    var val = regKey.GetValue("InactiveJobsTimeout");
                    // Only positive timeouts are applied; zero, negative, missing or non-DWORD
                    // values keep the base default.
                    if (val is int && (int)val > 0)
                    {
                        InactiveJobsTimeoutInSeconds = (int)val;
                    }
                    val = regKey.GetValue("EnableEndPointMonitor");
                    // The endpoint monitor is only ever turned off here, when the value is exactly
                    // 0; any other value leaves the current setting.
                    if (val is int && (int)val == 0)
                    {
                        AppSettings.EnableEndPointMonitor = false;
                    }
                }
            }

            using (var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\IXVEVO\IXVEVO Print Settings\IXVEVO ePrint APP"))
            {
                if (regKey != null)
                {
                    var val = regKey.GetValue("JobDirLifetime");
                    // Zero is accepted and means job folders are deleted without waiting; negative
                    // and non-DWORD values are ignored.
                    if (val is int && (int)val >= 0)
                    {
                        JobDirectoryLifetime = (int)val;
                    }
                }
            }
        }

        private void StartJobLogging(ContentJob job)
        {
            if (job != null)
            {
                var eventLogger = new ContentJobEventLogger(job.JobConfiguration.JobName, job.JobConfiguration.Uuid, job.JobConfiguration.ContentFolder);
                // Start the logging of job events to file. Keep a reference so we can stop/remove it later...
                job.StartJobLogger(eventLogger);
                // TryAdd keeps the first logger if the same Uuid is started twice; the second
                // logger is started on the job but not tracked for later stopping.
                _jobLogs.TryAdd(job.JobConfiguration.Uuid, eventLogger);
            }
        }

        private void StopJobLogging(ContentJob job)
        {
            if (job != null)
            {
                ContentJobEventLogger eventLogger;
                if (_jobLogs.TryRemove(job.JobConfiguration.Uuid, out eventLogger))
                {
                    job.Unsubscribe(eventLogger);            // eventLogger is an observer of the job
                    eventLogger.WriteToLogfile("Logging Stopped normally, bye");
                    eventLogger.Dispose();
                }
            }
        }

        protected override void  RemoveBadPackage(ContentJobPackage pkg)
        {
            try
            {
                if (File.Exists(pkg.JobPackageConfig.ConfigSource))
                {
                    File.Delete(pkg.JobPackageConfig.ConfigSource);
                }
            }
            catch (Exception)
            {
                
            }
        }
    }
}

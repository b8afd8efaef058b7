using System;
using System.IO;
using IXVEVO.DeliveryAndStatus.Desktop.Models.EndPoints;
using IXVEVO.Desktop.Utility;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.DeliveryAndStatus
{
   /// <summary>
   /// A job counts as complete when an empty marker file ContentFolder + Uuid + "." +
   /// ContentJobState.Completed exists. ContentFolder must end with a separator.
   /// </summary>
   public static class JobCompletionMarker
   {
      private static readonly object _lock = new object();

      /// <summary>
      /// Marks a job as done
      /// </summary>
      /// <param name="jobConfig"></param>
      public static void Complete(IJobConfiguration jobConfig)
      {
		 // The lock orders creation and checks only within this process, not across processes.
		 lock (_lock)
		 {
			Validator.ThrowIfNull(jobConfig, "jobConfig");
			string markerFile = jobConfig.ContentFolder + jobConfig.Uuid + "." + ContentJobState.Completed;
			try
			{
				// If the content folder is gone, no marker is written and the job stays
				// incomplete.
				if (Directory.Exists(jobConfig.ContentFolder))
				{
					// The using closes the handle at once so the marker is not held open. An
					// existing marker is left unchanged.
					if (!File.Exists(markerFile))
						using (File.Create(markerFile)) { }
				}
			}
			catch (Exception)
			{
				// If the content folder has been removed, just ignore (such as during simulator stop)
				// Could ignore exceptions, but no specific InvalidPath type exception is defined,
				// and unanticipated other errors should not be covered up anyway.
			}
		 }
      }

      /// <summary>
      /// Returns whether a job is complete or not.
      /// </summary>
      /// <param name="jobConfig"></param>
      /// <returns></returns>
      public static bool IsCompleted(IJobConfiguration jobConfig)
      {
		 lock (_lock)
		 {
			Validator.ThrowIfNull(jobConfig, "jobConfig");
			string markerFile = jobConfig.ContentFolder + jobConfig.Uuid + "." + ContentJobState.Completed;

			return File.Exists(markerFile);
		 }
      }

      /// <summary>
      /// Returns if all jobs in a package are completed
      /// </summary>
      /// <param name="package"></param>
      /// <returns></returns>
      public static bool AllJobsCompleted(IContentJobPackage<IEvent> package)
      {
         Validator.ThrowIfNull(package, "package");
         bool allCompleted = true;
         // IsCompleted takes the same lock again; Monitor locks are reentrant, so this cannot
         // deadlock.
         lock (_lock)
		 {
			foreach (Guid key in package.ContentJobs.Keys)
			{
				// Entries that are not ContentJob are skipped and count as complete, so an empty
				// package reports true.
				var contentJob = package.ContentJobs[key] as ContentJob;
				if (contentJob != null)
				{
					if (!IsCompleted(contentJob.JobConfiguration))
					{
						allCompleted = false;
						break;
					}
				}
			}
			return allCompleted;
		 }
      }

      /// <summary>
      /// Determines if a package is complete by checking the package file
      /// </summary>
      /// <param name="packageFile"></param>
      /// <returns></returns>
      public static bool IsPackageComplete(string packageFile)
      {
         bool result = false;
         if (!string.IsNullOrEmpty(packageFile))
         {
            var iniParse = new IniConfigFile(packageFile, "Package");
            // Only the exact text "1" means complete; a null or empty path gives false.
            result = iniParse.ReadValue("PackageComplete_t") == "1";
         }

         return result;
      }
   }
}

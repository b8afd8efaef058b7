/*
 * Keeps a plain-text log for one content job in a "job.log" file in the job directory. The
 * constructor opens the file for appending and writes a version line and a start line. The
 * observer callbacks OnNext, OnError and OnCompleted turn events into lines for WriteToLogfile.
 * The stream stays open until DisposeManagedResources releases it, and any write after that is
 * silently dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using IXVEVO.DeliveryAndStatus.Models.Core.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Events;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Observe.Interfaces;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.Core
{
   public class ContentJobEventLogger : DisposableBase, IContentJobEventLogger
   {
      readonly string _jobName;
      readonly Guid _jobId;
      readonly FileStream _outputLog;
      public ContentJobEventLogger(string jobName, Guid jobId, string jobDir)
      {
         _jobName = jobName;
         _jobId = jobId;

         // jobDir is joined directly to the file name, so it must end with a directory separator.
         // FileShare.ReadWrite lets other readers and writers open the log while this logger holds
         // it.
         _outputLog = File.Open(jobDir + "job.log", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
         WriteToLogfile(string.Format("DAS Version: {0}", typeof(ContentJobEventLogger).Assembly.GetName().Version));
         WriteToLogfile(string.Format("--> Starting job[{0}] {1}", _jobId, _jobName));
      }

      /// <summary>
      /// DisposeManagedResource method called by the base class to release managed resources held this object.
      /// </summary>
      protected override void DisposeManagedResources()
      {
         // Close the job log
         if (_outputLog != null)
            _outputLog.Dispose();
      }

      /// <summary>
      /// On job complete event handler
      /// </summary>
      /// <param name="observable">Observable of that complete event</param>
      public void OnCompleted(IHPObservable<IEvent> observable)
      {
         WriteToLogfile(
            string.Format("--> {0} Complete [{1}] {2}", observable.GetType().Name, _jobId, _jobName));
      }

      public void OnError(Exception error, IHPObservable<IEvent> observable)
      {
         // Only the exception message is logged, not its type or stack trace.
         WriteToLogfile(string.Format("\t{0}- Exception Caught: \n\n{1}", observable.GetType().Name, error.Message));
      }

      public void OnNext(IEvent evt, IHPObservable<IEvent> observable)
      {
         // Job state events are checked first. Delivery events are logged only when their Source
         // is an IContentJobDelivery<IEvent>, and any other event writes nothing.
         JobStateEvent stateEvt = evt as JobStateEvent;
         if (stateEvt != null)
         {
            WriteToLogfile(
               string.Format("{0} - Change - id[{1}]: {2}; bytes={3}", stateEvt.Source.GetType().Name,
                  _jobId,
                  stateEvt.State, stateEvt.ByteCount));

         }
         else
         {
            DeliveryJobEvent deliverEvt = evt as DeliveryJobEvent;
            if (deliverEvt != null)
            {
               IContentJobDelivery<IEvent> cjd = deliverEvt.Source as IContentJobDelivery<IEvent>;
               if (cjd != null)
               {
                  // Report state only
                  WriteToLogfile(
                     string.Format("{0} - Change - id[{1}]: {2}; endpoint={3}; bytes={4}", deliverEvt.Source.GetType().Name,
                        _jobId,
                        cjd.State, deliverEvt.DeliveryEndPoint.Status.State, deliverEvt.DeliveryEndPoint.Status.Bytes));
               }
            }
         }
      }

      /// <summary>
      /// Write a line of output to the job log file.
      /// </summary>
      /// <param name="output">The string value to write to file.</param>
      public void WriteToLogfile(string output)
      {
         try
         {
            if (_outputLog != null)
            {
               // Encoding.ASCII replaces any non-ASCII character with '?'. Each line ends with a
               // bare "\n", not "\r\n".
               Byte[] bytes = System.Text.Encoding.ASCII.GetBytes(output + "\n");
               _outputLog.Write(bytes, 0, bytes.Length);
            }
         }
         catch (ObjectDisposedException) { }
      }
   }
}

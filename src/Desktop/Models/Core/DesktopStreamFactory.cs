using System.IO;
using IXVEVO.Models.Core;

namespace IXVEVO.Desktop.Models.Core
{
   #region Desktop stream factory

   /// <summary>
   /// Delivery Service stream factory used by file based delivery service for producing and opening file streams.
   /// </summary>
   /// <remarks> the destination will contain a directory and file that the
   /// caller provides. We are responsible for opening a stream usng that directory. </remarks>
   public class DesktopStreamFactory : StreamFactory
   {
      /// <summary>
      /// Build a file stream input
      /// </summary>
      /// <param name="source">disk file we want to open from</param>
      /// <returns>the live filestream</returns>
      public override Stream CreateInputStream(string source)
      {
         Validator.ThrowIfNullOrEmpty(source, "source");

         // A missing file gives null instead of an exception. A file deleted between this check
         // and the open still throws.
         if (File.Exists(source))
         {
            // Other readers may open the file, but writers are blocked while this stream is open.
            return new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
         }
         return null;
      }

      /// <summary>
      /// Build a file stream to be used for output.
      /// </summary>
      /// <param name="destName">full destination. Just need destination, since it is expected to already exist.</param>
      /// <param name="writeOnly">For output, can change permission to WriteOnly or ReadWrite</param>
      /// <returns>the live output filestream</returns>
      public override Stream CreateOutputStream(string destName, bool writeOnly)
      {
         Validator.ThrowIfNullOrEmpty(destName, "destName");
         // Create truncates an existing file or makes a new one. The directory must already exist.
         // No sharing is granted while the stream is open.
         return File.Open(destName, FileMode.Create, writeOnly ? FileAccess.Write : FileAccess.ReadWrite);
      }
   }
   #endregion
}

using System.IO;
using IXVEVO.Models.Factory.Interfaces;

namespace IXVEVO.Models.Core
{
    /// <summary>
    /// Opens the streams that job content is read from and delivered to.
    /// </summary>
    public abstract class StreamFactory : IFactory
    {
        /// <summary>
        /// Opens a stream to read the named source from, or null when it does not exist.
        /// </summary>
        public abstract Stream CreateInputStream(string source);

        /// <summary>
        /// Creates the named destination and opens it for writing.
        /// </summary>
        public abstract Stream CreateOutputStream(string destName, bool writeOnly);
    }
}

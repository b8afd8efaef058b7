using IXVEVO.Models.Print.Interfaces;

namespace IXVEVO.Models.Print.Interfaces
{
    /// <summary>
    /// A print queue.
    /// </summary>
    public interface IPrintQueue
    {
        /// <summary>The queue's name.</summary>
        string Name { get; }

        /// <summary>Whether the queue is static.</summary>
        bool IsStatic { get; }

        /// <summary>The queue's driver.</summary>
        IPrinterDriver PrinterDriver { get; }
    }

    /// <summary>
    /// A printer driver.
    /// </summary>
    public interface IPrinterDriver
    {
        /// <summary>The driver's name.</summary>
        string Name { get; }
    }
}

namespace IXVEVO.Models.Print.Queries
{
    /// <summary>
    /// A filter over query objects; the base admits every non-null object.
    /// </summary>
    public class QueryFilterBase<T>
    {
        /// <summary>
        /// Whether the object meets the filter's criteria.
        /// </summary>
        public virtual bool MeetsCriteria(T queryObject)
        {
            return queryObject != null;
        }
    }
}

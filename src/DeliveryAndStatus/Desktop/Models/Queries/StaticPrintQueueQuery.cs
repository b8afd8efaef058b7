using IXVEVO.Models.Core;
using IXVEVO.Models.Print.Interfaces;
using IXVEVO.Models.Print.Queries;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.Queries 
{
    /// <summary>
    /// Filters print queues to the static ones
    /// </summary>
    public class StaticPrintQueueQuery: QueryFilterBase<IPrintQueue>
    {
        /// <summary>
        /// Returns true if the passed queryObject meets all the predicate filter criteria and false otherwise.
        /// </summary>
        /// <param name="queryObject">The print queue to check.</param>
        /// <returns>True if the filter's criteria are met, false otherwise. </returns>
        public override bool MeetsCriteria(IPrintQueue queryObject)
        {
            // A queue passes only when it meets the base criteria and IsStatic is true. IsStatic
            // is not read when the base check fails.
            return base.MeetsCriteria(queryObject) &&
                   queryObject.IsStatic;
        }
    }
}

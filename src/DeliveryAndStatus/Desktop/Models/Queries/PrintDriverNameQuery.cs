using IXVEVO.Models.Core;
using IXVEVO.Models.Print.Interfaces;
using IXVEVO.Models.Print.Queries;
using System;
using System.Linq;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.Queries 
{
    /// <summary>
    /// Filters printers based on their installed printer driver name
    /// </summary>
    public class PrintDriverNameQuery: QueryFilterBase<IPrintQueue>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PrintDriverNameQuery" /> class.
        /// </summary>
        /// <param name="driverName">The printer driver name to match</param>
        public PrintDriverNameQuery(string driverName)
        {
            // An empty name is rejected, because Contains with an empty string would match every
            // driver.
            Validator.ThrowIfNullOrEmpty(driverName, "driverName");
            _driverName = driverName;
        }
        
        /// <summary>
        /// Returns true if the passed queryObject meets all the predicate filter criteria and false otherwise.
        /// </summary>
        /// <param name="queryObject">The print queue to check.</param>
        /// <returns>True if the filter's criteria are met, false otherwise. </returns>
        public override bool MeetsCriteria(IPrintQueue queryObject)
        {
            // The base criteria run first and short-circuit. Contains is an ordinal,
            // case-sensitive substring match: "PCL" matches "Model 400 PCL 6" but not "Model 400
            // pcl".
            return base.MeetsCriteria(queryObject) &&
                   queryObject.PrinterDriver.Name.Contains(_driverName);
        }

        private readonly string _driverName;
    }
}

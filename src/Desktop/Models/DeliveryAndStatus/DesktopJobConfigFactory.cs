using System;
using IXVEVO.Desktop.Utility;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Core;

namespace IXVEVO.Desktop.Models.DeliveryAndStatus
{
    /// <summary>
    /// Factory for <see cref="IJobConfiguration"/>
    /// </summary>
    public class DesktopJobConfigFactory : JobConfigFactory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DesktopJobConfigFactory"/> class.
        /// </summary>
        public DesktopJobConfigFactory() : base()
        {
        }

        /// <summary>
        ///  factory method for <see cref="IJobConfiguration"/> objects
        /// </summary>
        /// <param name="jobConfig">The job config.</param>
        /// <returns>an <see cref="IJobConfiguration"/> instance based on the supplied parameter, or null if the parameter is not supported.</returns>
        public override IJobConfiguration CreateJobConfig(string jobConfig)
        {
            Validator.ThrowIfNullOrEmpty(jobConfig, "jobConfig");

            // Values are read from the Config section of the INI file named by jobConfig.
            var file = new IniConfigFile(jobConfig, "Config");

            var config = new JobConfiguration
            {
                JobConfigFile = jobConfig,
                JobName = file.ReadValue("Name_t"),
                Uuid = new Guid(file.ReadValue("Uuid_t")),
                ContentFolder = file.ReadValue("ContentFolder_t"),
                SourceFile = file.ReadValue("SourceFileName_t"),
                PageCount = Convert.ToInt32(file.ReadValue("PageCount_i")),
                MimeType = file.ReadValue("MimeType_t"),
                JobTicketFile = file.ReadValue("OverridePrintTicket_t"),
                DestFile = file.ReadValue("DestFileName_t")
            };

            return config;
        }
    }
}

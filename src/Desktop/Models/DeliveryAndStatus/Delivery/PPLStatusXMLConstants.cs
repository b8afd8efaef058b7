/*
 * String keys for PPL job status XML: release code, e-mail, release expiration, destination name,
 * display and service, and custom and service data.
 */
namespace IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery
{
    public class PPLStatusXMLConstants
    {
        public const string JOB_RELEASE_CODE = "JobReleaseCode";
        public const string JOB_EMAIL = "JobEmail";
        public const string JOB_RELEASE_EXPIRATION = "JobReleaseExpiration";
        /// <summary>
        /// The three destination keys are lowercase, unlike the others, so they must be matched
        /// exactly as written.
        /// </summary>
        public const string JOB_DESTINATION_NAME = "name";
        public const string JOB_DESTINATION_DISPLAY = "display";
        public const string JOB_DESTINATION_SERVICE = "service";
        public const string JOB_CUSTOM_DATA = "CustomData";
        public const string JOB_SERVICE_DATA = "JobServiceData";
    }
}

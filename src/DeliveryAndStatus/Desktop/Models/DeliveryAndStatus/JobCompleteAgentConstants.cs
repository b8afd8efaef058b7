/*
 * String values that job config entries are matched against to choose and set up job-complete
 * agents.
 */
namespace IXVEVO.DeliveryAndStatus.Desktop.Models.DeliveryAndStatus
{
    public class JobCompleteAgentConstants
    {
        public const string EXECUTABLE = "exe";
        public const string BROWSER_URL = "url";
        /// <summary>
        /// Browser reuse is on only when the config value equals this string exactly.
        /// </summary>
        public const string REUSE_BROWSER_VALUE = "1";
    }
}

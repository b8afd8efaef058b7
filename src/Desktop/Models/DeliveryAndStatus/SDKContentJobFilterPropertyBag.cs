/*
 * Typed string accessors over the generic property bag for the settings
 * StreamingSDKContentJobFilter reads. That filter loads the DLL named by FilterDll and calls the
 * export named by FilterExport. It treats a FilterType of exactly SDKConverter as a converter that
 * receives input and output MIME types.
 */
namespace IXVEVO.Desktop.Models.DeliveryAndStatus
{
    using System.Security;
    using System.Security.Cryptography;
    using IXVEVO.Models.DeliveryAndStatus;
    using IXVEVO.Models.Core;
    using IXVEVO.Models.Properties;
    using IXVEVO.Models.DeliveryAndStatus.Delivery;
    using IXVEVO.Models.DeliveryAndStatus.Interfaces;

    /// <summary>
    /// Container for filter Properties passed down to the SDK dlls.
    /// </summary>
    public class SDKContentJobFilterPropertyBag : PropertyBag
    {
        public string FilterDll
        {
            get { return (string)GetValue("FilterDll_t"); }
        }

        public string FilterExport
        {
            get { return (string)GetValue("FilterExport_t"); }
        }

        public string FilterType
        {
            get { return (string)GetValue("FilterType_t"); }
        }
    }
}

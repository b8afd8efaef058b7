/*
 * Gives read-only typed access to MTI-specific filter properties on top of the generic SDK
 * property bag. Each getter reads one key defined in MTIFilterConstants and casts the stored value
 * to string, so a non-string value under that key throws InvalidCastException. MTIContentJobFilter
 * casts its property bag to this type and reads MtiSetJobConfigExport to find an optional export
 * that it calls before job streaming starts.
 */
namespace IXVEVO.Desktop.Models.DeliveryAndStatus.MTI
{
    using System.Security;
    using System.Security.Cryptography;
    using IXVEVO.Models.DeliveryAndStatus;
    using IXVEVO.Models.Core;
    using IXVEVO.Models.Properties;
    using IXVEVO.Models.DeliveryAndStatus.Delivery;

    /// <summary>
    /// Container for filter Properties passed down to the MTI SDK dlls.
    /// </summary>
    public class MTIContentJobFilterPropertyBag : SDKContentJobFilterPropertyBag
    {
        public string MtiConfigFile
        {
            get { return (string)GetValue(MTIFilterConstants.CONFIG_FILE_NAME); }
        }

        public string MtiOcmDll
        {
            get { return (string)GetValue(MTIFilterConstants.OCM_DLL_NAME); }
        }

        public string MtiFilterDll
        {
            get { return (string)GetValue(MTIFilterConstants.FILTER_DLL_NAME); }
        }

        public string MtiProcessStreamExport
        {
            get { return (string)GetValue(MTIFilterConstants.EXPORT_FUNCTION); }
        }

        /// <summary>
        /// When GetProcAddress finds no export by this name, the set-config call is skipped and
        /// initialization goes on in the base filter.
        /// </summary>
        public string MtiSetJobConfigExport
        {
            get { return (string)GetValue(MTIFilterConstants.SET_JOB_CONFIG_EXPORT); }
        }
    }

    public class MTIFilterConstants
    {
        public const string CONFIG_SECTION = "MtiConfig";
        public const string OCM_DLL_NAME = "MtiOCMDllName_t";
        public const string CONFIG_FILE_NAME = "MtiConfigFile_t";
        public const string EXPORT_FUNCTION = "MtiExportFunction_t";
        public const string FILTER_DLL_NAME = "MtiFilterDll_t";
        public const string TICKET_FILE_NAME = "MtiTicketFile_t";
        public const string RENDER_OPTIONS = "MtiRenderOptions_t";
        public const string SET_JOB_CONFIG_EXPORT = "MtiJobConfigExport_t";
    }
}

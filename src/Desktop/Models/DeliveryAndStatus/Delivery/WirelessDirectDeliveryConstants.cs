/*
 * Keys under which delivery attributes carry the wireless direct SSID and password.
 */
namespace IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery
{
    public class WirelessDirectDeliveryConstants
    {
        public const string ATTRIBUTE_DWSSID = "DWSSID";
        public const string ATTRIBUTE_DWPASSPHRASE = "DWPassword";
    }
}

namespace IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery
{
    /// <summary>
    /// Names and defaults for delivery straight to a printer's TCP/IP port.
    /// </summary>
    public class TcpIpDeliveryConstants
    {
        // Custom delivery configuration attribute
        public const string ATTRIBUTE_PORT = "port";

        // Default port
        public const int DEFAULT_PORT = 9100;
    }
}

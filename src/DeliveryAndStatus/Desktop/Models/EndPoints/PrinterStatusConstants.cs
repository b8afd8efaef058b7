namespace IXVEVO.DeliveryAndStatus.Desktop.Models.EndPoints
{
    /// <summary>
    /// Constants for printer status
    /// </summary>
    public class PrinterStatusConstants
    {
        /// <summary>
        /// Control panel text constant
        /// </summary>
        public const string CONTROL_PANEL_TEXT = "ControlPanelText";

        /// <summary>
        /// Device status constant
        /// </summary>
        public const string DEVICE_STATUS = "DeviceStatus";

        /// <summary>
        /// Printer Status Constant
        /// </summary>
        public const string PRINTER_STATUS = "PrinterStatus";

        /// <summary>
        /// Cover Status Constant
        /// </summary>
        public const string COVER_STATUS = "CoverStatus";

        /// <summary>
        /// Toner level status constant
        /// </summary>
        public const string MARKER_STATUS = "MarkerStatus";

        /// <summary>
        /// Printer sleep mode constant
        /// </summary>
        public const string SLEEP_MODE = "SleepMode";

        /// <summary>
        /// Printer online status
        /// </summary>
        public const string ONLINE_STATUS = "OnlineStatus";

        /// <summary>
        /// Printer device name constant
        /// </summary>
        public const string DEVICE_NAME = "DeviceName";

        /// <summary>
        /// Printer device URI constant
        /// </summary>
        public const string DEVICE_URI = "DeviceUri";
    }
}

namespace Evritra.Vantage.CoreAddin.CustomEvents.AudioMonitorEvent
{
    /// <summary>
    /// Known connection types are numbered 0 to 3; anything else maps to AudioTypeUnknown.
    /// </summary>
    public enum MmDeviceType
    {
        /// <summary>
        /// Audio sent to device via the Internal connection.
        /// </summary>
        AudioTypeInternal       = 0x00000000,

        /// <summary>
        /// Audio sent to device via the 3.5 mm connection.
        /// </summary>
        AudioType3Point5Mm      = 0x00000001,

        /// <summary>
        /// Audio sent to device via the bluetooth connection.
        /// </summary>
        AudioTypeBlueTooth      = 0x00000002,

        /// <summary>
        /// Audio sent to device via USB.
        /// </summary>
        AudioTypeUsb            = 0x00000003,

        /// <summary>
        /// Set to 0xFF (255), well outside the 0 to 3 range of the known types.
        /// </summary>
        AudioTypeUnknown          = 0x000000FF
    }
}

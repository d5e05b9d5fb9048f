namespace Tvsu.WMI.Dock
{
    /// <summary>
    /// These are C# literals, so each \\\\ becomes a single backslash and the scopes read as
    /// \\.\ROOT\WMI. PNP_ENTITY keeps a doubled backslash inside its WQL LIKE pattern because WQL
    /// string literals need it escaped. Its {0} is a string.Format slot.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// "Description" Property Name in WMI class
        /// </summary>
        public const string Description = "Description";

        /// <summary>
        /// Manufacturer Property Name in WMI class
        /// </summary>
        public const string Manufacturer = "Manufacturer";

        /// <summary>
        /// Active Property Name in WMI class
        /// </summary>
        public const string Active = "Active";

        public const string InstanceName = "InstanceName";

        /// <summary>
        /// Method name on the WmiMonitorDescriptorMethods class. BlockId and BlockContent below are
        /// the names of its input and output parameters.
        /// </summary>
        public const string WmiGetMonitorRawEEdidV1Block = "WmiGetMonitorRawEEdidV1Block";

        public const string BlockId = "BlockId";

        /// <summary>
        /// "BlockContent" property name in WMI class
        /// </summary>
        public const string BlockContent = "BlockContent";

        /// <summary>
        /// VideoOutputTechnology Property name in WMI Class
        /// </summary>
        public const string VideoOutputTechnology = "VideoOutputTechnology";

        /// <summary>
        /// DisplayLinkdevice description.
        /// </summary>
        public const string DISPLAYLINK_DESCRIPTION = "DisplayLink USB Device";

        /// <summary>
        /// Query to search for wmi monitors
        /// </summary>
        public const string QUERY_WMIMONITORS = "Select * From Win32_PnPEntity Where PnPClass='Monitor'";

        /// <summary>
        /// scope string for wmi connection to get monitor information
        /// </summary>
        public const string SCOPE_WMICONNECTIONPARAMS = "\\\\.\\ROOT\\WMI";

        /// <summary>
        /// Query string to connect to Dock device.
        /// </summary>
        public const string QUERY_DOCKDEVICE = "\\\\.\\ROOT\\EVRITRA\\DOCK_MANAGER";

        /// <summary>
        /// Query string to retrieve monitor connection params
        /// </summary>
        public const string QUERY_WMCONNECTIONPARAMS = "SELECT * FROM WmiMonitorConnectionParams";

        /// <summary>
        /// The {0} slot takes the machine name of a WMI object path. The other scopes here use a
        /// dot for the local machine.
        /// </summary>
        public const string WMI_MONITORDESCRIPTIONMETHODS = "\\\\{0}\\root\\wmi:WmiMonitorDescriptorMethods";

        /// <summary>
        /// the search string
        /// </summary>
        public const string DEVICEPROPERTY_PNPDEVICEID = "PNPDeviceID";

        /// <summary>
        /// VideoOutputTechnology value for USB Displays
        /// </summary>
        public const string VIDEOUTTECH_DISPLAYPORTEXTERNAL = "10";

        /// <summary>
        /// Monitor instance name index
        /// </summary>
        public const int INSTANCE_INDEX = 1;

        /// <summary>
        /// These are raw integer indexes, so they must match what the property lookup expects.
        /// Changing one reads a different property.
        /// </summary>
        public const int DEVICENODEPROPERTY_CONTAINERID = 37;

        public const int DEVICENODEPROPERTY_CHILD_INSTANCE = 2;

        public const int DEVICENODEPROPERTY_CHILD_MANUFACTURER = 12;

        /// <summary>
        /// root hub key word
        /// </summary>
        public const string ROOT_HUB = "ROOT_HUB30";

        /// <summary>
        /// vid marker
        /// </summary>
        public const string VID = "VID_";

        /// <summary>
        /// pid marker
        /// </summary>
        public const string PID = "PID_";

        /// <summary>
        /// query string
        /// </summary>
        public const string PNP_ENTITY = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\{0}%'";

        /// <summary>
        /// human interface device GUID
        /// </summary>
        public const string HID_GUID = "745A17A0-74D3-11D0-B6FE-00A0C90F57DA";

        /// <summary>
        /// universal serial bus host controller GUID
        /// </summary>
        public const string USB_GUID = "36fc9e60-c465-11cf-8056-444553540000";

        /// <summary>
        /// network adapters GUID
        /// </summary>
        public const string NETWORK_GUID = "4D36E972-E325-11CE-BFC1-08002BE10318";

        /// <summary>
        /// audio inputs and outputs GUIDs
        /// </summary>
        public const string AUDIO_GUID = "4d36e96c-e325-11ce-bfc1-08002be10318";

        /// <summary>
        /// DisplayAdapter GUIDs
        /// </summary>
        public const string DISPLAY_GUID = "4d36e968-e325-11ce-bfc1-08002be10318";

        /// <summary>
        /// UsbBillboard guid
        /// </summary>
        public const string BILLBOARD_GUID = "88bae032-5a81-49f0-bc3d-a4ff138216d6";

        /// <summary>
        /// PortableDevice guid
        /// </summary>
        public const string PORTABLE_DEVICE_GUID = "eec5ad98-8080-425f-922a-dabf3de3f69a";

        /// <summary>
        /// this is to idnetify the parent id of a PnP device
        /// </summary>
        public const string DeviceID = "DeviceID";
    }

}

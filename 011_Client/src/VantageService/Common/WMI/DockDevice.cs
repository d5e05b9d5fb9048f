/*
 * Holds the currently connected dock as one shared object that Initialize fills, Clear resets and
 * GetInstance reads, and whose properties also form the schema of the DockDevice WMI class.
 * GetInstance checks USBDevInfo as well, so the object is returned only while a dock is detected.
 */
using System;
using Tvsu.Util;

namespace Tvsu.WMI.Dock
{
    public sealed class DockDevice
    {
        /// <summary>
        /// Lazy creates the shared object on the first read of Value; both Initialize and Clear
        /// cause that read.
        /// </summary>
        private static Lazy<DockDevice> _instance = new Lazy<DockDevice>(() => { return new DockDevice(); });

        [Key]
        public string DockId { get; set; } = string.Empty;

        public string FWVersion { get; set; } = string.Empty;

        public string MACAddress { get; set; } = string.Empty;

        public string MachineType { get; set; } = string.Empty;

        public string SerialNumber { get; set; } = string.Empty;

        public string AvailableFWVersion { get; set; } = string.Empty;

        /// <summary>
        /// Kept only in memory; the Ignore attribute leaves it out of the WMI class.
        /// </summary>
        [Ignore]
        public string DockIdentifier { get; set; } = string.Empty;

        public static void Initialize(string dockId, string dockIdentifier, string fwVersion, string macAddress, string machineType, string serialNumber)
        {
            _instance.Value.Init(dockId, dockIdentifier, fwVersion, macAddress, machineType, serialNumber);
        }

        /// <summary>
        /// AvailableFWVersion is not set here, so both Initialize and Clear leave it as it was.
        /// </summary>
        private void Init(string dockId, string dockIdentifier, string fwVersion, string macAddress, string machineType, string serialNumber)
        {
            this.DockId = dockId;
            this.DockIdentifier = dockIdentifier;
            this.FWVersion = fwVersion;
            this.MACAddress = macAddress;
            this.MachineType = machineType;
            this.SerialNumber = serialNumber;
        }

        public static void Clear()
        {
            _instance.Value.Init(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        public static DockDevice GetInstance()
        {
            // Returns null until Initialize or Clear has created the shared object; IsValueCreated
            // checks this without creating it.
            if (!_instance.IsValueCreated)
            {
                return null;
            }

            USBDevInfo.Instance.Refresh();

            if (!USBDevInfo.Instance.IsDockFound)
            {
                return null;
            }

            return _instance.Value;
        }
    }
}

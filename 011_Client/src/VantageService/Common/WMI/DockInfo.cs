/*
 * Snapshot record of a dock for the DockInfo WMI class, built from a DockDevice with a time stamp
 * and later updated field by field by DockWMIManager.
 */
using Tvsu.Util.Log;
using System;

namespace Tvsu.WMI.Dock
{
    public class DockInfo
    {
        private static TvsuLogger _Logger = TvsuLogger.Instance;

        [Key]
        public string DockId { get; set; }

        public string FWVersion { get; set; }

        public string MACAddress { get; set; }

        public string MachineType { get; set; }

        public string SerialNumber { get; set; }

        public string AvailableFWVersion { get; set; }

        public string Date { get; set; }

        public string LastUpdateOn { get; set; }

        /// <summary>
        /// Declared as text in WMI; null is written as an empty string and read back as null.
        /// </summary>
        public bool? LatestFirmwareFlag { get; set; }

        /// <summary>
        /// Copies the identity and firmware fields and stamps Date with the local time in "u"
        /// format; AvailableFWVersion, LastUpdateOn and LatestFirmwareFlag stay null. A null device
        /// gives null.
        /// </summary>
        public static DockInfo GetDockInfo(DockDevice dockDevice)
        {
            try
            {
                if(dockDevice!=null)
                {
                    var dt = System.DateTime.Now.ToString("u");
                    return new DockInfo() { DockId = dockDevice.DockId, FWVersion = dockDevice.FWVersion, MACAddress = dockDevice.MACAddress, MachineType = dockDevice.MachineType, SerialNumber = dockDevice.SerialNumber, Date = dt }; 
                }               
            }
            catch (Exception ex)
            {
                _Logger.Info("GetDockInfo exception: " + ex.Message);
            }
            return null;
        }
    }
}

/*
 * Records of dock firmware updates: DockManager is mapped to its own WMI class, keyed by
 * InstanceID and created by DockWMIManager.CreateDockAllClass, and DockPackgeInfo pairs a package
 * id with one such record.
 */
using System;
using Tvsu.Util.Log;

namespace Tvsu.WMI.Dock
{
    [Serializable]
    public class DockManager
    {
        [Key]
        public string InstanceID { get; set; }

        public string DockId { get; set; }

        public string ErrorCode { get; set; }

        public string FWUpdateDate { get; set; }

        public string MACAddress { get; set; }

        public string MachineType { get; set; }

        public string NewVersion { get; set; }

        public string OldVersion { get; set; }

        public string SerialNumber { get; set; }

        public string UpdateStatus { get; set; }
    }

    [Serializable]
    public class DockPackgeInfo
    {
        public string packageID; // To locate the new pkg to update
        public DockManager dockManager;
    }
}

using System.Collections.Generic;
using System.Linq;
using Tvsu.WMI;
using Tvsu.WMI.Dock;

namespace Client.tvsu_accesspry
{
    /// <summary>
    /// The docks this machine has met, as DockWMIManager records them in WMI.
    /// </summary>
    public class DockManagement
    {
        /// <summary>
        /// The machine types of the recorded dock devices, whose catalogs the engine asks for besides the machine's own
        /// </summary>
        public static List<string> DockMTList
        {
            get
            {
                List<DockDevice> docks = new CrudWMIRepository<DockDevice>().FindAll() ?? new List<DockDevice>();
                return docks.Select(d => d.MachineType).Distinct().ToList();
            }
        }
    }
}

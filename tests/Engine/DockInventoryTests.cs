using System;
using System.IO;
using System.Linq;
using Tvsu.Util;
using Tvsu.WMI;
using Tvsu.WMI.Dock;
using Xunit;

namespace Program.Tests.Engine
{
    public class DockInventoryTests
    {
        /// <summary>The machine's WMI as the stand-in keeps it: USB hubs and controllers listed, none of them a dock.</summary>
        const string Repository = "{ \"root\\\\cimv2\": { \"Win32_USBHub\": [], \"Win32_USBControllerDevice\": [] } }";

        public class Engine : MarshalByRefObject
        {
            /// <summary>
            /// The dock arrives (as the add-in learns of it: a device arrival, then the dock's own information) or leaves, and
            /// the engine records the docks in WMI; answers the id it records under.
            /// </summary>
            public string Dock(bool arrived, string firmware)
            {
                USBDevInfo.Instance.IsDockFound = arrived;
                DockDevice.Initialize("SN40AY0001", @"USB\VID_17EF&PID_A38F", firmware, "00-11-22-33-44-55", "40AY", "SN40AY0001");
                string dockId = null;
                DockWMIManager.Instance.UpdateDockWMIInfo(ref dockId);
                return dockId;
            }

            public void FirmwareChecked(string dockId, string lastUpdateOn, string availableFirmware)
            {
                DockWMIManager.Instance.UpdateDockInfoWMIInfoByDockId(dockId, lastUpdateOn, false, availableFirmware);
            }

            /// <summary>The recorded dock devices and the dock's record, as "DockId FWVersion MachineType ..."</summary>
            public string[] Records(string dockId)
            {
                DockInfo info = new CrudWMIRepository<DockInfo>().FindById(dockId);
                return new[]
                {
                    string.Join("|", new CrudWMIRepository<DockDevice>().FindAll().ConvertAll(d => d.DockId + " " + d.FWVersion + " " + d.MachineType + " " + d.MACAddress)),
                    info.DockId + " " + info.FWVersion + " " + info.SerialNumber + " " + info.LastUpdateOn + " " + info.AvailableFWVersion + " " + info.LatestFirmwareFlag
                };
            }
        }

        static string[] WithRepository(Func<Engine, string[]> run)
        {
            string repository = Path.Combine(ProgramStart.NewFolder(), "wmi.json");
            File.WriteAllText(repository, Repository);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
            try
            {
                using (var engine = new EngineDomain<Engine>())
                {
                    return run(engine.Engine);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            }
        }

        [Fact]
        public void RecordsTheArrivedDockAndItsFirmwareCheckInWmi()
        {
            string[] records = WithRepository(engine =>
            {
                string dockId = engine.Dock(true, "1.2.3");
                engine.FirmwareChecked(dockId, "2026-12-01", "1.3.0");
                return engine.Records(dockId);
            });

            Assert.Equal(new[] { "SN40AY0001 1.2.3 40AY 00-11-22-33-44-55", "SN40AY0001 1.2.3 SN40AY0001 2026-12-01 1.3.0 False" }, records);
        }

        [Fact]
        public void KeepsTheHighestFirmwareSeenAndTheDocksRecordWhenTheDockLeaves()
        {
            string[] records = WithRepository(engine =>
            {
                string dockId = engine.Dock(true, "1.2.10");
                engine.Dock(true, "1.2.9");
                string[] docked = engine.Records(dockId);
                engine.Dock(false, "1.2.9");
                return docked.Concat(engine.Records(dockId)).ToArray();
            });

            Assert.Equal(new[] { "SN40AY0001 1.2.10 40AY 00-11-22-33-44-55", "SN40AY0001 1.2.10 SN40AY0001   ", "", "SN40AY0001 1.2.10 SN40AY0001   " }, records);
        }
    }
}

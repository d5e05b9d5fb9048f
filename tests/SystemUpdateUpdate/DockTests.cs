using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Program.Tests.Engine;
using Program.Tests.Install;
using Xunit;

namespace Program.Tests.SystemUpdateUpdate
{
    /// <summary>
    /// Get-DockInfo (USBDevInfo: the USB hubs of WMI's repository, the USB devices of WinRT's) and the dock's automatic
    /// update when a supported dock arrives, on a machine whose WMI repository holds the dock's hub.
    /// </summary>
    public class DockTests
    {
        [Fact]
        public void ADockArrivingIsNotReadWithoutTheSupportedDocksList()
        {
            string repository = Path.Combine(ProgramStart.NewFolder(), "wmi.json");
            File.WriteAllText(repository, "{ \"root\\\\cimv2\": { \"Win32_USBHub\": [ { \"DeviceID\": \"USB\\\\VID_2109&PID_8887\\\\SN0001\", " +
                "\"PNPDeviceID\": \"USB\\\\VID_2109&PID_8887\\\\SN0001\", \"Status\": \"OK\" } ], \"Win32_USBControllerDevice\": [] }, " +
                "\"root\\\\Evritra\": { \"DockDevice\": [], \"DockInfo\": [], \"DockManager\": [] } }");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
            try
            {
                using (var machine = new InstallMachine())
                using (var domain = new EngineDomain<UpdateAddin>())
                {
                    domain.Engine.Start();
                    domain.Engine.DeviceArrived(@"\\?\USB#VID_2109&PID_8887#SN0001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}");
                    JObject dock = JObject.Parse(domain.Engine.Send("Get-DockInfo", ""));

                    // the list of supported docks (their names and machine types) is downloaded again at each start and that
                    // download stops at MoveFileEx; WinRT lists no USB device: no dock is read, none is updated
                    Assert.All(new[] { "productName", "machineType", "firmwareVersion" }, n => Assert.Equal(JTokenType.Null, dock[n].Type));
                    Assert.Empty(JObject.Parse(File.ReadAllText(repository))["root\\Evritra"]["DockDevice"]);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            }
        }
    }
}

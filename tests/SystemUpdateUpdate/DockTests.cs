using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Program.Tests.Engine;
using Program.Tests.Install;
using Program.Tests.Scan;
using Telrevex.Util;
using Xunit;

namespace Program.Tests.SystemUpdateUpdate
{
    /// <summary>
    /// Get-DockInfo (USBDevInfo: the USB hubs of WMI's repository, the USB devices of WinRT's) and the dock's automatic
    /// update when a supported dock arrives, on a machine whose WMI repository holds the dock's hub and a server on
    /// 127.0.0.1 that serves the list of supported docks (SupportedDocksURL).
    /// </summary>
    public class DockTests
    {
        static readonly string Docks = Path.Combine(Utilities.AddinDataFolder, @"session\supported_docks.json");

        [Fact]
        public void TheSupportedDocksListIsDownloadedButADockArrivingIsNotRead()
        {
            string repository = Path.Combine(ProgramStart.NewFolder(), "wmi.json");
            File.WriteAllText(repository, "{ \"root\\\\cimv2\": { \"Win32_USBHub\": [ { \"DeviceID\": \"USB\\\\VID_2109&PID_8887\\\\SN0001\", " +
                "\"PNPDeviceID\": \"USB\\\\VID_2109&PID_8887\\\\SN0001\", \"Status\": \"OK\" } ], \"Win32_USBControllerDevice\": [] }, " +
                "\"root\\\\Evritra\": { \"DockDevice\": [], \"DockInfo\": [], \"DockManager\": [] } }");
            try
            {
                using (var server = new LocalHttpsServer())
                using (var machine = new InstallMachine("<add key=\"RepositoryLocation\" value=\"{0}\"/><add key=\"Domain\" value=\"127.0.0.1\"/>"
                    + "<add key=\"SupportedDocksURL\" value=\"" + server.Url + "supported_docks.json\"/>"))
                {
                    Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository); // in place of ScanMachine's
                    using (var domain = new EngineDomain<UpdateAddin>())
                    {
                        server.Files["/supported_docks.json"] = Encoding.UTF8.GetBytes("[{\"dock_identifier\":\"VID_2109&PID_8887\",\"machine_type\":\"40AY\",\"device_name\":\"Dock\"}]");
                        domain.Engine.Start();
                        domain.Engine.DeviceArrived(@"\\?\USB#VID_2109&PID_8887#SN0001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}");
                        JObject dock = JObject.Parse(domain.Engine.Send("Get-DockInfo", ""));

                        // the list of supported docks (their names and machine types) is downloaded into the session when the
                        // dock is first asked for; the add-in follows a device's arrival only beside the commercial Vantage (not
                        // installed here), and WinRT lists no USB device: no dock is read, none is updated
                        Assert.Equal(server.Files["/supported_docks.json"], File.ReadAllBytes(Docks));
                        Assert.All(new[] { "productName", "machineType", "firmwareVersion" }, n => Assert.Equal(JTokenType.Null, dock[n].Type));
                        Assert.Empty(JObject.Parse(File.ReadAllText(repository))["root\\Evritra"]["DockDevice"]);
                    }
                }
            }
            finally
            {
                File.Delete(Docks);
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.DeviceInformation;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.CoreAddin
{
    [Collection("CoreAddin")]
    public class InfoTests
    {
        readonly CoreAddinFixture _core;

        public InfoTests(CoreAddinFixture core) => _core = core;

        [Fact]
        public void SelfSelectUpdateKeepsWhatTheUpdateLeavesOut()
        {
            const string userKey = @"Software\WOW6432Node\Evritra\VantageService";
            try
            {
                Assert.Equal("{\"result\":true}", _core.Send("CustomerInfo.SelfSelect", "Update-Config", "{\"segment\":\"Consumer\",\"smbRole\":\"Owner\"}").Payload);
                _core.Send("CustomerInfo.SelfSelect", "Update-Config", "{\"customtags\":\"gamer\"}");

                Assert.Equal("{\"customtags\":\"gamer\",\"segment\":\"Consumer\",\"smbRole\":\"Owner\"}", _core.Send("CustomerInfo.SelfSelect", "Get-Config").Payload);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(userKey))
                    Assert.Equal("Consumer", key.GetValue("Segment"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(userKey, false);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Evritra\VantageService\AddinSettings", true))
                    key?.DeleteValue("SelfSelectConfig", false);
            }
        }

        [Fact]
        public void RunningShellInfoIsTheOneLastSet()
        {
            const string shell = "{\"appId\":\"E046963F.LenovoCompanion\",\"brand\":\"idea\"}";

            Assert.Equal("true", _core.Send("Vantage.CommonShell", "Set-RunningShellInfo", shell).Payload);
            Assert.Equal(shell, _core.Send("Vantage.CommonShell", "Get-RunningShellInfo").Payload);
        }

        [Fact]
        public void ListAllGivesTheVersionOfEachAddinManifest()
        {
            string addins = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evritra\Vantage\Addins";
            bool existed = Directory.Exists(addins);
            string folder = Path.Combine(addins, "CoreAddinTests");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "AddinManifest.xml"), "<AddinManifest><Name>CoreAddinTests</Name><Version>1.2.3.4</Version></AddinManifest>");
            try
            {
                Assert.Equal("1.2.3.4", (string)JObject.Parse(_core.Send("Vantage.Components", "List-All").Payload)["CoreAddinTests"]);
            }
            finally
            {
                Directory.Delete(existed ? folder : addins, true);
            }
        }

        [Fact]
        public void QuietPeriodIsNotCalculatedBelowTheNewWindowsVersion()
        {
            Assert.Equal("{\"isQuietPeriod\":false}", _core.Send("VantageService.OOBE", "Calc-QuietPeriod").Payload);
        }

        [Fact]
        public void AbParamsCarryTheDeviceId()
        {
            Assert.Equal(Device.Smbios.EvritraDeviceId, (string)JObject.Parse(_core.Send("Evritra.Vantage.ConfigInfo", "Get-ABParams").Payload)["d_id"]);
        }

        [Fact]
        public void BiosSupportsNoFunctionWithoutItsUefiVariables()
        {
            var response = _core.Send("Vantage.CoreBiosAssistant", "Get-SupportFunction");

            Assert.Equal("{\"secureWipe\":false,\"setupUtility\":false,\"interruptMenu\":false,\"biosAssistant\":false,\"logoDIY\":false}", response.Payload);
        }

        [Fact]
        public void DeviceInfoDescribesThisMachine()
        {
            JObject info = JObject.Parse(_core.Send("VantageService.DeviceInfo", "Get-DeviceInfo").Payload);

            Assert.Equal(Device.Processor.Name, (string)info["cpu"]["name"]);
            Assert.Equal(Device.Os.OsFullVersion, (string)info["os"]["version"]);
            Assert.Equal(Environment.MachineName, (string)info["deviceSpec"]["deviceName"]);
        }

        [Fact]
        public void MemoryUsageIsThatOfThisMachine()
        {
            JObject usage = JObject.Parse(_core.Send("VantageService.DeviceInfo", "Get-MemoryUsage").Payload);

            Assert.Equal((long)Device.MemoryUsage.TotalSizeInBytes, (long)usage["totalSizeInBytes"]);
            Assert.InRange((long)usage["avaliableSize"], 1, (long)usage["totalSizeInBytes"]);
        }

        [Fact]
        public void DiskInfoDescribesTheDisksOfThisMachine()
        {
            var response = _core.Send("VantageService.DeviceInfo", "Get-DiskInfo");

            // its drives C:, D:, ... are file systems that Mono finds mounted too, each on a disk
            JToken disks = JObject.Parse(response.Payload)["disks"];
            var partitions = disks.SelectMany(disk => disk["partitions"]).ToList();
            var mounted = DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => drive.TotalSize).ToList();
            Assert.Equal(0, response.ErrorCode);
            Assert.NotEmpty(disks);
            Assert.All(disks, disk => Assert.True((long)disk["sizeInBytes"] > 0));
            Assert.Equal(partitions.Select((_, i) => ((char)('C' + i)).ToString()), partitions.Select(p => (string)p["driveLetter"]).OrderBy(l => l));
            Assert.All(partitions, partition => Assert.Contains((long)partition["sizeInBytes"], mounted));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json.Linq;
using Program.Tests.CoreAddin;
using Xunit;

namespace Program.Tests.CoreDevices
{
    /// <summary>System.Utilities.CoreWlan and the performance streams of VantageService.DeviceInfo.</summary>
    [Collection("CoreAddin")]
    public class DeviceInfoTests
    {
        readonly CoreAddinFixture _core;

        public DeviceInfoTests(CoreAddinFixture core) => _core = core;

        [Fact]
        public void WlanBssListDescribesEachWirelessInterface()
        {
            string wlan = Environment.GetEnvironmentVariable("WLAN_INTERFACES");
            File.WriteAllText(wlan, @"[ { ""Guid"": ""3f1d2c4b-5a69-4e7f-8a9b-0c1d2e3f4a5b"", ""Description"": ""Wireless adapter"", ""State"": 1,
                ""Connection"": { ""ProfileName"": ""home"", ""Ssid"": ""home"", ""Bssid"": ""00:11:22:33:44:55"", ""SignalQuality"": 80 },
                ""Networks"": [ { ""ProfileName"": ""home"", ""Ssid"": ""home"", ""SignalQuality"": 80, ""SecurityEnabled"": true } ],
                ""Bss"": [ { ""Ssid"": ""home"", ""Bssid"": ""00:11:22:33:44:55"", ""Rssi"": -45, ""Rates"": [ 130, 132 ], ""Ies"": ""0004686F6D65"" },
                           { ""Ssid"": ""home"", ""Bssid"": ""00:11:22:33:44:77"", ""Rssi"": -60 },
                           { ""Ssid"": """", ""Bssid"": ""00:11:22:33:44:66"", ""Rssi"": -70 } ] } ]");
            try
            {
                JToken adapter = JArray.Parse(_core.Send("System.Utilities.CoreWlan", "Get-WlanBSSList").Payload).Single();
                JToken network = adapter["AvailableNetworks"].Single();

                Assert.Equal("3f1d2c4b-5a69-4e7f-8a9b-0c1d2e3f4a5b", (string)adapter["InterfaceGuid"]);
                Assert.Equal("00-11-22-33-44-55", (string)adapter["ConnectionInfo"]["ucDot11MacAddress"]);
                Assert.Equal(2, (int)network["uNumberOfBssids"]);
                Assert.Equal(new[] { -45, -60 }, network["bssEntries"].Select(b => (int)b["lRssi"]));
                Assert.Equal(new[] { 130, 132 }, network["bssEntries"][0]["wlanRateSet"].Select(r => (int)r));
                Assert.Equal(Convert.ToBase64String(new byte[] { 0, 4, (byte)'h', (byte)'o', (byte)'m', (byte)'e' }), (string)network["bssEntries"][0]["informationElements"]);
                Assert.Equal("00-11-22-33-44-66", (string)adapter["HiddenBssEntries"].Single()["ucDot11MacAddress"]);
            }
            finally
            {
                File.Delete(wlan);
            }
        }

        [Fact]
        public void WithoutTheWlanServiceTheListIsEmpty()
        {
            Response response = _core.Send("System.Utilities.CoreWlan", "Get-WlanBSSList");

            Assert.Equal(0, response.ErrorCode);
            Assert.Equal("null", response.Payload);
        }

        [Fact]
        public void PerformanceStreamsStopAtTheProcessorFrequencyWhichIsWindowsOnly()
        {
            foreach (string command in new[] { "Monitor-SystemPerformance", "Monitor-PerformanceInfo" })
            {
                var progress = new List<Response>();
                Response response = _core.Addin.HandleRequest(new Request
                {
                    Contract = "VantageService.DeviceInfo",
                    Command = command,
                    Payload = "{\"intervalMs\":1000}",
                    CallerPid = (uint)Process.GetCurrentProcess().Id,
                    ClientId = "VantageServiceHost"
                }, progress.Add);

                Assert.Equal(new DllNotFoundException().HResult, response.ErrorCode); // NtQuerySystemInformation (ntdll.dll)
                Assert.Contains("ntdll.dll", response.ErrorDesc);
                Assert.Empty(progress);
            }
        }
    }
}

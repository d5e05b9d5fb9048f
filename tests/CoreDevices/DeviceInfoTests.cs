using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo;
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
        public void SystemPerformanceStreamsThisMachinesFiguresUntilTheCallbackFails()
        {
            List<JObject> progress = Stream("Monitor-SystemPerformance", 1000, out Response response, out _);

            double maxMhz = MaxMhz();
            bool displayAdapters = Directory.Exists("/sys/class/drm") && Directory.GetDirectories("/sys/class/drm", "card*")
                .Any(card => File.Exists(Path.Combine(card, "device/vendor")));
            Assert.Equal(0, response.ErrorCode);
            Assert.Equal(2, progress.Count);
            foreach (JObject metrics in progress)
            {
                Assert.InRange((double)metrics["cpuGhz"], maxMhz > 0 ? 0.01 : 0, maxMhz / 1000 + 0.01);
                Assert.InRange((double)metrics["cpuLoad"], 0, 100);
                if (displayAdapters)
                    Assert.Contains("PCI\\VEN_", (string)metrics["gpu"]["name"]);
                else
                    Assert.Equal("Microsoft Basic Render Driver", (string)metrics["gpu"]["name"]);
                AssertMemory(metrics);
                // the payload reads back as the figures it was written from
                Assert.Equal(JToken.Parse(metrics.ToString()), JToken.Parse(SystemMetrics.FromJson(metrics.ToString()).ToJson()), JToken.EqualityComparer);
            }
        }

        [Fact]
        public void PerformanceInfoStreamsThisMachinesFiguresAtTheIntervalAskedOnMainsPower()
        {
            List<JObject> progress = Stream("Monitor-PerformanceInfo", 1500, out Response response, out TimeSpan apart);

            double maxMhz = MaxMhz();
            Assert.Equal(0, response.ErrorCode);
            Assert.Equal(2, progress.Count);
            Assert.InRange(apart.TotalMilliseconds, CoreAddinFixture.Discharging ? 9500 : 1400, CoreAddinFixture.Discharging ? 15000 : 9000); // on battery: ten seconds apart
            foreach (JObject metrics in progress)
            {
                Assert.InRange((double)metrics["cpuGhz"], maxMhz > 0 ? 0.01 : 0, maxMhz / 1000 + 0.01);
                Assert.InRange((double)metrics["cpuLoad"], 0, 100);
                Assert.InRange((double)metrics["gpuUtilization"], 0, 100);
                AssertMemory(metrics);
            }
        }

        List<JObject> Stream(string command, int intervalMs, out Response response, out TimeSpan apart)
        {
            var progress = new List<JObject>();
            var times = new List<DateTime>();
            response = _core.Addin.HandleRequest(new Request
            {
                Contract = "VantageService.DeviceInfo",
                Command = command,
                Payload = "{\"intervalMs\":" + intervalMs + "}",
                CallerPid = (uint)Process.GetCurrentProcess().Id,
                ClientId = "VantageServiceHost"
            }, p =>
            {
                progress.Add(JObject.Parse(p.Payload));
                times.Add(DateTime.UtcNow);
                if (progress.Count == 2)
                    throw new IOException("the client is gone");
            });
            apart = times.Count == 2 ? times[1] - times[0] : TimeSpan.Zero;
            return progress;
        }

        static double MaxMhz()
        {
            // the highest MHz of this machine's processors: cpufreq's, else /proc/cpuinfo's
            double[] cpufreq = Directory.GetDirectories("/sys/devices/system/cpu", "cpu*")
                .Select(cpu => Path.Combine(cpu, "cpufreq/cpuinfo_max_freq")).Where(File.Exists).Select(f => double.Parse(File.ReadAllText(f)) / 1000).ToArray();
            double maxMhz = cpufreq.Any() ? cpufreq.Max() : File.ReadLines("/proc/cpuinfo").Where(l => l.StartsWith("cpu MHz"))
                .Select(l => double.Parse(l.Split(':')[1])).DefaultIfEmpty().Max();
            return maxMhz;
        }

        static void AssertMemory(JObject metrics)
        {
            long memTotal = File.ReadLines("/proc/meminfo").Where(l => l.StartsWith("MemTotal:"))
                .Select(l => long.Parse(l.Split(':')[1].Replace("kB", "").Trim()) * 1024).Single();
            Assert.Equal(memTotal, (long)metrics["memoryUsage"]["totalSizeInBytes"]);
            Assert.InRange((long)metrics["memoryUsage"]["avaliableSize"], 1, memTotal);
        }
    }
}

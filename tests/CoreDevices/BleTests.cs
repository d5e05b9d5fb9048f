using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Vantage.CoreAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Microsoft.Win32;
using Program.Tests.CoreAddin;
using Xunit;

namespace Program.Tests.CoreDevices
{
    /// <summary>Vantage.BleDeviceMonitor: GATT monitors, the BLE scan's state machine, NotifyIdle.</summary>
    [Collection("CoreAddin")]
    public class BleTests
    {
        // the manufacturer data of the cloud setting's device (vendor 17EF, product 60E0), its MAC at bytes 9..14 reversed
        const string Advertisement = "{\"Advertisements\":[{\"Address\":\"AA:BB:CC:DD:EE:01\",\"Sections\":[{\"DataType\":255,\"Data\":\"EF17E060%sFFEEDDCCBBAA\"}]}]}";

        readonly CoreAddinFixture _core;

        public BleTests(CoreAddinFixture core) => _core = core;

        static void Radio(string json) => File.WriteAllText(Environment.GetEnvironmentVariable("BLUETOOTH_RADIO"), json);

        static void Bluetooth(string state)
        {
            CoreAddinFixture.EventsFiredBy(() =>
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CoreAddinFixture.BluetoothKey, true))
                    key.SetValue("State", state);
            }, "RegistryChange");
            Thread.Sleep(200);
        }

        static bool Advertised(System.Collections.Generic.List<Event> events) => events.Any(e => e.Name == "BleAdvertisementEvent");

        [Fact]
        public void GattMonitorsAreKeptForTheDevicesThatAnswer()
        {
            Radio("{\"LEDevices\":[\"AA:BB:CC:DD:EE:FF\"]}");
            try
            {
                Assert.Equal("Succeed", _core.Send("Vantage.BleDeviceMonitor", "Start", "aa-bb-cc-dd-ee-ff").ErrorDesc);
                Assert.Equal("Succeed", _core.Send("Vantage.BleDeviceMonitor", "Start", "AA-BB-CC-DD-EE-00").ErrorDesc); // nothing answers there
                Assert.Equal("[\"AA-BB-CC-DD-EE-FF\"]", _core.Send("Vantage.BleDeviceMonitor", "GetMonitorDevices").Payload);

                Assert.Equal("Succeed", _core.Send("Vantage.BleDeviceMonitor", "Stop", "AA-BB-CC-DD-EE-FF").ErrorDesc);
                Assert.Equal("[]", _core.Send("Vantage.BleDeviceMonitor", "GetMonitorDevices").Payload);
                Assert.Equal(498, _core.Send("Vantage.BleDeviceMonitor", "Start").ErrorCode); // no device named
            }
            finally
            {
                File.Delete(Environment.GetEnvironmentVariable("BLUETOOTH_RADIO"));
            }
        }

        [Fact]
        public void BleScanRunsWhileAwakeAndUntilStopped()
        {
            Radio(Advertisement.Replace("%s", "0102030405"));
            Bluetooth("1");
            try
            {
                var asleep = CoreAddinFixture.EventsFiredBy(() =>
                {
                    _core.Addin.OnPowerEvent(new PowerEventArgs { Trigger = PowerTrigger.ApmSuspend });
                    _core.Send("Vantage.BleDeviceMonitor", "StartBleScan");
                    Thread.Sleep(1000);
                });
                var awake = CoreAddinFixture.EventsFiredBy(() =>
                {
                    _core.Addin.OnPowerEvent(new PowerEventArgs { Trigger = PowerTrigger.ApmResumeAutomatic });
                    _core.Send("Vantage.BleDeviceMonitor", "StartBleScan");
                }, "BleAdvertisementEvent");
                var reset = CoreAddinFixture.EventsFiredBy(() => _core.Send("Vantage.BleDeviceMonitor", "ResetBleScan"), "BleAdvertisementEvent");
                var stopped = CoreAddinFixture.EventsFiredBy(() =>
                {
                    _core.Send("Vantage.BleDeviceMonitor", "StopBleScan");
                    Thread.Sleep(500);
                    Radio(Advertisement.Replace("%s", "0102030406"));
                    Thread.Sleep(1000);
                });

                Assert.False(Advertised(asleep));
                Assert.Equal("{\"BluetoothAddress\":\"AA-BB-CC-DD-EE-FF\",\"BluetoothLEAddress\":187723572702721,\"BLEAdvertisementData\":" +
                             "\"EF-17-E0-60-01-02-03-04-05-FF-EE-DD-CC-BB-AA\",\"ProductId\":\"60E0\",\"VendorId\":\"17EF\"}",
                    awake.First(e => e.Name == "BleAdvertisementEvent").EventArgs);
                Assert.True(Advertised(reset)); // the scan starts again: what it receives is new to it
                Assert.False(Advertised(stopped));
            }
            finally
            {
                _core.Send("Vantage.BleDeviceMonitor", "StopBleScan");
                Bluetooth("0");
                File.Delete(Environment.GetEnvironmentVariable("BLUETOOTH_RADIO"));
            }
        }

        [Fact]
        public void StopBleScanWithoutAScanIsHarmless()
        {
            Radio(Advertisement.Replace("%s", "0102030405"));
            Bluetooth("1");
            try
            {
                Response response = null;
                var events = CoreAddinFixture.EventsFiredBy(() =>
                {
                    response = _core.Send("Vantage.BleDeviceMonitor", "StopBleScan");
                    Thread.Sleep(1000);
                });

                Assert.Equal(0, response.ErrorCode);
                Assert.False(Advertised(events));
            }
            finally
            {
                Bluetooth("0");
                File.Delete(Environment.GetEnvironmentVariable("BLUETOOTH_RADIO"));
            }
        }

        [Fact]
        public void NotifyIdleWatchesTheIdleActionUntilItEnds()
        {
            // the idle task's action, a program of the add-in's folder, tells the add-in that the machine is idle
            string action = Path.Combine(Path.GetDirectoryName(typeof(AddinEntry).Assembly.Location), "IdleActionOfTests", "IdleScheduleEventAction.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(action));
            File.Copy("/bin/sleep", action, true);
            using (Process idle = Process.Start(new ProcessStartInfo(action, "30") { UseShellExecute = false }))
            {
                try
                {
                    Response response = null;
                    var entered = CoreAddinFixture.EventsFiredBy(() => response = _core.Addin.HandleRequest(new Request
                    {
                        Contract = "Vantage.BleDeviceMonitor",
                        Command = "NotifyIdle",
                        CallerPid = (uint)idle.Id,
                        ClientId = "VantageServiceHost"
                    }, null));
                    var exited = CoreAddinFixture.EventsFiredBy(idle.Kill, "IdleEvent");

                    Assert.Equal("Succeed", response.ErrorDesc);
                    // every AddinEntry of the process subscribes the idle events (a test may make more than one)
                    Assert.Contains(entered, e => e.Name == "IdleEvent" && e.EventArgs == "{\"Triggers\":1}");
                    Assert.Contains(exited, e => e.Name == "IdleEvent" && e.EventArgs == "{\"Triggers\":2}");
                    Assert.DoesNotContain(entered, e => e.Name == "IdleEvent" && e.EventArgs == "{\"Triggers\":2}");
                }
                finally
                {
                    if (!idle.HasExited)
                        idle.Kill();
                    Directory.Delete(Path.GetDirectoryName(action), true);
                }
            }
        }

        [Fact]
        public void NotifyIdleFromAProgramOutsideTheAddinFolderIsRefused()
        {
            var events = CoreAddinFixture.EventsFiredBy(() => Assert.Equal(1, _core.Send("Vantage.BleDeviceMonitor", "NotifyIdle").ErrorCode));

            Assert.DoesNotContain(events, e => e.Name == "IdleEvent");
        }
    }
}

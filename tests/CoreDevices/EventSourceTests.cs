using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Program.Tests.CoreAddin;
using Xunit;

namespace Program.Tests.CoreDevices
{
    /// <summary>The event sources the add-in starts when it loads (CustomEvents, IdleMonitor).</summary>
    [Collection("CoreAddin")]
    public class EventSourceTests
    {
        readonly CoreAddinFixture _core;

        public EventSourceTests(CoreAddinFixture core) => _core = core;

        [Fact]
        public void AudioJackPluggedInChangesTheEndpointState()
        {
            const string endpoint = "[{\"Id\":\"{0.0.0.00000000}.{5c7f8a1e}\",\"State\":%d,\"EnumeratorName\":\"HDAUDIO\",\"Jacks\":[{\"ConnectionType\":1,\"IsConnected\":%b}]}]";
            string audio = Environment.GetEnvironmentVariable("AUDIO_ENDPOINTS");
            try
            {
                var added = CoreAddinFixture.EventsFiredBy(() => File.WriteAllText(audio, endpoint.Replace("%d", "8").Replace("%b", "false")), "AudioDeviceAddedEvent");
                var plugged = CoreAddinFixture.EventsFiredBy(() => File.WriteAllText(audio, endpoint.Replace("%d", "1").Replace("%b", "true")), "AudioDeviceStateChangedEvent");

                Assert.Contains(added, e => e.Name == "AudioDeviceAddedEvent");
                // DeviceType 255 (unknown): Mono's Marshal.ReleaseComObject refuses the endpoint, which is no COM object here
                Assert.Equal("{\"DeviceType\":255,\"DeviceId\":\"{0.0.0.00000000}.{5c7f8a1e}\",\"DeviceState\":1}",
                    plugged.Single(e => e.Name == "AudioDeviceStateChangedEvent").EventArgs);
            }
            finally
            {
                CoreAddinFixture.EventsFiredBy(() => File.Delete(audio), "AudioDeviceRemovedEvent");
            }
        }

        [Fact]
        public void BluetoothDevicesAreReportedAsTheyConnectAndGo()
        {
            const string device = "{\"Devices\":[{\"Id\":\"Bluetooth#Bluetooth00:1a:7d:da:71:13-aa:bb:cc:dd:ee:ff\",\"IsConnected\":%b}]}";
            string radio = Environment.GetEnvironmentVariable("BLUETOOTH_RADIO");
            try
            {
                var connected = CoreAddinFixture.EventsFiredBy(() => File.WriteAllText(radio, device.Replace("%b", "true")), "BtDeviceConnectedEvent");
                var disconnected = CoreAddinFixture.EventsFiredBy(() => File.WriteAllText(radio, device.Replace("%b", "false")), "BtDeviceDisConnectedEvent");
                var removed = CoreAddinFixture.EventsFiredBy(() => File.Delete(radio), "BtDeviceRemovedEvent");

                Assert.Equal("\"AA-BB-CC-DD-EE-FF\"", connected.Single(e => e.Name == "BtDeviceConnectedEvent").EventArgs);
                Assert.Equal("\"AA-BB-CC-DD-EE-FF\"", disconnected.Single(e => e.Name == "BtDeviceDisConnectedEvent").EventArgs);
                Assert.Equal("\"AA-BB-CC-DD-EE-FF\"", removed.Single(e => e.Name == "BtDeviceRemovedEvent").EventArgs);
            }
            finally
            {
                File.Delete(radio);
            }
        }

        [Fact]
        public void SuperResolutionEventCarriesTheFirmwareStatus()
        {
            string wmi = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            try
            {
                var events = CoreAddinFixture.EventsFiredBy(() => File.WriteAllText(wmi, CoreAddinFixture.SuperResolutionProvider(1, events: 1)),
                    "SuperResolutionStatusChanged");

                Assert.Equal("{\"FirmwareStatus\":1}", events.Single(e => e.Name == "SuperResolutionStatusChanged").EventArgs);
            }
            finally
            {
                File.WriteAllText(wmi, CoreAddinFixture.SuperResolutionProvider(0));
            }
        }

        [Fact]
        public void InstallingAWin32AppIsAnAppDeployment()
        {
            string app = CoreAddinFixture.UninstallKey + @"\ProgramTestsDemoApp";
            try
            {
                var events = CoreAddinFixture.EventsFiredBy(() =>
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(app))
                        key.SetValue("DisplayName", "Demo");
                }, "System.Win32AppDeploymentEvent");

                Assert.Contains(events, e => e.Name == "System.Win32AppDeploymentEvent");
            }
            finally
            {
                CoreAddinFixture.DeleteKey(app);
            }
        }

        [Fact]
        public void IdleTaskRunsTheIdleActionOfTheAddinFolder()
        {
            using (Task task = TaskService.Instance.GetTask(@"\Lenovo\Vantage\Schedule\VantageCoreAddinIdleScheduleTask"))
            {
                Assert.Contains(task.Definition.Triggers, t => t.TriggerType == TaskTriggerType.Idle);
                Assert.True(task.Definition.Settings.IdleSettings.StopOnIdleEnd);
                Assert.StartsWith(Path.GetDirectoryName(typeof(Evritra.Vantage.CoreAddin.Entry.AddinEntry).Assembly.Location),
                    ((ExecAction)task.Definition.Actions.Single()).Path);
            }
        }
    }
}

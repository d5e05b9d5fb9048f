using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Vantage.CoreAddin.Entry;
using Evritra.Vantage.Installer;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Microsoft.Win32;
using Xunit;

namespace Program.Tests.CoreAddin
{
    /// <summary>
    /// The Core add-in started once, as the service starts it: 007's install hook first migrates a Vantage 3
    /// LocalSettings.db (its settings store is process-wide). The OOBE count is at its end before the add-in's OOBE
    /// agent loads, so each OOBE counter thread stops after writing its settings; the key goes at the end.
    /// The device stand-ins read files of the fixture's folder that tests write (none yet: no device), the WMI
    /// repository holds the super-resolution provider; the keys the add-in watches exist, Bluetooth off; the cloud
    /// settings name the BLE device to scan for and turn the audio monitor on. All that holds for the collection.
    /// </summary>
    public sealed class CoreAddinFixture : IDisposable
    {
        public const string OobeKey = @"SOFTWARE\WOW6432Node\Evritra\OOBE";
        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string BluetoothKey = @"SYSTEM\CurrentControlSet\Services\bthserv\Parameters\BluetoothControlPanelTasks";
        static readonly string[] Feeds = { "BLUETOOTH_RADIO", "WLAN_INTERFACES", "AUDIO_ENDPOINTS", "WMI_REPOSITORY" };
        readonly List<string> _createdKeys = new List<string>();

        public CoreAddinFixture()
        {
            string folder = ProgramStart.NewFolder();
            Root = Path.Combine(folder, "Vantage");
            using (RegistryKey oobe = Registry.LocalMachine.CreateSubKey(OobeKey))
                oobe.SetValue("OobeTimeCount", "60");
            foreach (string key in new[] { UninstallKey, BluetoothKey })
            {
                string[] names = key.Split('\\');
                string missing = Enumerable.Range(1, names.Length).Select(n => string.Join("\\", names.Take(n))).FirstOrDefault(path =>
                {
                    using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(path))
                        return existing == null;
                });
                if (missing == null)
                    continue;
                Registry.LocalMachine.CreateSubKey(key).Dispose();
                _createdKeys.Add(missing);
            }
            using (RegistryKey bluetooth = Registry.LocalMachine.OpenSubKey(BluetoothKey, true))
                bluetooth.SetValue("State", "0");
            foreach (string feed in Feeds)
                Environment.SetEnvironmentVariable(feed, Path.Combine(folder, feed + ".json"));
            File.WriteAllText(Environment.GetEnvironmentVariable("WMI_REPOSITORY"), SuperResolutionProvider(0));
            AddinEnvironment.CloudSettings["BleMonitorConfig"] = "{\"ActiveTimeSpan\":\"60\",\"BleScanSwitchMinimumInterval\":\"100\"," +
                "\"BleAdsSamplingInterval\":\"200\",\"BluetoothDevices\":[{\"DataType\":\"FF\",\"VendorId\":\"17EF\",\"ProductId\":\"60E0\"}]}";
            AddinEnvironment.CloudSettings["AudioMonitorConfig"] = "{}";
            Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", Root);
            try
            {
                using (var connection = new SQLiteConnection("Data Source=" + Root + @"\LocalSettings.db;Version=3;"))
                using (var command = new SQLiteCommand("CREATE TABLE SystemUpdate (Key TEXT, Value TEXT, UserName TEXT);" +
                                                       "INSERT INTO SystemUpdate VALUES ('AutoUpdate', 'true', 'alice');", connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                new AddinInstaller().Install("3.0.0");
                Addin = new AddinEntry();
            }
            finally
            {
                Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", null);
            }
        }

        public string Root { get; }

        public AddinEntry Addin { get; }

        /// <summary>A WMI repository with the super-resolution firmware (its status) and the events waiting in it.</summary>
        public static string SuperResolutionProvider(int status, int events = 0) =>
            "{\"root\\\\wmi\":{\"__Classes\":[{\"Class\":\"EVRITRA_SR_DATA\",\"Methods\":{\"StartECMonitor\":{\"ret\":1}," +
            "\"StopECMonitor\":{\"ret\":1},\"GetDataValue\":{\"Data\":" + status + "}}}],\"EVRITRA_SR_DATA\":[{\"Active\":true}]," +
            "\"EVRITRA_SR_EVENT\":[" + string.Join(",", Enumerable.Repeat("{}", events)) + "]}}";

        /// <summary>A request as the example host builds it.</summary>
        /// <summary>Whether one of this machine's batteries discharges (else it runs on AC).</summary>
        public static bool Discharging => Directory.Exists("/sys/class/power_supply") && Directory.GetDirectories("/sys/class/power_supply")
            .Any(supply => File.Exists(Path.Combine(supply, "status")) && File.ReadAllText(Path.Combine(supply, "status")).Trim() == "Discharging");

        public Response Send(string contract, string command, string payload = null) =>
            Addin.HandleRequest(new Request
            {
                Contract = contract,
                Command = command,
                Payload = payload,
                CallerPid = (uint)Process.GetCurrentProcess().Id,
                ClientId = "VantageServiceHost"
            }, null);

        /// <summary>
        /// The custom events the add-in fires to its host while the action runs, and after it until one named
        /// awaitedEvent comes (15 s at most).
        /// </summary>
        public static List<Event> EventsFiredBy(Action action, string awaitedEvent = null)
        {
            var events = new List<Event>();
            Action<Event> record = e =>
            {
                lock (events)
                    events.Add(e);
            };
            EventHelper.CustomEventFired += record;
            try
            {
                action();
                for (int waited = 0; awaitedEvent != null && waited < 15000; waited += 100)
                {
                    lock (events)
                    {
                        if (events.Exists(e => e.Name == awaitedEvent))
                            break;
                    }
                    Thread.Sleep(100);
                }
            }
            finally
            {
                EventHelper.CustomEventFired -= record;
            }
            return events;
        }

        /// <summary>
        /// Deletes a machine key the add-in may be reading: Mono's registry can fail a delete while another thread opens
        /// or closes a handle to a key in that tree ("marked for deletion", a folder not yet empty); it is tried again.
        /// </summary>
        public static void DeleteKey(string key)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    Registry.LocalMachine.DeleteSubKeyTree(key, false);
                    return;
                }
                catch (Exception e) when (attempt < 10 && (e is IOException || e is NullReferenceException))
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            DeleteKey(OobeKey);
            _createdKeys.ForEach(DeleteKey);
            foreach (string feed in Feeds)
                Environment.SetEnvironmentVariable(feed, null);
            AddinEnvironment.CloudSettings.Clear();
        }
    }

    [CollectionDefinition("CoreAddin")]
    public class CoreAddinCollection : ICollectionFixture<CoreAddinFixture>
    {
    }
}

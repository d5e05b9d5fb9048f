/*
 * Runs one advertisement watcher per configured Bluetooth device and turns them on and off as the
 * BleAdsFsm state machine reports activation or sleep. The singleton loads the device list from
 * cloud settings and keys each device by its ToString value. It also watches a registry value and
 * turns each change into an On or Off trigger for the state machine. The machine's Activate and
 * Sleep events then create watchers on demand and switch them on, or switch existing ones off.
 * Watchers live in a static dictionary, so they are reused across cycles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Evritra.Vantage.CoreAddin.ContractHandlers.RegEventContract.Service;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent
{
    public class BleDevicesManager : IDisposable
    {
        private const string BluetoothStatusKey =
            "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\bthserv\\Parameters\\BluetoothControlPanelTasks";

        /// <summary>
        /// Keyed by BleDeviceInfo.ToString; entries are added on activation, and nothing in this
        /// class removes them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BleAdsWatcher> BleAdsWatchers =
            new ConcurrentDictionary<string, BleAdsWatcher>();

        // Lazy initialization is thread-safe by default.
        private static readonly Lazy<BleDevicesManager> InstanceLazy =
            new Lazy<BleDevicesManager>(() => new BleDevicesManager());

        private static BleMonitorConfig _bleMonitorConfig;
        /// <summary>
        /// Replaced in the constructor, and null when there is no config or no device list; two
        /// devices with the same key make ToDictionary throw, so construction fails.
        /// </summary>
        private static Dictionary<string, BleDeviceInfo> _bleDeviceDict = new Dictionary<string, BleDeviceInfo>();

        private BleDevicesManager()
        {
            // The registry subscription is set up before the config is read, and its failures are
            // only logged.
            SubscribeRegChangeEvent();
            _bleMonitorConfig = BleMonitorConfig.GetBleMonitorConfig();
            _bleDeviceDict = _bleMonitorConfig?.BluetoothDevices?.ToDictionary(it => it.ToString());

            FSM.BleAdsFsm.Instance.Activate += OnActive;
            FSM.BleAdsFsm.Instance.Sleep += OnSleep;
        }

        public static BleDevicesManager Instance => InstanceLazy.Value;

        /// <summary>
        /// Detaches from the state machine and drops the device list; watchers already created and
        /// the registry handler are left as they are.
        /// </summary>
        public void Dispose()
        {
            _bleDeviceDict = null;
            FSM.BleAdsFsm.Instance.Activate -= OnActive;
            FSM.BleAdsFsm.Instance.Sleep -= OnSleep;
        }

        private void OnSleep(object sender, EventArgs e)
        {
            try
            {
                // Devices without a watcher are skipped; a null device list throws here and ends
                // up in the warning log.
                var bleMacs = _bleDeviceDict.Select(bleDevice => bleDevice.Key);
                foreach (var bleMac in bleMacs)
                    if (BleAdsWatchers.TryGetValue(bleMac, out var bleAdsWatcher))
                        bleAdsWatcher.SwitchOff();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }
        }

        private void OnActive(object sender, EventArgs e)
        {
            try
            {
                SubscribeBleAdsWatchers();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }
        }

        private void SubscribeBleAdsWatchers()
        {
            if (_bleDeviceDict == null) return;
            // Watchers start only when a config exists and its Applicable check returns true.
            if (_bleMonitorConfig?.Applicable(null) != true) return;

            Logger.Info("Subscribe Ble Ads Watchers");
            foreach (var item in _bleDeviceDict)
            {
                var bleDevice = item.Value;
                var bleMac = item.Key;
                // A watcher is created once per key and is then switched on again on every later
                // activation.
                if (!BleAdsWatchers.ContainsKey(bleMac))
                {
                    var bleAdsWatcher = new BleAdsWatcher(bleDevice);
                    BleAdsWatchers[bleMac] = bleAdsWatcher;
                }

                BleAdsWatchers[bleMac].SwitchOn();
            }
        }

        private void SubscribeRegChangeEvent()
        {
            try
            {
                var regMonitor = RegMonitorManager.GetInstance(BluetoothStatusKey, false);
                regMonitor.Subscribe("State");
                regMonitor.RegistryChangeEvent += OnRegistryChange;
                Logger.Info($"{BluetoothStatusKey} is added to monitor.");
            }
            catch (Exception ex)
            {
                Logger.Error($"Try monitor {BluetoothStatusKey} error: {ex.Message}");
            }
        }

        /// <summary>
        /// The string argument is the changed key path. Only its last segment is compared,
        /// case-insensitively, so a path ending in BluetoothControlPanelTasks passes, and a null
        /// argument returns early.
        /// </summary>
        private void OnRegistryChange(object sender, string ex)
        {
            try
            {
                var key = ex?.Split('\\').LastOrDefault()?.ToLowerInvariant();
                if (key != "BluetoothControlPanelTasks".ToLowerInvariant()) return;

                var result =
                    Evritra.VantageService.Utilities.DeviceInformation.Device.Registry.QueryValue(BluetoothStatusKey, "State", true);
                // The value "1" fires On and any other value fires Off; a null value throws and is
                // logged.
                if (result.Equals("1"))
                    FSM.BleAdsFsm.Instance.Fire(FSM.BtStateTriggers.On);
                else
                    FSM.BleAdsFsm.Instance.Fire(FSM.BtStateTriggers.Off);
            }
            catch (Exception exception)
            {
                Logger.Warn($"Exception while {nameof(OnRegistryChange)}, exception: {exception.Message}");
            }
        }
    }
}

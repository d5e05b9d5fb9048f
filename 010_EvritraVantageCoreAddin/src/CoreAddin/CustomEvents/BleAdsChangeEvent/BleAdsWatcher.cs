/*
 * Watches BLE advertisements that carry a configured data type and vendor/product bytes, and
 * raises a "BleAdvertisementEvent" custom event when a device's payload changes. The constructor
 * builds a filtered BluetoothLEAdvertisementWatcher and starts a background thread. SwitchOn and
 * SwitchOff set a flag and signal an AutoResetEvent, and that thread then starts or stops the
 * watcher, pausing for the configured minimum interval after each switch. Received advertisements
 * pass to FireChangedEvent, which keeps the last args for each derived MAC in a concurrent
 * dictionary and suppresses repeats. The dictionary is cleared on every start and stop.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Foundation;

namespace Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent
{
    public class BleAdsWatcher
    {
        /// <summary>
        /// Holds the last args for each MAC. It is emptied on every Start and Stop, so the first
        /// advertisement after a switch is always reported.
        /// </summary>
        private readonly ConcurrentDictionary<string, BleAdsChangeEventArgs> _bleArgsMap;
        /// <summary>
        /// Each Set releases the switch thread once. Several Sets made while the thread sleeps
        /// collapse into one wake-up, which then acts on the latest _switch value.
        /// </summary>
        private readonly AutoResetEvent _switchEvent;
        private readonly BluetoothLEAdvertisementWatcher _bleWatcher;

        private readonly byte _dataTypeByte;
        private readonly BleDeviceInfo _bleDeviceInfo;
        private readonly string _bleScanSwitchMinimumInterval;

        /// <summary>
        /// Milliseconds, kept as strings because the config values are strings that are parsed
        /// later.
        /// </summary>
        private const string DefaultSamplingInterval = "1000";
        private const string DefaultBleSwitchMinimumInterval = "1000";

        /// <summary>
        /// The requested state, written by SwitchOn and SwitchOff and read by the switch thread.
        /// </summary>
        private bool _switch;
        public BleAdsWatcher(BleDeviceInfo deviceInfo)
        {
            _bleArgsMap = new ConcurrentDictionary<string, BleAdsChangeEventArgs>();
            _switchEvent = new AutoResetEvent(false);

            try
            {
                var cnf = BleMonitorConfig.GetBleMonitorConfig();
                var samplingInterval =
                    string.IsNullOrEmpty(cnf?.BleAdsSamplingInterval) ? DefaultSamplingInterval : cnf.BleAdsSamplingInterval;
                _bleScanSwitchMinimumInterval =
                    string.IsNullOrEmpty(cnf?.BleScanSwitchMinimumInterval) ? DefaultBleSwitchMinimumInterval : cnf.BleScanSwitchMinimumInterval;

                _bleDeviceInfo = deviceInfo;

                // DataType is parsed as hex, so "FF" gives 255; if parsing fails, _dataTypeByte
                // stays 0.
                _ = byte.TryParse(_bleDeviceInfo.DataType, NumberStyles.HexNumber, null, out _dataTypeByte);
                var ven_pid = GetArray(_bleDeviceInfo.VendorId, _bleDeviceInfo.ProductId);
                // A zero data type or unparsable ids leave _bleWatcher null and start no thread.
                // SwitchOn and SwitchOff then only set a flag and signal an event that nothing
                // waits on.
                if (_dataTypeByte == 0 || ven_pid == null)
                {
                    return;
                }

                // If samplingInterval is not numeric, double.Parse throws here, before _bleWatcher
                // is assigned; the catch below logs it and no thread starts.
                _bleWatcher = new BluetoothLEAdvertisementWatcher
                {
                    ScanningMode = BluetoothLEScanningMode.Active,
                    SignalStrengthFilter =
                    {
                        SamplingInterval = TimeSpan.FromMilliseconds(double.Parse(samplingInterval)),
                    },
                    AdvertisementFilter = new BluetoothLEAdvertisementFilter()
                    {
                        Advertisement = new BluetoothLEAdvertisement()
                        {
                            DataSections = {
                            new BluetoothLEAdvertisementDataSection()
                            {
                                DataType = _dataTypeByte,
                                Data = ven_pid.AsBuffer()
                            }
                        }
                        }
                    }
                };
                _bleWatcher.Received += BleAdvertisement_Received;
                // A background thread does not keep the process alive. Its name includes the ids
                // so that watchers for different devices can be told apart.
                var thread = new Thread(HandleSwitch)
                {
                    IsBackground = true,
                    Name = "BleWatcherSwitch_" + deviceInfo.VendorId + "-" + deviceInfo.ProductId,
                };
                thread.Start();
            }
            catch (RuntimeWrappedException e)
            {
                LogUtil.Logger.Error(e.Message);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        public void SwitchOn()
        {
            _switch = true;
            _switchEvent.Set();
        }

        public void SwitchOff()
        {
            _switch = false;
            _switchEvent.Set();
        }

        private static void FireBleAdvertisementEvent(BleAdsChangeEventArgs deviceArgs)
        {
            EventHelper.FireCustomEvent(new Event
            {
                Name = "BleAdvertisementEvent",
                EventArgs = deviceArgs.ToJson()
            });
        }

        /// <summary>
        /// Joins product id and vendor id into one hex number and returns its four bytes, low byte
        /// first. For example, vendor "1234" and product "ABCD" give 0xABCD1234 and the bytes 34 12
        /// CD AB. Text that is not hex, or longer than eight digits, returns null.
        /// </summary>
        private static byte[] GetArray(string vendorId, string productId)
        {
            if (uint.TryParse(productId + vendorId, NumberStyles.HexNumber, null, out var value))
            {
                var arrayByte = BitConverter.GetBytes(value);
                // Reversing on big-endian hosts keeps the byte order little-endian everywhere.
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(arrayByte);
                }
                return arrayByte;
            }
            return null;
        }

        /// <summary>
        /// Loops for as long as the thread lives. A non-numeric minimum interval makes int.Parse
        /// throw, which ends the loop for good after a warning. Start and Stop catch their own
        /// exceptions.
        /// </summary>
        private void HandleSwitch()
        {
            try
            {
                for (; ; )
                {
                    // WaitOne without a timeout returns true here, so the test reduces to whether
                    // the requested action failed. For example, if _switch is true and Start
                    // returns false, the thread waits 300 ms and calls Stop as a fallback.
                    if (_switchEvent.WaitOne() && ((_switch && !Start()) || (!_switch && !Stop())))
                    {
                        Thread.Sleep(300);
                        _ = Stop();
                    }
                    // Sleeping after each switch makes requests closer together than this interval
                    // merge into one action.
                    Thread.Sleep(int.Parse(_bleScanSwitchMinimumInterval));
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

        }
        /// <summary>
        /// Returns true if the watcher was already Started or started without throwing.
        /// </summary>
        private bool Start()
        {
            try
            {
                _bleArgsMap.Clear();
                if (_bleWatcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
                {
                    _bleWatcher.Start();
                    LogUtil.Logger.Info("Ble Watcher Started!");
                }
                return true;
            }
            catch (RuntimeWrappedException e)
            {
                LogUtil.Logger.Error(e.Message);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while start monitor BLE advertisement, exception: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns true if the watcher is already Stopped or Stopping. Otherwise it requests a
        /// stop, waits 100 ms for the status to settle, and reports whether the watcher reached
        /// either state.
        /// </summary>
        private bool Stop()
        {
            try
            {
                _bleArgsMap.Clear();
                var status = _bleWatcher.Status;
                if (status != BluetoothLEAdvertisementWatcherStatus.Stopped && status != BluetoothLEAdvertisementWatcherStatus.Stopping)
                {
                    _bleWatcher.Stop();
                    Thread.Sleep(100);
                    status = _bleWatcher.Status;
                    var isStop = status == BluetoothLEAdvertisementWatcherStatus.Stopped || status == BluetoothLEAdvertisementWatcherStatus.Stopping;
                    if (isStop)
                    {
                        LogUtil.Logger.Info("Ble Watcher Stopped!");
                    }
                    return isStop;
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while stop monitor BLE advertisement, exception: " + e.Message);
            }

            return false;
        }
        /// <summary>
        /// Every data section with the matching type calls FireChangedEvent, so one advertisement
        /// can raise several events.
        /// </summary>
        private void BleAdvertisement_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                foreach (var item in args.Advertisement.DataSections)
                {
                    if (item.DataType == _dataTypeByte)
                    {
                        var data = item.Data.ToArray();
                        FireChangedEvent(args.BluetoothAddress, data);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while receive BLE advertisement,exception:" + e.Message);
            }
        }

        private void FireChangedEvent(ulong bleAddress, byte[] advertisementData)
        {
            // The MAC key is bytes 9 to 14, reversed and hyphen-joined: if those bytes are 01 02
            // 03 04 05 06, the key is "06-05-04-03-02-01". Shorter data gives fewer bytes, and
            // data of nine bytes or less gives an empty key.
            var mac = BitConverter.ToString(advertisementData.Skip(9).Take(6).Reverse().ToArray());
            var args = new BleAdsChangeEventArgs()
            {
                BluetoothAddress = mac,
                BleAddress = bleAddress,
                BleAdvertisementData = BitConverter.ToString(advertisementData),
                ProductId = _bleDeviceInfo.ProductId,
                VendorId = _bleDeviceInfo.VendorId
            };

            // The event is skipped only when the stored args for this MAC compare Equal to the new
            // args. Otherwise the entry is replaced and the event is raised.
            if (_bleArgsMap.TryGetValue(mac, out var value) && value.Equals(args))
            {
                return;
            }

            _bleArgsMap[mac] = args;
            FireBleAdvertisementEvent(args);
        }
    }
}

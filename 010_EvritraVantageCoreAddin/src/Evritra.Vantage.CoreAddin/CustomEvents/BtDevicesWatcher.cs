/*
 * Watches Bluetooth association endpoints through one shared WinRT DeviceWatcher and turns its
 * callbacks into named custom events that carry the device address as JSON. Start creates the
 * watcher once, subscribes Added, Updated and Removed, and starts it. Stop stops it, and a static
 * flag keeps repeated Start or Stop calls from acting twice. Added and Updated read the requested
 * IsConnected property and fire a connected or disconnected event, while Removed fires a removed
 * event. Each handler takes the address from the device Id and sends it in upper case with '-'
 * separators.
 */
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.SerializeUtil;
using Windows.Devices.Enumeration;
using EventArgs = Evritra.VantageService.Utilities.EventHub.EventArgs.Event;
using DeviceWatcher = Windows.Devices.Enumeration.DeviceWatcher;
using BluetoothDevice = Windows.Devices.Bluetooth.BluetoothDevice;

namespace Evritra.Vantage.CoreAddin.CustomEvents
{
    public class BtDevicesWatcher : ICustomEventSource
    {
        /// <summary>
        /// Created on first access of Instance, but the watcher and flag are static fields, so the
        /// watcher state is shared by the whole process.
        /// </summary>
        private static readonly Lazy<BtDevicesWatcher> InstanceLazy =
            new Lazy<BtDevicesWatcher>(() => new BtDevicesWatcher());

        public static BtDevicesWatcher Instance
        {
            get { return InstanceLazy.Value; }
        }

        /// <summary>
        /// Requested when the watcher is created so that Added and Updated callbacks can carry the
        /// connection state in Properties.
        /// </summary>
        private const string SystemDevicesAepIsConnected = "System.Devices.Aep.IsConnected";
        private static DeviceWatcher _deviceWatcher;
        /// <summary>
        /// Set only after StartBtDevicesWatcher returns and cleared only after the watcher stops,
        /// so Stop before any Start never touches the watcher.
        /// </summary>
        private static bool _isStart;

        public void Start()
        {
            try
            {
                if (!_isStart)
                {
                    StartBtDevicesWatcher();
                    _isStart = true;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while start monitor Bluetooth Devices, exception: " + e.Message);
            }
        }

        public void Stop()
        {
            try
            {
                if (_isStart)
                {
                    _deviceWatcher.Stop();
                    _isStart = false;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while stop monitor Bluetooth Devices, exception: " + e.Message);
            }
        }

        private static void StartBtDevicesWatcher()
        {
            try
            {
                string[] requestedProperties =
                {
                    SystemDevicesAepIsConnected
                };

                _deviceWatcher = DeviceInformation.CreateWatcher(BluetoothDevice.GetDeviceSelector(),
                    requestedProperties, DeviceInformationKind.AssociationEndpoint);

                // Handlers are attached before Start so that callbacks raised once the watcher
                // runs reach them.
                _deviceWatcher.Added += DeviceAdded;
                _deviceWatcher.Updated += DeviceUpdated;
                _deviceWatcher.Removed += DeviceRemoved;

                _deviceWatcher.Start();

                LogUtil.Logger.Info("BtDevicesWatcher Started");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while Subscribe All BtDevices Watcher, exception: " + e.Message);
            }
        }

        private static void DeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate deviceInfo)
        {
            // The address is the second '-'-separated segment of the Id: for an Id whose only '-'
            // is followed by "aa:bb:cc:dd:ee:ff", the segment is "aa:bb:cc:dd:ee:ff", sent as
            // "AA-BB-CC-DD-EE-FF".
            var deviceAddressHexStr = deviceInfo.Id.Split('-')[1];
            FireBtDeviceRemoveEvent(deviceAddressHexStr.Replace(":", "-"));
        }

        private static void FireBtDeviceRemoveEvent(string btAddress)
        {
            LogUtil.Logger.Info("BtDeviceRemovedEvent");
            EventHelper.FireCustomEvent(new EventArgs
            {
                Name = "BtDeviceRemovedEvent",
                EventArgs = btAddress.ToUpperInvariant().ToJson()
            });
        }


        private static void DeviceAdded(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            var deviceAddressHexStr = deviceInfo.Id.Split('-')[1];
            // A device whose callback lacks the IsConnected property fires no event.
            if (deviceInfo.Properties.TryGetValue(SystemDevicesAepIsConnected, out var isConnectedObj))
            {
                FireBtDeviceEvent(deviceAddressHexStr, isConnectedObj);
            }
        }

        /// <summary>
        /// Same flow as DeviceAdded, reading the property from the update's Properties.
        /// </summary>
        private static void DeviceUpdated(DeviceWatcher sender, DeviceInformationUpdate deviceInfo)
        {
            var deviceAddressHexStr = deviceInfo.Id.Split('-')[1];
            if (deviceInfo.Properties.TryGetValue(SystemDevicesAepIsConnected, out var isConnectedObj))
            {
                FireBtDeviceEvent(deviceAddressHexStr, isConnectedObj);
            }
        }

        private static void FireBtDeviceEvent(string deviceAddressHexStr, object isConnectedObj)
        {
            var btAddress = deviceAddressHexStr.Replace(":", "-");
            // A null property value counts as disconnected; only a boxed true fires the connected
            // event.
            if ((isConnectedObj != null) && (bool) isConnectedObj)
            {
                FireBtDeviceConnectedEvent(btAddress);
            }
            else
            {
                FireBtDeviceDisConnectedEvent(btAddress);
            }
        }

        /// <summary>
        /// Upper-cases the address so connected, disconnected and removed events all send it in the
        /// same form.
        /// </summary>
        private static void FireBtDeviceConnectedEvent(string btAddress)
        {
            LogUtil.Logger.Info("BtDeviceConnectedEvent");
            EventHelper.FireCustomEvent(new EventArgs
            {
                Name = "BtDeviceConnectedEvent",
                EventArgs = btAddress.ToUpperInvariant().ToJson()
            });
        }
        
        private static void FireBtDeviceDisConnectedEvent(string btAddress)
        {
            LogUtil.Logger.Info("BtDeviceDisConnectedEvent");
            EventHelper.FireCustomEvent(new EventArgs
            {
                Name = "BtDeviceDisConnectedEvent",
                EventArgs = btAddress.ToUpperInvariant().ToJson()
            });
        }
    }
}

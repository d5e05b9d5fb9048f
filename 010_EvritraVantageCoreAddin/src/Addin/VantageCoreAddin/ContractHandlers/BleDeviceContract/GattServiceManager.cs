/*
 * Opens and releases the GATT services of one Bluetooth LE device, identified by a dash-separated
 * hexadecimal address. ConnectGattService resolves the device and requests its services
 * synchronously. It sets IsConnected only when that request succeeds, and otherwise disposes
 * whatever was opened. DisposeGattServer releases every service session and the device object. It
 * clears IsConnected only when that release completes without an exception.
 */
using System;
using Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Globalization;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.BleDeviceContract
{
    public class GattServiceManager
    {
        
        public GattServiceManager(string btAddress){
            _btAddress = btAddress;
        }
    
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Set by ConnectBleDevice and cleared by DisposeBleDevice; null means no device is held.
        /// </summary>
        private BluetoothLEDevice _bluetoothLeDevice = null;

        private string _btAddress;

        public void ConnectGattService()
        {
            var servicesResult = ConnectBleDevice();
            if (servicesResult != null)
            {
                IsConnected = true;
                LogUtil.Logger.Info("Successfully get ble Services");
            }
            else
            {
                // This cleans up a device object that was resolved even though the service query
                // failed.
                DisposeGattServer();
            }
        }

        public void DisposeGattServer()
        {
            try
            {
                if (DisposeBleDevice())
                {
                    IsConnected = false;
                    LogUtil.Logger.Info("Successfully dispose ble Services");
                }



            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Exception while disconnect ble server, exception:{e.Message}");
            }
        }

        GattDeviceServicesResult ConnectBleDevice()
        {
            try
            {
                // The address is turned into the number the API expects: "AA-BB-CC-DD-EE-FF" is
                // split on dashes, joined to "AABBCCDDEEFF" and parsed as hex. A malformed address
                // throws and ends in null below. .Result blocks the calling thread until the
                // lookup finishes.
                _bluetoothLeDevice = BluetoothLEDevice.FromBluetoothAddressAsync(ulong.Parse(_btAddress.Split('-').Aggregate((i, j) => string.Concat(i, j)), NumberStyles.HexNumber)).AsTask().Result;
                var servicesResult = _bluetoothLeDevice.GetGattServicesAsync().AsTask().Result;
                // Any status other than Success returns null, the same as an exception, so the
                // caller sees a single failure signal.
                if (servicesResult.Status == GattCommunicationStatus.Success)
                {
                    return servicesResult;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Exception while connect to ble device, exception message: {e.Message}");
                return null;
            }

            return null;
        }


        bool DisposeBleDevice()
        {
            try
            {

                if (_bluetoothLeDevice != null)
                {
                    // Services are queried again because the earlier result is not kept. Each
                    // session and service is disposed before the device.
                    var servicesResult = _bluetoothLeDevice.GetGattServicesAsync().AsTask().Result;
                    if (servicesResult?.Services != null)
                        foreach (var service in servicesResult.Services)
                        {
                            service?.Session?.Dispose();
                            service?.Dispose();
                        }

                    _bluetoothLeDevice?.Dispose();
                    _bluetoothLeDevice = null;
                }

                // This also returns true when no device was held, so IsConnected is cleared even
                // after a connect that never resolved a device.
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Exception while dispose ble device, exception:{e.Message}");
            }

            return false;

        }

    }
}

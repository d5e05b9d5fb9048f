/*
 * Holds the BLE monitoring settings deserialised from the cloud settings entry BleMonitorConfig;
 * applicability rules are inherited from FilterAble.
 */
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent
{
    public class BleMonitorConfig : FilterAble
    {
        [JsonProperty("BleScanSwitchMinimumInterval")]
        public string BleScanSwitchMinimumInterval { get; set; }

        [JsonProperty("ActiveTimeSpan")]
        public string ActiveTimeSpan { get; set; }

        [JsonProperty("BleAdsSamplingInterval")]
        public string BleAdsSamplingInterval { get; set; }

        /// <summary>
        /// Each entry becomes one watched device in BleDevicesManager, keyed by its ToString value.
        /// </summary>
        [JsonProperty("BluetoothDevices")]
        public BleDeviceInfo[] BluetoothDevices { get; set; }

        /// <summary>
        /// Returns null when the BleMonitorConfig entry is missing, when its JSON fails to parse
        /// (the error is logged as a warning), or when the JSON is the literal null.
        /// </summary>
        public static BleMonitorConfig GetBleMonitorConfig()
        {
            try
            {
                if (AddinEnvironment.CloudSettings.TryGetValue("BleMonitorConfig", out var settings))
                    return JsonConvert.DeserializeObject<BleMonitorConfig>(settings);
            }
            catch (System.Exception ex)
            {
                Logger.Warn("Exception while get Ble Devices settings. Exception: " + ex.Message);
            }

            return null;
        }
    }
}

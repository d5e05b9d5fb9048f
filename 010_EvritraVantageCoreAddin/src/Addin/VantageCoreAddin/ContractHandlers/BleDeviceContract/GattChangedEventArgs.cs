/*
 * Holds a Bluetooth address and a characteristic value as strings. They are serialized under the
 * fixed JSON keys BluetoothAddress and CharacteristicValue through the shared Serialization base.
 */
using System;
using System.Security.Principal;
using Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.BleDeviceContract
{
    public class GattChangedEventArgs : Serialization<GattChangedEventArgs>
    {
        [JsonProperty("BluetoothAddress")]
        public string BluetoothAddress { get; set; }

        [JsonProperty("CharacteristicValue")]
        public String CharacteristicValue { get; set; }
    }
}

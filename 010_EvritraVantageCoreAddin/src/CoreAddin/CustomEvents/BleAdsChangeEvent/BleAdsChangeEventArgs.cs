/*
 * Carries one BLE advertisement change as a JSON-serialisable payload. The JSON names are fixed by
 * the attributes, and the serialisation helpers come from the Serialization base.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent
{
    public class BleAdsChangeEventArgs : Serialization<BleAdsChangeEventArgs>
    {
        [JsonProperty("BluetoothAddress")] public string BluetoothAddress { get; set; }

        [JsonProperty("BluetoothLEAddress")] public ulong BleAddress { get; set; }

        [JsonProperty("BLEAdvertisementData")] public string BleAdvertisementData { get; set; }

        [JsonProperty("ProductId")] public string ProductId { get; set; }

        [JsonProperty("VendorId")] public string VendorId { get; set; }

        /// <summary>
        /// Compares only the two addresses and the advertisement data, so payloads that differ just
        /// in ProductId or VendorId count as equal; other must not be null, since it is
        /// dereferenced directly.
        /// </summary>
        public bool Equals(BleAdsChangeEventArgs other)
        {
            return BluetoothAddress == other.BluetoothAddress && BleAddress == other.BleAddress &&
                   BleAdvertisementData == other.BleAdvertisementData;
        }
    }
}

/*
 * Describes one configured Bluetooth device, whose joined fields serve as its lookup key.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent
{
    public class BleDeviceInfo : Serialization<BleDeviceInfo>
    {
        [JsonProperty("ProductId")] public string ProductId { get; set; }

        [JsonProperty("VendorId")] public string VendorId { get; set; }

        [JsonProperty("DataType")] public string DataType { get; set; }

        /// <summary>
        /// Joins the three fields with no separator, so DataType "T", VendorId "V1" and ProductId
        /// "P2" give "TV1P2"; null fields add nothing, and BleDevicesManager uses the result as its
        /// dictionary and watcher key.
        /// </summary>
        public override string ToString()
        {
            return DataType + VendorId + ProductId;
        }
    }
}

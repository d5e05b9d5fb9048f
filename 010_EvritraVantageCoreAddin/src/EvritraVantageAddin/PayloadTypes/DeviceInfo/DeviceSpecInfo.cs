/*
 * A JSON data shape naming a device and its IDs, with camelCase keys and Newtonsoft.Json
 * conversion.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class DeviceSpecInfo
    {
        [JsonProperty("deviceName")]
        public string DeviceName { get; set; }
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
        [JsonProperty("productId")]
        public string ProductId { get; set; }

        /// <summary>
        /// A key missing from the payload leaves that property null rather than raising an error.
        /// </summary>
        public static DeviceSpecInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<DeviceSpecInfo>(jsonPayload);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}

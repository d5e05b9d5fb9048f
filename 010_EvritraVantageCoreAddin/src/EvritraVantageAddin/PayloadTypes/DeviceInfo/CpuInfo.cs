/*
 * A JSON data shape for processor details with camelCase keys, converted by Newtonsoft.Json
 * defaults in both directions.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class CpuInfo
    {

        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("vendor")]
        public string Vendor { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        /// <summary>
        /// Stored as text, so deserialization applies no numeric range check to the width.
        /// </summary>
        [JsonProperty("addressWidth")]
        public string AddressWidth { get; set; }

        public static CpuInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<CpuInfo>(jsonPayload);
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

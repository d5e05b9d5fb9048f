/*
 * A JSON data shape for total and available memory, converted through Newtonsoft.Json defaults.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class MemoryUsageInfo
    {
        [JsonProperty("totalSizeInBytes")]
        public long TotalSizeInBytes { get; set; }
        /// <summary>
        /// The JSON key is "avaliableSize", spelled as shown, and it carries no byte suffix, unlike
        /// the total field.
        /// </summary>
        [JsonProperty("avaliableSize")]
        public long AvaliableSize { get; set; }

        public static MemoryUsageInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<MemoryUsageInfo>(jsonPayload);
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

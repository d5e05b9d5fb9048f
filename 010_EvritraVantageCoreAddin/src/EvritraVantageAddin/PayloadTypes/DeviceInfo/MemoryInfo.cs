/*
 * A JSON data shape for one memory module: its type, byte size and serial number.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class MemoryInfo
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        /// <summary>
        /// A long holds sizes above the int limit of 2147483647; for example, 16 GiB is 17179869184
        /// bytes.
        /// </summary>
        [JsonProperty("sizeInBytes")]
        public long SizeInBytes { get; set; }
        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        public static MemoryInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<MemoryInfo>(jsonPayload);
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

/*
 * A JSON data shape for one network adapter's name and its download and upload rates.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class NetworkAdapterInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// The unit appears only in the JSON key, downloadSpeedKBps; the C# property name omits it.
        /// </summary>
        [JsonProperty("downloadSpeedKBps")]
        public double DownloadSpeed { get; set; }

        [JsonProperty("uploadSpeedKBps")]
        public double UploadSpeed { get; set; }

        public static NetworkAdapterInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<NetworkAdapterInfo>(jsonPayload);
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

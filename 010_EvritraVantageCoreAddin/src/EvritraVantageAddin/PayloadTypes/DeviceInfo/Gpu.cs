/*
 * A JSON data shape pairing a GPU name with its utilization figure, converted through
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class Gpu
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// A missing "utilization" key deserializes as 0, which cannot be told apart from a
        /// reported zero.
        /// </summary>
        [JsonProperty("utilization")]
        public double Utilization { get; set; }

        public static Gpu FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<Gpu>(jsonPayload);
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

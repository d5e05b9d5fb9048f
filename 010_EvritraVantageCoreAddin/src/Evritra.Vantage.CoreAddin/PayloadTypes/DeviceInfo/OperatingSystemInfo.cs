/*
 * JSON shape for operating system details, read through FromJson and written by ToString and
 * ToJson, which both give the same Newtonsoft.Json text.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class OperatingSystemInfo
    {
        [JsonProperty("sku")]
        public string Sku
        {
            get;
            set;
        }
        
        [JsonProperty("name")]
        public string Name
        {
            get;
            set;
        }
        
        [JsonProperty("version")]
        public string Version
        {
            get;
            set;
        }
        
        [JsonProperty("bitness")]
        public string Bitness
        {
            get;
            set;
        }
        
        /// <summary>
        /// Kept as a string; no date parsing or format check happens here.
        /// </summary>
        [JsonProperty("firstRunDate")]
        public string FirstRunDate
        {
            get;
            set;
        }
        
        [JsonProperty("geo")]
        public string Geo
        {
            get;
            set;
        }
        
        [JsonProperty("locale")]
        public string Locale
        {
            get;
            set;
        }
        
        /// <summary>
        /// Reads as false when the key is absent from a payload.
        /// </summary>
        [JsonProperty("isSmode")]
        public bool IsSMode
        {
            get;
            set;
        }

        /// <summary>
        /// Keys missing from the payload leave null strings and false.
        /// </summary>
        public static OperatingSystemInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<OperatingSystemInfo>(jsonPayload);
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

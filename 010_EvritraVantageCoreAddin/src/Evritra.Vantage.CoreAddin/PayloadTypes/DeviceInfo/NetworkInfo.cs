/*
 * JSON shape for one network connection, mapping each property to a camelCase key through
 * JsonProperty attributes. FromJson builds an instance with Newtonsoft.Json, and ToString and
 * ToJson both return the same serialized text, so logging an instance writes its JSON.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class NetworkInfo
    {
        [JsonProperty("name")]
        public string Name
        {
            get;
            set;
        }
        
        [JsonProperty("isWlan")]
        public bool IsWlan
        {
            get;
            set;
        }
        
        [JsonProperty("authenticationType")]
        public string AuthenticationType
        {
            get;
            set;
        }
        
        [JsonProperty("encryptionType")]
        public string EncryptionType
        {
            get;
            set;
        }
        
        [JsonProperty("connectivityLevel")]
        public string ConnectivityLevel
        {
            get;
            set;
        }
        
        /// <summary>
        /// Nullable, so an unknown bar count serializes as null rather than 0.
        /// </summary>
        [JsonProperty("signalBars")]
        public byte? SignalBars
        {
            get;
            set;
        }
        
        [JsonProperty("category")]
        public string Category
        {
            get;
            set;
        }
        
        [JsonProperty("speed")]
        public long Speed
        {
            get;
            set;
        }

        /// <summary>
        /// The wire keys end in "Bps" while the property names do not; JSON must use the attribute
        /// names.
        /// </summary>
        [JsonProperty("downloadSpeedBps")]
        public double DownloadSpeed
        {
            get;
            set;
        }

        [JsonProperty("uploadSpeedBps")]
        public double UploadSpeed
        {
            get;
            set;
        }

        /// <summary>
        /// Keys missing from the payload leave defaults: null strings, false, 0, and null for
        /// SignalBars.
        /// </summary>
        public static NetworkInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<NetworkInfo>(jsonPayload);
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

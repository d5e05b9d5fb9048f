/*
 * JSON request carrying a sampling interval in milliseconds, read and written through
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class SystemPerformanceMonitorRequest
    {
        /// <summary>
        /// No range check happens here; a payload without the key yields 0.
        /// </summary>
        [JsonProperty("intervalMs")]
        public int IntervalMs
        {
            get;
            set;
        }

        public static SystemPerformanceMonitorRequest FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<SystemPerformanceMonitorRequest>(jsonPayload);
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

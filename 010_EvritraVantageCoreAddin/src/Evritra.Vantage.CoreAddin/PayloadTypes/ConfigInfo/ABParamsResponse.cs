/*
 * JSON response holding one device id under the key "d_id", deriving from the generic
 * Serialization base.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.ConfigInfo
{
    [JsonObject]
    public sealed class ABParamsResponse : Serialization<ABParamsResponse>
    {

        [JsonProperty("d_id")]
        public string DeviceId
        {
            get;
            set;
        }
    }
}

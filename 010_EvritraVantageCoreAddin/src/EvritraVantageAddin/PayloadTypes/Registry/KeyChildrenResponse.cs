/*
 * Response body returning the registry locations with their children.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.Registry
{
    public sealed class KeyChildrenResponse : Serialization<KeyChildrenResponse>
    {
        [JsonProperty("keyList")]
        public KeyList[] KeyList { get; set; }
    }
}

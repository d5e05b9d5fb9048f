/*
 * Request body listing the registry locations whose children should be read.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.Registry
{
    public sealed class KeyChildrenRequest : Serialization<KeyChildrenRequest>
    {
        [JsonProperty("keyList")]
        public KeyList[] KeyList { get; set; }
    }
}

/*
 * Pairs one registry location string with its child entries.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.Registry
{
    public sealed class KeyList
    {
        [JsonProperty("location")]
        public string Location{ get; set; }
        [JsonProperty("keyChildren")]
        public KeyChild[] KeyChildren { get; set; }
    }
}

/*
 * One registry value entry: its kind, name and value held as text.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.Registry
{
    public sealed class KeyChild
    {
        [JsonProperty("type")]
        public RegistryKind Type { get; set; }
        [JsonProperty("name")]
        public string Name{ get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}

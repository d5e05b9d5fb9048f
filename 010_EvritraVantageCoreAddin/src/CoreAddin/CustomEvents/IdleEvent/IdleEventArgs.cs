/*
 * Payload of the IdleEvent custom event, telling whether the system entered or left idle.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Evritra.Vantage.CoreAddin.CustomEvents.IdleEventContract
{
    public class IdleEventArgs : Serialization<IdleEventArgs>
    {
        [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
        public IdleTrigger Triggers { get; set; }
    }
}

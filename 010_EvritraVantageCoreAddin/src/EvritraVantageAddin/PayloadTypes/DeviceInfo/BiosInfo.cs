/*
 * A JSON data shape for BIOS and machine identification fields; attributes fix camelCase key
 * names, and all conversion runs through Newtonsoft.Json defaults.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class BiosInfo
    {
        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }
        [JsonProperty("biosVersion")]
        public string BiosVersion { get; set; }
        [JsonProperty("biosDate")]
        public string BiosDate { get; set; }
        [JsonProperty("ecVersion")]
        public string EcVersion { get; set; }
        [JsonProperty("family")]
        public string Family { get; set; }
        [JsonProperty("sku")]
        public string Sku { get; set; }
        [JsonProperty("enclosureType")]
        public string EnclosureType { get; set; }
        [JsonProperty("mtm")]
        public string Mtm { get; set; }
        [JsonProperty("mt")]
        public string Mt { get; set; }
        [JsonProperty("brand")]
        public string Brand { get; set; }
        [JsonProperty("subBrand")]
        public string SubBrand { get; set; }
        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }
        
        /// <summary>
        /// Fields absent from the payload stay null. The literal "null" yields a null object, a
        /// null string throws ArgumentNullException, and malformed text throws a
        /// JsonReaderException.
        /// </summary>
        public static BiosInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<BiosInfo>(jsonPayload);
        }
        
        /// <summary>
        /// Returns the same text as ToJson, so string interpolation and logging print the
        /// serialized form; null properties are written as null.
        /// </summary>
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

/*
 * Data shapes for a calculation request sent as JSON. CalcRequest carries contract, command and
 * payload strings under lowercase JSON names and can also be written under an XML CalcRequest
 * root, while CalcOptions holds a single var value.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.Vantage.SystemUpdateAddin.PayloadTypes
{
    [XmlRoot(ElementName = "CalcRequest")]
    public sealed class CalcRequest : Serialization<CalcRequest>
    {
        [JsonProperty("contract")]
        public string Contract { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("payload")]
        public string Payload { get; set; }
    }

    public class CalcOptions
    {
        [JsonProperty("var")]
        public string Var { get; set; }

        public CalcOptions(string var)
        {
            Var = var;
        }
    }
}

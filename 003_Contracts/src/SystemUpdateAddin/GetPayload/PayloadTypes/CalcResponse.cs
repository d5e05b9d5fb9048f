/*
 * Describes the reply to a calculation request: the JSON result object becomes a CalcResult whose
 * fields are all kept as strings, each bound to a JSON name identical to its property name, so
 * flag or list values are not parsed here and callers must interpret the text themselves.
 */
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Xml.Serialization;

namespace Evritra.Vantage.SystemUpdateAddin.PayloadTypes
{
    [XmlRoot(ElementName = "CalcResponse")]
    public sealed class CalcResponse : Serialization<CalcResponse>
    {
        /// <summary>
        /// Stays null when the JSON has no result member.
        /// </summary>
        [JsonProperty("result")]
        public CalcResult Result { get; set; }
    }

    public sealed class CalcResult
    {
        [JsonProperty("SupportSystemUpdate")]
        public string SupportSystemUpdate { get; set; }

        [JsonProperty("SupportSystemUpdatePfnList")]
        public string SupportSystemUpdatePfnList { get; set; }

        [JsonProperty("SupportSystemUpdateProcList")]
        public string SupportSystemUpdateProcList { get; set; }

        [JsonProperty("CancelUpdateDueToDND")]
        public string CancelUpdateDueToDND { get; set; }

        [JsonProperty("LE_CancelUpdateDueToDND")]
        public string LE_CancelUpdateDueToDND { get; set; }

        [JsonProperty("Baiying_CancelUpdateDueToDND")]
        public string Baiying_CancelUpdateDueToDND { get; set; }

        [JsonProperty("LDO_CancelUpdateDueToDND")]
        public string LDO_CancelUpdateDueToDND { get; set; }
    }
}

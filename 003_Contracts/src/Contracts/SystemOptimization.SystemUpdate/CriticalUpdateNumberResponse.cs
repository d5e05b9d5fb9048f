/*
 * Reports a status string and a critical-update count held as text. It can also carry a list of
 * UpdateInformation entries.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "CriticalUpdateNumberResponse", Namespace = null)]
    public sealed class CriticalUpdateNumberResponse : Serialization<CriticalUpdateNumberResponse>
    {
        [JsonProperty("status")]
        [XmlElement("Status")]
        public string Status { get; set; }

        [JsonProperty("criticalUpdateNumber")]
        [XmlElement("CriticalUpdateNumber")]
        public string CriticalUpdateNumber { get; set; }

        /// <summary>
        /// XML nests each entry as an UpdateInformation child of UpdateList. The constructor leaves
        /// the array null, and XmlSerializer omits a null array, so no UpdateList element appears
        /// unless one is assigned.
        /// </summary>
        [JsonProperty("updateList")]
        [XmlArray("UpdateList")]
        [XmlArrayItem("UpdateInformation")]
        public UpdateInformation[] UpdateInfo { get; set; }

        public CriticalUpdateNumberResponse()
        {
            Status = string.Empty;
            CriticalUpdateNumber = string.Empty;
        }
    }
}

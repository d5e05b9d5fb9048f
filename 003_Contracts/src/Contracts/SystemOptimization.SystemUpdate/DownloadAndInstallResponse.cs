/*
 * The overall result of a download-and-install run. It holds a status string, one ResultItem per
 * package and a flag for whether a reboot is needed.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "DownloadAndInstallResponse", Namespace = null)]
    public sealed class DownloadAndInstallResponse : Serialization<DownloadAndInstallResponse>
    {
        [JsonProperty("status")]
        [XmlElement(ElementName = "Status")]
        public string Status { get; set; }

        /// <summary>
        /// The constructor leaves this array null. When it is set, XML writes one Item element per
        /// result inside UpdateResultList.
        /// </summary>
        [JsonProperty("updateResultList")]
        [XmlArray("UpdateResultList")]
        [XmlArrayItem("Item")]
        public ResultItem[] UpdateResultItem { get; set; }

        [JsonProperty("rebootNeeded")]
        [XmlElement(ElementName = "RebootNeeded")]
        public bool RebootNeeded { get; set; }

        public DownloadAndInstallResponse()
        {
            Status = string.Empty;
            // This sets RebootNeeded to false, which is also the bool default, so a reboot is
            // reported only when a handler sets it true.
            RebootNeeded = false;
        }
    }
}

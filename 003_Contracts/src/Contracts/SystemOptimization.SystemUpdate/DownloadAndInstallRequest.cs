/*
 * Lists the update Items to act on, each with a package ID, an action and a severity, together
 * with the calling application's name.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "DownloadAndInstallRequest", Namespace = null)]
    public sealed class DownloadAndInstallRequest : Serialization<DownloadAndInstallRequest>
    {
        /// <summary>
        /// In XML each Item sits under UpdateList. The JSON key is updateList even though the
        /// property is UpdateItem.
        /// </summary>
        [JsonProperty("updateList")]
        [XmlArray("UpdateList")]
        [XmlArrayItem("Item")]
        public Item[] UpdateItem { get; set; }

        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }
    }
}

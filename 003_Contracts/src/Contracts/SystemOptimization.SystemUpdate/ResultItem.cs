/*
 * The per-package result inside DownloadAndInstallResponse: a package ID, an action result and an
 * install date, all as string attributes.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    public sealed class ResultItem
    {
        [JsonProperty("packageID")]
        [XmlAttribute(AttributeName = "PackageID")]
        public string PackageID { get; set; }

        [JsonProperty("actionResult")]
        [XmlAttribute(AttributeName = "actionResult")]
        public string actionResult { get; set; }

        [JsonProperty("installDate")]
        [XmlAttribute(AttributeName = "InstallDate")]
        public string InstallDate { get; set; }

        /// <summary>
        /// With empty defaults, all three attributes appear in XML even when a package has no
        /// install date or result.
        /// </summary>
        public ResultItem()
        {
            PackageID = string.Empty;
            actionResult = string.Empty;
            InstallDate = string.Empty;
        }
    }
}

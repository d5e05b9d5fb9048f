/*
 * An install progress snapshot. It holds the current package ID, a DownloadNumber count and a
 * total count, all as strings, plus an optional PackageItem task array.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "InstallProgressResponse", Namespace = null)]
    public sealed class InstallProgressResponse : Serialization<InstallProgressResponse>
    {
        [JsonProperty("packageID")]
        [XmlElement("PackageID")]
        public string PackageID { get; set; }

        [JsonProperty("downloadNumber")]
        [XmlElement("DownloadNumber")]
        public string DownloadNumber { get; set; }

        [JsonProperty("totalNumber")]
        [XmlElement("TotalNumber")]
        public string TotalNumber { get; set; }

        /// <summary>
        /// Each PackageItem becomes a sibling UpdateTaskList element with no wrapper. The
        /// constructor leaves the array null, which omits these elements from XML.
        /// </summary>
        [JsonProperty("updateTaskList")]
        [XmlElement("UpdateTaskList")]
        public PackageItem[] UpdateTaskList { get; set; }


        public InstallProgressResponse()
        {
            PackageID = string.Empty;
            DownloadNumber = string.Empty;
            TotalNumber = string.Empty;
            UpdateTaskList = null;
        }
    }
}

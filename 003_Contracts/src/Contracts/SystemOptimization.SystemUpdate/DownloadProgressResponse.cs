/*
 * A download progress snapshot. It holds the downloaded size, total size and total count, all kept
 * as strings, plus an optional array of PackageItem tasks.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "DownloadProgressResponse", Namespace = null)]
    public sealed class DownloadProgressResponse : Serialization<DownloadProgressResponse>
    {
        [JsonProperty("downloadSize")]
        [XmlElement("DownloadSize")]
        public string DownloadSize { get; set; }

        [JsonProperty("totalSize")]
        [XmlElement("TotalSize")]
        public string TotalSize { get; set; }

        [JsonProperty("totalNumber")]
        [XmlElement("TotalNumber")]
        public string TotalNumber { get; set; }

        /// <summary>
        /// A plain XmlElement on an array writes each PackageItem as its own UpdateTaskList element
        /// directly under the root, with no wrapping list element.
        /// </summary>
        [JsonProperty("updateTaskList")]
        [XmlElement("UpdateTaskList")]
        public PackageItem[] UpdateTaskList { get; set; }

        public DownloadProgressResponse()
        {
            DownloadSize = string.Empty;
            TotalSize = string.Empty;
            TotalNumber = string.Empty;
            // A null task list writes no UpdateTaskList elements to XML. The size and count
            // strings start empty instead.
            UpdateTaskList = null;
        }
    }
}

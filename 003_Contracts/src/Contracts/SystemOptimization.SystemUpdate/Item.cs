/*
 * One update selection inside DownloadAndInstallRequest: a package ID, an action and a severity.
 * All three are XML attributes that default to empty strings.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    public sealed class Item
    {
        /// <summary>
        /// The XML attribute is PackageID while the JSON key is packageID. Action and severity use
        /// lower-case names in both formats.
        /// </summary>
        [JsonProperty("packageID")]
        [XmlAttribute(AttributeName = "PackageID")]
        public string PackageID { get; set; }

        [JsonProperty("action")]
        [XmlAttribute(AttributeName = "action")]
        public string action { get; set; }

        [JsonProperty("severity")]
        [XmlAttribute(AttributeName = "severity")]
        public string severity { get; set; }

        public Item()
        {
            PackageID = string.Empty;
            action = string.Empty;
            severity = string.Empty;
        }
    }
}

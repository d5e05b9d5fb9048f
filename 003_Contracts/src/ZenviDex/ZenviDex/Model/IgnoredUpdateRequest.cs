/*
 * Contracts for reading and setting ignored updates. Each entry pairs a package name with an
 * IsIgnored flag, stored as XML attributes. The response and the set request lay out their lists
 * differently in XML.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate
{
    public sealed class IgnoredUpdate
    {

        [JsonProperty("packageName")]
        [XmlAttribute(AttributeName = "PackageName")]
        public string PackageName { get; set; }

        /// <summary>
        /// IsIgnored is a string, not a bool, so both sides must agree on its text.
        /// </summary>
        [JsonProperty("isIgnored")]
        [XmlAttribute(AttributeName = "IsIgnored")]
        public string IsIgnored { get; set; }
    }

    [XmlRoot(ElementName = "IgnoredUpdateResponse")]
    public sealed class IgnoredUpdateResponse : Serialization<IgnoredUpdateResponse>
    {
        /// <summary>
        /// In the response, entries sit inside an IgnoredUpdates wrapper, each as an IgnoredUpdate
        /// element.
        /// </summary>
        [JsonProperty("ignoredUpdates")]
        [XmlArray("IgnoredUpdates")]
        [XmlArrayItem("IgnoredUpdate")]
        public List<IgnoredUpdate> IgnoredUpdates { get; set; } = new List<IgnoredUpdate>();
    }

    /// <summary>
    /// The XML root is IgnoredUpdateRequest, not the class name.
    /// </summary>
    [XmlRoot(ElementName = "IgnoredUpdateRequest")]
    public sealed class SetIgnoredUpdateRequest : Serialization<SetIgnoredUpdateRequest>
    {
        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }

        /// <summary>
        /// XmlElement on a list repeats IgnoredUpdates once per entry with no wrapper, unlike the
        /// response.
        /// </summary>
        [JsonProperty("ignoredUpdates")]
        [XmlElement("IgnoredUpdates")]
        public List<IgnoredUpdate> IgnoredUpdates { get; set; } = new List<IgnoredUpdate>();
    }
}

/*
 * Request bodies for adding and removing an application's history entries, each carrying the app
 * name and a list of items, with JSON names and XML element names given on every property. Insert
 * sends items of any type, while delete sends only strings.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate
{

    [XmlRoot(ElementName = "InsertHistoryItemsRequest")]
    public sealed class InsertHistoryItemsRequest : Serialization<InsertHistoryItemsRequest>
    {
        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }

        /// <summary>
        /// Items are typed as object, so each entry's shape depends on what the caller put in. Each
        /// one is written inside an InsertHistoryItems wrapper element.
        /// </summary>
        [JsonProperty("insertHistoryItems")]
        [XmlArray("InsertHistoryItems")]
        [XmlArrayItem("InsertHistoryItem")]
        public List<object> HistoryItems { get; set; } = new List<object>();
    }

    [XmlRoot(ElementName = "DeleteHistoryItemsRequest")]
    public sealed class DeleteHistoryItemsRequest : Serialization<DeleteHistoryItemsRequest>
    {
        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }

        /// <summary>
        /// The entries are plain strings, each written as a DeleteHistoryItem element inside a
        /// DeleteHistoryItems wrapper.
        /// </summary>
        [JsonProperty("deleteHistoryItems")]
        [XmlArray("DeleteHistoryItems")]
        [XmlArrayItem("DeleteHistoryItem")]
        public List<string> HistoryItems { get; set; } = new List<string>();
    }
}

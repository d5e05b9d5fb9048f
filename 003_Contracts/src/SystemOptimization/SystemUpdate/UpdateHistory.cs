namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// Update History
    /// </summary>
    public sealed class UpdateHistoryItem
    {
        /// <summary>
        /// Gets or sets List of Update Attribute Item
        /// </summary>
        [JsonProperty("item")]
        [XmlElement("Item")]
        public List<UpdateAttributeItem> UpdateAttributeItemList { get; set; }
    }

    /// <summary>
    /// Update History information
    /// </summary>
    [XmlRoot(ElementName = "UpdateHistory", Namespace = null)]
    public sealed class UpdateHistory : Serialization<UpdateHistory>
    {
        /// <summary>
        /// Gets or sets Update new history
        /// </summary>
        [JsonProperty("updateHistoryList")]
        [XmlArray("UpdateHistoryList")]
        [XmlArrayItem("UpdateHistoryItem")]
        public UpdateHistoryItem[] UpdateHistoryList { get; set; }
    }
}

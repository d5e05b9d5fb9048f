namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    using Newtonsoft.Json;
    using System.Xml.Serialization;

    /// <summary>
    /// Update Attribute Item
    /// </summary>
    public sealed class UpdateAttributeItem
    {
        /// <summary>
        /// Gets or sets name for attribute
        /// </summary>
        [JsonProperty("name")]
        [XmlAttribute(AttributeName = "name")]
        public string name { get; set; }

        /// <summary>
        /// Gets or sets value for attribute
        /// </summary>
        [JsonProperty("value")]
        [XmlAttribute(AttributeName = "value")]
        public string value { get; set; }

        /// <summary>
        /// Initializes a new instance of the UpdateAttributeItem class.
        /// Update Attribute Item.
        /// </summary>
        public UpdateAttributeItem()
        {
            // Both start empty so XmlSerializer still writes the name and value attributes. A null
            // string would drop that attribute from the Item element.
            this.name = string.Empty;
            this.value = string.Empty;
        }
    }
}

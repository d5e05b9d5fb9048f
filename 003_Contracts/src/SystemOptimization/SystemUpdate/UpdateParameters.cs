namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;
    using System.Xml.Serialization;

    /// <summary>
    /// Update Parameter Item
    /// </summary>
    public sealed class UpdateParameterItem
    {
        /// <summary>
        /// Gets or sets name for parameter information requested to be returned
        /// </summary>
        [JsonProperty("name")]
        [XmlAttribute(AttributeName = "name")]
        public string name { get; set; }

        /// <summary>
        /// Gets or sets value for parameter information requested to be returned
        /// </summary>
        [JsonProperty("value")]
        [XmlAttribute(AttributeName = "value")]
        public string value { get; set; }

        /// <summary>
        /// Initializes a new instance of the UpdateParameterItem class.
        /// Update Parameter Item.
        /// </summary>
        public UpdateParameterItem()
        {
            // Empty defaults keep the name and value attributes present in the XML. ParameterList
            // in UpdateParameters has no default and stays null until a caller assigns it.
            this.name = string.Empty;
            this.value = string.Empty;
        }
    }

    /// <summary>
    /// Update Parameter Information
    /// </summary>
    [XmlRoot(ElementName = "UpdateParameters", Namespace = null)]
    public sealed class UpdateParameters : Serialization<UpdateParameters>
    {
        /// <summary>
        /// Gets or sets parameter information requested to be returned
        /// </summary>
        [JsonProperty("parameterList")]
        [XmlArray("ParameterList"), XmlArrayItem("Item")]
        public UpdateParameterItem[] ParameterList { get; set; }
    }
}

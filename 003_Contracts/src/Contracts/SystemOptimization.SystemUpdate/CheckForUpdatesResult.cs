namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    using Newtonsoft.Json;
    using System.Xml.Serialization;

    /// <summary>
    /// The result of the last check for updates, kept in the update task list for the status response
    /// </summary>
    public sealed class CheckForUpdatesResult
    {
        /// <summary>
        /// Gets or sets the check's result status
        /// </summary>
        [JsonProperty("status")]
        [XmlElement(ElementName = "Status")]
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the updates found
        /// </summary>
        [JsonProperty("updateList")]
        [XmlArray("UpdateList")]
        [XmlArrayItem("UpdateInformation")]
        public UpdateInformation[] UpdateInfo { get; set; }
    }
}

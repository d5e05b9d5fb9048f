namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;
    using System.Xml.Serialization;

    /// <summary>
    /// Update information request
    /// </summary>
    [XmlRoot(ElementName = "UpdateInformationRequest", Namespace = null)]
    public sealed class UpdateInformationRequest : Serialization<UpdateInformationRequest>
    {
        /// <summary>
        /// Gets or sets language information requested to be returned
        /// </summary>
        [JsonProperty("language")]
        [XmlElement(ElementName = "Language")]
        public string Language { get; set; }

        /// <summary>
        /// Gets or sets Vantage Addin name
        /// </summary>
        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }
    }

    /// <summary>
    /// Update information response
    /// </summary>
    [XmlRoot(ElementName = "UpdateInformationResponse", Namespace = null)]
    public sealed class UpdateInformationResponse : Serialization<UpdateInformationResponse>
    {
        /// <summary>
        /// Gets or sets response status when is Success | Failed
        /// </summary>
        [JsonProperty("status")]
        [XmlElement(ElementName = "Status")]
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets array of update information
        /// </summary>
        [JsonProperty("updateList")]
        [XmlArray("UpdateList")]
        [XmlArrayItem("UpdateInformation")]
        public UpdateInformation[] UpdateInfo { get; set; }

        /// <summary>
        /// Initializes a new instance of the UpdateInformationResponse class.
        /// </summary>
        public UpdateInformationResponse()
        {
            // Only Status gets a default. UpdateInfo stays null until assigned, so an unfilled
            // response has no UpdateList element in XML and null in JSON. Readers must check
            // UpdateInfo for null before iterating it.
            this.Status = string.Empty;
        }
    }
}

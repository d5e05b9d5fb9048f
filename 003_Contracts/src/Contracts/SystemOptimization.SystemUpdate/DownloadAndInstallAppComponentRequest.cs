/*
 * Describes one action on an application component identified by AppID. It also carries optional
 * prerequisite text, a MoveTo target, a continue-while-exiting flag held as a string, the app
 * name, and whether download progress should be reported.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>
    /// A bare XmlRoot makes the root element take the class name,
    /// DownloadAndInstallAppComponentRequest.
    /// </summary>
    [XmlRoot]
    public sealed class DownloadAndInstallAppComponentRequest : Serialization<DownloadAndInstallAppComponentRequest>
	{
		/// <summary>
		/// StringEnumConverter writes Action as its ActionType member name rather than a number in
		/// JSON. Renaming an enum member therefore changes what JSON clients send and receive.
		/// </summary>
		[JsonProperty("action")]
		[JsonConverter(typeof(StringEnumConverter))]
        [XmlElement("Action", IsNullable = false)]
        public ActionType Action { get; set; }

		[JsonProperty("appID")]
		[XmlElement("AppID", IsNullable = false)]
        public string AppID { get; set; }

		[JsonProperty("prerequisiteText")]
		[XmlElement("PrerequisiteText")]
        public string PrerequisiteText { get; set; }

		[JsonProperty("moveTo")]
		[XmlElement("MoveTo")]
        public string MoveTo { get; set; }

		[JsonProperty("continueDownloadWhileExit")]
		[XmlElement("ContinueDownloadWhileExit")]
        public string ContinueDownloadWhileExit { get; set; }

        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }


        [JsonProperty("reportDownloadProgress")]
        [XmlElement("ReportDownloadProgress")]
        public bool ReportDownloadProgress { get; set; }

    }
}

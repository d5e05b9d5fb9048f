/*
 * A progress and outcome report for an application component download and install. It holds a
 * numeric Progress value, an exit code, the AppID, and cancel, result and current-status enums. It
 * also carries free-text Comment, Version and LaunchPath values.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot]
    public sealed class DownloadAndInstallAppComponentResponse : Serialization<DownloadAndInstallAppComponentResponse>
	{
		/// <summary>
		/// Each empty XmlElement attribute names its element after the property, so renaming a
		/// property renames the XML element.
		/// </summary>
		[JsonProperty("progress")]
        [XmlElement()]
        public double Progress { get; set; }

		[JsonProperty("exitCode")]
        [XmlElement()]
        public int ExitCode { get; set; }

		[JsonProperty("appID")]
        [XmlElement()]
        public string AppID { get; set; }

		/// <summary>
		/// All three enums go through StringEnumConverter, so JSON carries member names; changing
		/// an enum member's name changes the JSON output.
		/// </summary>
		[JsonProperty("cancelState")]
		[JsonConverter(typeof(StringEnumConverter))]
        [XmlElement()]
        public CancelStates CancelState { get; set; }

		[JsonProperty("resultStatus")]
		[JsonConverter(typeof(StringEnumConverter))]
        [XmlElement()]
        public DoDownloadAndInstallResultStatus ResultStatus { get; set; }

		[JsonProperty("currentStatus")]
		[JsonConverter(typeof(StringEnumConverter))]
        [XmlElement()]
        public ProgressStatus CurrentStatus { get; set; }

		[JsonProperty("comment")]
        [XmlElement()]
        public string Comment { get; set; }

		[JsonProperty("version")]
        [XmlElement()]
        public string Version { get; set; }

		[JsonProperty("launchPath")]
        [XmlElement()]
        public string LaunchPath { get; set; }
    }
}

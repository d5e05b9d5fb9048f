/*
 * A reply carrying a single status string.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "ExitWindowsResponse", Namespace = null)]
    public sealed class ExitWindowsResponse : Serialization<ExitWindowsResponse>
    {
        [JsonProperty("status")]
        [XmlElement("Status")]
        public string Status { get; set; }

        public ExitWindowsResponse()
        {
            // Status starts as "Failure", so a response that is never updated reports failure
            // instead of an empty value.
            Status = "Failure";
        }
    }
}

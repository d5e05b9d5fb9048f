/*
 * The reply to a proxy change, carrying one status string. It is initialized empty, so a response
 * that never sets it still writes a Status element to XML.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "SetProxyResponse", Namespace = null)]
    public sealed class SetProxyResponse : Serialization<SetProxyResponse>
    {
        [JsonProperty("status")]
        [XmlElement("Status")]
        public string Status { get; set; }

        public SetProxyResponse()
        {
            Status = string.Empty;
        }
    }
}

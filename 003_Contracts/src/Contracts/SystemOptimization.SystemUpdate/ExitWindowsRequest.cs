/*
 * A request that names an exit method as a free-form string, along with the calling application's
 * name. Neither property has a default.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "ExitWindowsRequest", Namespace = null)]
    public sealed class ExitWindowsRequest : Serialization<ExitWindowsRequest>
    {
        [JsonProperty("method")]
        [XmlElement(ElementName = "Method")]
        public string Method { get; set; }


        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }
    }
}

/*
 * A request with the XML root ControlUpdateRequest that wraps one Control instruction and the
 * calling application's name.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "ControlUpdateRequest", Namespace = null)]
    public sealed class ControlUpdateRequest : Serialization<ControlUpdateRequest>
    {
        /// <summary>
        /// Neither property has a default, so control and AppName stay null unless the caller
        /// assigns them.
        /// </summary>
        [JsonProperty("control")]
        [XmlElement(ElementName = "Control")]
        public Control control { get; set; }

        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }
    }
}

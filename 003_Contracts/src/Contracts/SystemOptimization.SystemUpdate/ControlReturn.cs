/*
 * The reply to a Control instruction. It echoes the type attribute and adds a Status element. Both
 * start as empty strings, so XmlSerializer writes them even when they are never set.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    public sealed class ControlReturn
    {
        [JsonProperty("type")]
        [XmlAttribute(AttributeName = "type")]
        public string type { get; set; }


        [JsonProperty("status")]
        [XmlElement(ElementName = "Status")]
        public string Status { get; set; }

        public ControlReturn()
        {
            this.type = string.Empty;
            this.Status = string.Empty;
        }
    }
}

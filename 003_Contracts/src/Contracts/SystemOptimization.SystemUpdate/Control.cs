/*
 * Carries one control instruction as a type string, written as the JSON key "type" and as an XML
 * attribute named "type".
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    public sealed class Control
    {
        [JsonProperty("type")]
        [XmlAttribute(AttributeName = "type")]
        public string type { get; set; }

        public Control()
        {
            this.type = string.Empty;
        }
    }
}

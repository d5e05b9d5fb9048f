/*
 * A list of key/value capabilities returned to a caller. In XML each Capability element carries
 * the key as an attribute and the value as its text, such as <Capability Key="k">v</Capability>,
 * inside a CapabilityList wrapper.
 */
using System.ComponentModel.Composition;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "Capability")]
    public sealed class Capability
    {
        [JsonProperty("key")]
        [XmlAttribute(AttributeName = "Key")]
        public string Key { get; set; }

        /// <summary>
        /// JSON uses the lowercase name keyvalue, while XML stores this value as the element's
        /// inner text.
        /// </summary>
        [JsonProperty("keyvalue")]
        [XmlText]
        public string Keyvalue { get; set; }
    }

    [XmlRoot(ElementName = "CapabilityResponse")]
    public sealed class CapabilityResponse : Serialization<CapabilityResponse>
    {
        [JsonProperty("capabilityList")]
        [XmlArray("CapabilityList")]
        [XmlArrayItem("Capability")]
        public Capability[] CapabilityList { get; set; }
    }
}

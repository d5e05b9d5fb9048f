/*
 * A name/value string pair written as two XML attributes. Both start empty, so an element written
 * to XML carries both attributes even when they are unset.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    public sealed class MostRecentUpdateItem
    {
        [JsonProperty("name")]
        [XmlAttribute(AttributeName = "name")]
        public string name { get; set; }

        [JsonProperty("value")]
        [XmlAttribute(AttributeName = "value")]
        public string value { get; set; }

        public MostRecentUpdateItem()
        {
            name = string.Empty;
            value = string.Empty;
        }
    }
}

/*
 * A response with the XML root ControlUpdateResponse that holds one ControlReturn.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
   [XmlRoot(ElementName = "ControlUpdateResponse", Namespace = null)]
    public sealed class ControlUpdateResponse : Serialization<ControlUpdateResponse>
    {
        /// <summary>
        /// The wire name is "control" in both JSON and XML even though the property is
        /// controlreturn.
        /// </summary>
        [JsonProperty("control")]
        [XmlElement(ElementName = "Control")]
        public ControlReturn controlreturn { get; set; }
    }
}

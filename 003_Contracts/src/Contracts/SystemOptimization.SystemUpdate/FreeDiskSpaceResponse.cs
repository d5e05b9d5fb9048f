/*
 * Returns the available disk space as a byte count in string form. Clients must match the exact
 * JSON key avaliableSizeInBytes and the XML element AvaliableSizeInBytes.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "FreeDiskSpaceResponse", Namespace = null)]
    public sealed class FreeDiskSpaceResponse : Serialization<FreeDiskSpaceResponse>
    {
        [JsonProperty("avaliableSizeInBytes")]
        [XmlElement(ElementName = "AvaliableSizeInBytes")]
        public string AvaliableSizeInBytes { get; set; }
    }
}

/*
 * Maps dock details from camelCase JSON names onto three string properties, written as XML
 * attributes with capitalised names; with no XmlRoot, the XML element name falls back to the class
 * name.
 */
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Xml.Serialization;

namespace Evritra.Vantage.SystemUpdateAddin.PayloadTypes
{
    public class DockInfoResponse : Serialization<DockInfoResponse>
    {
        [JsonProperty("productName")]
        [XmlAttribute("ProductName")]
        public string ProductName { get; set; }

        [JsonProperty("machineType")]
        [XmlAttribute("MachineType")]
        public string MachineType { get; set; }

        [JsonProperty("firmwareVersion")]
        [XmlAttribute("FirmwareVersion")]
        public string FirmwareVersion { get; set; }
    }
}

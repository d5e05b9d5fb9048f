/*
 * Asks for the free space on a named disk.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>
    /// In XML this request uses the root element SystemUpdateStatusRequest, with DiskName written
    /// as an attribute on that root.
    /// </summary>
    [XmlRoot(ElementName = "SystemUpdateStatusRequest", Namespace = null)]
    public sealed class FreeDiskSpaceRequest : Serialization<FreeDiskSpaceRequest>
    {
        [JsonProperty("diskName")]
        [XmlAttribute(AttributeName = "DiskName")]
        public string DiskName { get; set; }
    }
}

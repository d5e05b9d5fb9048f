/*
 * Request that names the package to roll back by its id, with a JSON name only.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{

    [XmlRoot(ElementName = "RollbackUpdateRequest")]
    public sealed class RollbackUpdateRequest : Serialization<RollbackUpdateRequest>
    {
        [JsonProperty("packageId")]
        public string PackageId { get; set; }
    }
}

/*
 * A request carrying one InfoType string. Only a JSON name is given, so XmlSerializer writes it as
 * an InfoType element by default.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "GroupPolicyInfoRequest", Namespace = null)]
    public sealed class GroupPolicyInfoRequest : Serialization<GroupPolicyInfoRequest>
    {
        [JsonProperty("InfoType")]
        public string InfoType { get; set; }
    }
}

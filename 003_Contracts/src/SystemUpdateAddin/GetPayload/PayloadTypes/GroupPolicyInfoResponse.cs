/*
 * Carries a group policy status and an auto-update-control flag, both as strings, read from
 * camelCase JSON members and written as child elements under a GroupPolicyInfoResponse XML root.
 */
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Xml.Serialization;

namespace Evritra.Vantage.SystemUpdateAddin.PayloadTypes
{
    [XmlRoot(ElementName = "GroupPolicyInfoResponse")]
    public sealed class GroupPolicyInfoResponse : Serialization<GroupPolicyInfoResponse>
    {
        [JsonProperty("status")]
        [XmlElement(ElementName = "Status")]
        public string Status { get; set; }

        [JsonProperty("isAutoUpdateControlByGP")]
        [XmlElement(ElementName = "IsAutoUpdateControlByGP")]
        public string IsAutoUpdateControlByGP { get; set; }
    }
}

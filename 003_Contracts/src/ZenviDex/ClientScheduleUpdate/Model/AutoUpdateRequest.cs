/*
 * Contracts for automatic-update and rollback calls. The request carries include and exclude
 * lists, reboot and package type filters, and a defer flag. The responses report a status string
 * and, for rollback, error text.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{

    [XmlRoot(ElementName = "AutoUpdateRequest")]
    public sealed class AutoUpdateRequest : Serialization<AutoUpdateRequest>
    {
        /// <summary>
        /// These properties have only JSON names, so an XML serializer would fall back to the
        /// property names as element names.
        /// </summary>
        [JsonProperty("include")]
        public string[] Include { get; set; }

        [JsonProperty("exclude")]
        public string[] Exclude { get; set; }

        [JsonProperty("rebootType")]
        public int[] RebootType { get; set; }

        [JsonProperty("packageType")]
        public int[] PackageType { get; set; }

        [JsonProperty("allowDefer")]
        public bool AllowDefer { get; set; }
    }

    [XmlRoot(ElementName = "RollbackUpdateResponse")]
    public sealed class RollbackUpdateResponse : Serialization<RollbackUpdateResponse>
    {
        /// <summary>
        /// Both strings start empty, so a response that is built and never filled still serializes
        /// an empty Status and ErrorInfo, not nulls.
        /// </summary>
        public RollbackUpdateResponse()
        {
            Status = string.Empty;
            ErrorInfo = string.Empty;
        }

        [JsonProperty("status")]
        [XmlElement("Status")]
        public string Status { get; set; }

        [JsonProperty("errorInfo")]
        [XmlElement("ErrorInfo")]
        public string ErrorInfo { get; set; }
    }

    [XmlRoot(ElementName = "AutoUpdateResponse")]
    public sealed class AutoUpdateResponse : Serialization<AutoUpdateResponse>
    {
        /// <summary>
        /// Status starts empty for the same reason as in the rollback response.
        /// </summary>
        public AutoUpdateResponse()
        {
            Status = string.Empty;
        }

        [JsonProperty("status")]
        [XmlElement("Status")]
        public string Status { get; set; }
    }
}

using Evritra.VantageService.Utilities;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>
    /// response info.
    /// </summary>
    [XmlRoot(ElementName = "SetUNCCredentialResponse", Namespace = null)]
    public sealed class SetUNCCredentialResponse : SerializeUtil.Serialization<SetUNCCredentialResponse>
    {

        [Newtonsoft.Json.JsonProperty("status")]
        [XmlElement("Status")]
        public string Status { get; set; }

        /// <summary>  
        /// Initializes a new instance of the <see cref="SetUNCCredentialResponse"/> class.  
        /// </summary> 
        public SetUNCCredentialResponse()
        {
            // An unset status is serialized as an empty Status rather than null.
            Status = string.Empty;
        }
    }
}

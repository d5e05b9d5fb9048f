#region using
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

#endregion

namespace Evritra.Vantage.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect
{
    /// <summary>
    /// Self select configuration data structure
    /// </summary>
    public class SelfSelectConfig : Serialization<SelfSelectConfig>
    {
        /// <summary>
        /// Gets or sets custom tags
        /// </summary>
        [JsonProperty("customtags")]
        public string CustomTags { get; set; }

        /// <summary>
        /// Gets or sets segment
        /// </summary>
        [JsonProperty("segment")]
        public string Segment { get; set; }

        /// <summary>
        /// Gets or sets SMB role
        /// </summary>
        [JsonProperty("smbRole")]
        public string SmbRole { get; set; }
    }
}

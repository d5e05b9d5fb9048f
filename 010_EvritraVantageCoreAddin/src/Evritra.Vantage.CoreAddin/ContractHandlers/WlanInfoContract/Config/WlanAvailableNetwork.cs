/*
 * Holds one entry of an interface's visible-network list, flattened from the native structure into
 * JSON-friendly fields. Native enums are stored as their raw numeric values and the SSID as a
 * string. Each instance may also carry the BSS entries found for its SSID.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.WlanInfoContract.Config
{
    public class WlanAvailableNetwork
    {
        [JsonProperty("strProfileName")]
        public string StrProfileName { get; set; }

        [JsonProperty("ssid")]
        public string Ssid { get; set; }

        [JsonProperty("dot11BssType")]
        public byte Dot11BssType { get; set; }

        [JsonProperty("bNetworkConnectable")]
        public bool BNetworkConnectable { get; set; }

        [JsonProperty("wlanNotConnectableReason")]
        public uint WlanNotConnectableReason { get; set; }

        [JsonProperty("bMorePhyTypes")]
        public bool BMorePhyTypes { get; set; }

        /// <summary>
        /// Each native PHY type is cast to its number, in the order the native list gives them.
        /// </summary>
        [JsonProperty("dot11PhyTypes")]
        public uint[] Dot11PhyTypes { get; set; }

        [JsonProperty("uNumberOfPhyTypes")]
        public uint UNumberOfPhyTypes { get; set; }

        [JsonProperty("wlanSignalQuality")]
        public uint WlanSignalQuality { get; set; }

        [JsonProperty("bSecurityEnabled")]
        public bool BSecurityEnabled { get; set; }

        [JsonProperty("dot11DefaultAuthAlgorithm")]
        public uint Dot11DefaultAuthAlgorithm { get; set; }

        [JsonProperty("dot11DefaultCipherAlgorithm")]
        public uint Dot11DefaultCipherAlgorithm { get; set; }

        [JsonProperty("uNumberOfBssids")]
        public uint UNumberOfBssids { get; set; }

        [JsonProperty("dwFlags")]
        public uint DwFlags { get; set; }

        /// <summary>
        /// This key is left out of the JSON when the value is null. That happens for networks with
        /// an empty SSID or when the per-network BSS query fails. Entries are ordered by RSSI,
        /// strongest first.
        /// </summary>
        [JsonProperty("bssEntries", NullValueHandling = NullValueHandling.Ignore)]
        public List<WlanBssEntry> BssEntries { get; set; }
    }
}

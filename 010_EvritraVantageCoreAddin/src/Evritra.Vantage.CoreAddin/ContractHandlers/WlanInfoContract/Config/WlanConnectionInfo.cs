/*
 * Holds the current connection of one interface, merging the native association and security
 * attributes into one flat object. The object keeps its default values when the native query
 * reports an unexpected value type.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.WlanInfoContract.Config
{
    public class WlanConnectionInfo
    {
        [JsonProperty("strProfileName")]
        public string StrProfileName { get; set; }

        [JsonProperty("ssid")]
        public string Ssid { get; set; }

        [JsonProperty("bSecurityEnabled")]
        public bool BSecurityEnabled { get; set; }

        [JsonProperty("bOneXEnabled")]
        public bool BOneXEnabled { get; set; }

        [JsonProperty("dot11AuthAlgorithm")]
        public uint Dot11AuthAlgorithm { get; set; }

        [JsonProperty("dot11CipherAlgorithm")]
        public uint Dot11CipherAlgorithm { get; set; }

        [JsonProperty("dot11BssType")]
        public byte Dot11BssType { get; set; }

        /// <summary>
        /// BSSID of the associated access point, formatted the same way as the MAC in WlanBssEntry.
        /// </summary>
        [JsonProperty("ucDot11MacAddress")]
        public string UcDot11MacAddress { get; set; }

        [JsonProperty("dot11BssPhyType")]
        public uint Dot11BssPhyType { get; set; }

        [JsonProperty("uDot11PhyIndex")]
        public uint UDot11PhyIndex { get; set; }

        [JsonProperty("wlanSignalQuality")]
        public uint WlanSignalQuality { get; set; }

        [JsonProperty("ulRxRate")]
        public uint UlRxRate { get; set; }

        /// <summary>
        /// The C# name drops the prefix, but the JSON key stays ulTxRate so that it pairs with
        /// ulRxRate.
        /// </summary>
        [JsonProperty("ulTxRate")]
        public uint TxRate { get; set; }
    }
}

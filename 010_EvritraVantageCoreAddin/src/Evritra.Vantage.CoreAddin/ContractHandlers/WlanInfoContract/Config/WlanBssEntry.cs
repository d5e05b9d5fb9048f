/*
 * Describes one BSS seen by an interface, copied from the native BSS entry with enums kept as raw
 * numbers.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.WlanInfoContract.Config
{
    public class WlanBssEntry
    {
        [JsonProperty("uPhyId")]
        public ulong UPhyId { get; set; }

        /// <summary>
        /// Hyphen-separated hex bytes as produced by BitConverter.ToString, for example
        /// 00-1A-2B-3C-4D-5E.
        /// </summary>
        [JsonProperty("ucDot11MacAddress")]
        public string UcDot11MacAddress { get; set; }

        [JsonProperty("dot11BssType")]
        public byte Dot11BssType { get; set; }

        [JsonProperty("dot11BssPhyType")]
        public uint Dot11BssPhyType { get; set; }

        [JsonProperty("lRssi")]
        public int LRssi { get; set; }

        [JsonProperty("uLinkQuality")]
        public uint ULinkQuality { get; set; }

        [JsonProperty("bInRegDomain")]
        public bool BInRegDomain { get; set; }

        [JsonProperty("usBeaconPeriod")]
        public ushort UsBeaconPeriod { get; set; }

        [JsonProperty("ullTimestamp")]
        public ulong UllTimestamp { get; set; }

        [JsonProperty("ullHostTimestamp")]
        public ulong UllHostTimestamp { get; set; }

        [JsonProperty("usCapabilityInformation")]
        public ushort UsCapabilityInformation { get; set; }

        [JsonProperty("ulChCenterFrequency")]
        public uint UlChCenterFrequency { get; set; }

        /// <summary>
        /// Only the first uRateSetLength rates of the native fixed-size array are kept, so the
        /// length varies per entry.
        /// </summary>
        [JsonProperty("wlanRateSet")]
        public ushort[] WlanRateSet { get; set; }

        /// <summary>
        /// Raw information-element bytes copied out of the native buffer; Json.NET writes a byte
        /// array as a Base64 string.
        /// </summary>
        [JsonProperty("informationElements")]
        public byte[] InformationElements { get; set; }
    }
}

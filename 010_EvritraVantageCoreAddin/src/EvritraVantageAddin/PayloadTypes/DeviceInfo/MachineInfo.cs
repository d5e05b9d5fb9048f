/*
 * Aggregates the BIOS, CPU, OS, device spec and memory shapes into one nested JSON object; each
 * nested part serializes under its own key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class MachineInfo
    {
        /// <summary>
        /// Defaults to false when the key is absent from the payload.
        /// </summary>
        [JsonProperty("isGaming")]
        public bool IsGaming { get; set; }
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
        [JsonProperty("bios")]
        public BiosInfo Bios { get; set; }
        [JsonProperty("cpu")]
        public CpuInfo Cpu { get; set; }
        [JsonProperty("os")]
        public OperatingSystemInfo Os { get; set; }
        [JsonProperty("deviceSpec")]
        public DeviceSpecInfo DeviceSpec { get; set; }
        /// <summary>
        /// Serialized under the key "memorys", exactly as spelled, so consumers must read that key;
        /// the C# property name is not used in JSON.
        /// </summary>
        [JsonProperty("memorys")]
        public IList<MemoryInfo> Memories { get; set; }

        public static MachineInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<MachineInfo>(jsonPayload);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}

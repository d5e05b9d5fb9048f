/*
 * Wraps a list of PhysicalDisk entries as one JSON object and converts it with Newtonsoft.Json.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class DiskInfo
    {
        /// <summary>
        /// Null when the "disks" key is absent; an empty JSON array gives an empty list.
        /// </summary>
        [JsonProperty("disks")]
        public IList<PhysicalDisk> Disks { get; set; }

        public static DiskInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<DiskInfo>(jsonPayload);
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

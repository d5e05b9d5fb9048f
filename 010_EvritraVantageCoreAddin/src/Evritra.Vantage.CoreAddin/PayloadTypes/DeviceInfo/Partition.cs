/*
 * JSON shape for one disk partition with its size and free space in bytes, read and written
 * through Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class Partition
    {
        [JsonProperty("driveLetter")]
        public string DriveLetter
        {
            get;
            set;
        }
        
        [JsonProperty("sizeInBytes")]
        public long SizeInBytes
        {
            get;
            set;
        }
        
        /// <summary>
        /// The key is exactly "avaliableSize"; renaming it changes the wire format shared with
        /// producers and readers.
        /// </summary>
        [JsonProperty("avaliableSize")]
        public long AvaliableSize
        {
            get;
            set;
        }

        public static Partition FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<Partition>(jsonPayload);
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

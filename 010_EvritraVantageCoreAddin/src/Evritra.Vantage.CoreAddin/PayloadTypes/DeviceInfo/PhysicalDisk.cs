/*
 * JSON shape for one physical disk with its identity, type, byte sizes and nested partitions; the
 * partitions serialize as an array of Partition objects inside the same payload.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class PhysicalDisk
    {
        [JsonProperty("manufacturer")]
        public string Manufacturer
        {
            get;
            set;
        }
        
        [JsonProperty("model")]
        public string Model
        {
            get;
            set;
        }
        
        /// <summary>
        /// The key is all lower case, "serialnumber", unlike the camelCase keys around it.
        /// </summary>
        [JsonProperty("serialnumber")]
        public string Serialnumber
        {
            get;
            set;
        }
        
        [JsonProperty("busType")]
        public string BusType
        {
            get;
            set;
        }
        
        [JsonProperty("driveType")]
        public string DriveType
        {
            get;
            set;
        }
        
        [JsonProperty("diskType")]
        public string DiskType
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
        /// Uses the same "avaliableSize" key as Partition.
        /// </summary>
        [JsonProperty("avaliableSize")]
        public long AvaliableSize
        {
            get;
            set;
        }
        
        /// <summary>
        /// Left null when not set, which serializes as "partitions": null, and a payload without
        /// the key deserializes back to null.
        /// </summary>
        [JsonProperty("partitions")]
        public IList<Partition> Partitions
        {
            get;
            set;
        }

        public static PhysicalDisk FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<PhysicalDisk>(jsonPayload);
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

/*
 * Defines two JSON payload shapes for device metrics, which Newtonsoft.Json maps to and from
 * camelCase keys. Each numeric setter rounds to two decimals, so a value is trimmed whether it is
 * assigned in code or read by FromJson. ToJson and ToString serialize the whole object, with null
 * members written as null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class SystemMetrics
    {
        /// <summary>
        /// Backing fields only ever hold values the setters have already rounded.
        /// </summary>
        private double _cpuLoad;
        private double _cpuGhz;

        [JsonProperty("networks")]
        public IList<NetworkInfo> Networks
        {
            get;
            set;
        }

        [JsonProperty("memoryUsage")]
        public MemoryUsageInfo MemoryUsage
        {
            get;
            set;
        }

        [JsonProperty("cpuLoad")]
        public double CpuLoad
        {
            get => _cpuLoad;
            // Math.Round rounds a midpoint to even by default, so 0.125 becomes 0.12 and 3.14159
            // becomes 3.14.
            set => _cpuLoad = Math.Round(value, 2);
        }

        [JsonProperty("cpuGhz")]
        public double CpuGhz
        {
            get => _cpuGhz;
            set => _cpuGhz = Math.Round(value, 2);
        }

        [JsonProperty("gpu")]
        public Gpu Gpu
        {
            get;
            set;
        }

        /// <summary>
        /// Json.NET fills properties through their setters, so numbers come back rounded; keys
        /// missing from the payload leave lists and objects null and numbers zero.
        /// </summary>
        public static SystemMetrics FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<SystemMetrics>(jsonPayload);
        }

        public override string ToString()
        {
            // Gives the same text as ToJson, so logging an instance prints its wire form.
            return JsonConvert.SerializeObject(this);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Reports network speed per adapter and GPU utilization as a single number rather than a Gpu
    /// object.
    /// </summary>
    [JsonObject]
    public sealed class SystemPerformanceMetrics
    {
        private double _cpuLoad;
        private double _cpuGhz;
        private double _gpuUtilization;

        [JsonProperty("networkSpeed")]
        public IList<NetworkAdapterInfo> NetworkSpeed
        {
            get;
            set;
        }

        [JsonProperty("memoryUsage")]
        public MemoryUsageInfo MemoryUsage
        {
            get;
            set;
        }

        [JsonProperty("cpuLoad")]
        public double CpuLoad
        {
            get => _cpuLoad;
            set => _cpuLoad = Math.Round(value, 2);
        }

        [JsonProperty("cpuGhz")]
        public double CpuGhz
        {
            get => _cpuGhz;
            set => _cpuGhz = Math.Round(value, 2);
        }

        [JsonProperty("gpuUtilization")]
        public double GpuUtilization
        {
            get => _gpuUtilization;
            set => _gpuUtilization = Math.Round(value, 2);
        }

        public static SystemPerformanceMetrics FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<SystemPerformanceMetrics>(jsonPayload);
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

/*
 * Reports GPU utilization from the GPU Engine counter. It adds up the percentages of instances
 * that share a luid_ suffix and returns the largest total, capped at 100. The constructor takes a
 * first sample to serve as the earlier reading for this counter. It also lists the DXGI adapters,
 * so a caller can pick one with PickByPriority and pass it to Update to restrict results to that
 * adapter's LUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharpDX.DXGI;
using Vanara.PInvoke;
using static Vanara.PInvoke.Pdh;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.Monitor
{
    internal class GpuMonitor : CollectionMonitor
    {
        private readonly List<GpuInfo> _gpus = new List<GpuInfo>();

        private readonly SafePDH_HCOUNTER _counter;

        public GpuMonitor()
        {
            PdhAddEnglishCounter(Query, "\\GPU Engine(*)\\Utilization Percentage", IntPtr.Zero, out _counter);
            PdhCollectQueryData(Query);
            using var factory = new Factory1();
            foreach (var adapter in factory.Adapters1)
                _gpus.Add(new GpuInfo(adapter.Description1.Description, adapter.Description1.Luid));
        }

        public double Update(GpuInfo gpu = null)
        {
            PdhCollectQueryData(Query);

            var dictionary = SampleSkipZero(_counter);
            var dictionaryFinal = new Dictionary<string, double>();
            foreach (var pair in dictionary)
            {
                // The key keeps only the part of the instance name from luid_ onward, so instances
                // with the same remainder add together; for example, 30 and 45 on one key give 75.
                var key = pair.Key.Substring(pair.Key.IndexOf("luid_", StringComparison.Ordinal));
                if (gpu != null && !key.Contains(gpu.LocalId.ToString()))
                    continue;
                if (!dictionaryFinal.ContainsKey(key)) dictionaryFinal[key] = 0;
                dictionaryFinal[key] += dictionary[pair.Key];
            }

            if (!dictionaryFinal.Any()) return 0;
            var max = dictionaryFinal.Values.Max();
            return max > 100 ? 100 : max;
        }

        public GpuInfo PickByPriority()
        {
            // OrderBy is stable, so adapters with equal Priority keep their DXGI enumeration
            // order.
            return _gpus.OrderBy(g => g.Priority).First();
        }

        public override void Dispose()
        {
            _counter?.Dispose();
            base.Dispose();
        }
    }
}

/*
 * Wraps one PDH counter path in its own query. The constructor collects once, so the first
 * NextValue call has a prior sample; each NextValue then collects again and formats the result as
 * a double.
 */
using System;
using Vanara.PInvoke;
using static Vanara.PInvoke.Pdh;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.Monitor
{
    public sealed class PdhPerformanceCounter : IDisposable
    {
        private readonly SafePDH_HQUERY _query;
        private readonly SafePDH_HCOUNTER _counter;

        public PdhPerformanceCounter(string counter)
        {
            PdhOpenQuery(null, IntPtr.Zero, out _query);
            PdhAddEnglishCounter(_query, counter, IntPtr.Zero, out _counter);
            PdhCollectQueryData(_query);
        }

        public double NextValue()
        {
            PdhCollectQueryData(_query);
            PdhGetFormattedCounterValue(_counter, PDH_FMT.PDH_FMT_DOUBLE, out _, out var udblValue);
            return udblValue.doubleValue;
        }

        public void Dispose()
        {
            _query.Dispose();
            _counter.Dispose();
        }
    }
}

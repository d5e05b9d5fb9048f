// Stand-in for Vanara.PInvoke.Pdh (package Vanara.PInvoke.Pdh, not served): Windows performance counters. The counters
// that the performance monitors add are computed, at each PdhCollectQueryData of their query, from what the machine shows:
//   \Processor Information(_Total)\% Processor Utility: the busy share of all processors' clock ticks (/proc/stat)
//     since the query's last collection;
//   \GPU Engine(*)\Utilization Percentage: one 3D engine per display adapter (/sys/class/drm cardN), its instance named
//     by the LUID that the DXGI stand-in (stubs/Win32) gives the adapter (card number + 1), busy as the card's
//     gpu_busy_percent says, else 0.
// Any other path names no object here (PDH_CSTATUS_NO_OBJECT).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Vanara.PInvoke
{
    public static class Pdh
    {
        private const string ProcessorUtility = @"\Processor Information(_Total)\% Processor Utility";
        private const string GpuEngineUtilization = @"\GPU Engine(*)\Utilization Percentage";
        private static readonly Dictionary<IntPtr, Counter> Counters = new Dictionary<IntPtr, Counter>();
        private static int _lastHandle;

        public enum PDH_FMT : uint
        {
            PDH_FMT_DOUBLE = 0x00000200
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct PDH_FMT_COUNTERVALUE
        {
            [FieldOffset(0)] public uint CStatus;
            [FieldOffset(8)] public double doubleValue;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PDH_FMT_COUNTERVALUE_ITEM
        {
            public string szName;
            public PDH_FMT_COUNTERVALUE FmtValue;
        }

        public struct PDH_HQUERY
        {
            private readonly IntPtr _handle;

            public PDH_HQUERY(IntPtr handle) => _handle = handle;
        }

        public class SafePDH_HQUERY : SafeHandle
        {
            public SafePDH_HQUERY(IntPtr handle) : base(IntPtr.Zero, true) => SetHandle(handle);

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle() => true;
        }

        public class SafePDH_HCOUNTER : SafeHandle
        {
            public SafePDH_HCOUNTER() : base(IntPtr.Zero, true)
            {
            }

            internal SafePDH_HCOUNTER(IntPtr handle) : this() => SetHandle(handle);

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle()
            {
                lock (Counters)
                    Counters.Remove(handle);
                return true;
            }
        }

        // A counter of a query: its instances' values at the last collection (null before it has any).
        private sealed class Counter
        {
            public IntPtr Query;
            public bool Gpu;
            public long[] Ticks;
            public Dictionary<string, double> Values;

            public void Collect()
            {
                if (Gpu)
                {
                    Values = GpuEngines();
                    return;
                }
                var fields = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1).Take(8).Select(long.Parse).ToArray();
                var ticks = new[] { fields.Sum() - fields[3] - fields[4], fields.Sum() }; // busy (all but idle, iowait), all
                if (Ticks != null && ticks[1] > Ticks[1])
                    Values = new Dictionary<string, double> { ["_Total"] = 100.0 * (ticks[0] - Ticks[0]) / (ticks[1] - Ticks[1]) };
                Ticks = ticks;
            }

            private static Dictionary<string, double> GpuEngines()
            {
                var cards = Directory.Exists("/sys/class/drm") ? Directory.GetDirectories("/sys/class/drm", "card*") : new string[0];
                return cards.Where(card => Regex.IsMatch(Path.GetFileName(card), @"^card\d+$") &&
                                           File.Exists(Path.Combine(card, "device/vendor")) && File.Exists(Path.Combine(card, "device/device")))
                    .ToDictionary(card => $"luid_0x00000000_0x{int.Parse(Path.GetFileName(card).Substring(4)) + 1:X8}_phys_0_eng_0_engtype_3D",
                        card => File.Exists(Path.Combine(card, "device/gpu_busy_percent"))
                            ? double.Parse(File.ReadAllText(Path.Combine(card, "device/gpu_busy_percent")))
                            : 0);
            }
        }

        public static Win32Error PdhOpenQuery(string szDataSource, IntPtr dwUserData, out SafePDH_HQUERY phQuery)
        {
            phQuery = new SafePDH_HQUERY((IntPtr)Interlocked.Increment(ref _lastHandle));
            return Win32Error.ERROR_SUCCESS;
        }

        public static Win32Error PdhCloseQuery(PDH_HQUERY hQuery) => Win32Error.ERROR_SUCCESS;

        public static Win32Error PdhAddEnglishCounter(SafePDH_HQUERY hQuery, string szFullCounterPath, IntPtr dwUserData, out SafePDH_HCOUNTER phCounter)
        {
            var gpu = string.Equals(szFullCounterPath, GpuEngineUtilization, StringComparison.OrdinalIgnoreCase);
            phCounter = new SafePDH_HCOUNTER();
            if (!gpu && !string.Equals(szFullCounterPath, ProcessorUtility, StringComparison.OrdinalIgnoreCase))
                return Win32Error.PDH_CSTATUS_NO_OBJECT;
            if (hQuery == null || hQuery.IsInvalid)
                return Win32Error.PDH_INVALID_HANDLE;
            var handle = (IntPtr)Interlocked.Increment(ref _lastHandle);
            lock (Counters)
                Counters[handle] = new Counter { Query = hQuery.DangerousGetHandle(), Gpu = gpu };
            phCounter = new SafePDH_HCOUNTER(handle);
            return Win32Error.ERROR_SUCCESS;
        }

        public static Win32Error PdhCollectQueryData(SafePDH_HQUERY hQuery)
        {
            if (hQuery == null || hQuery.IsInvalid)
                return Win32Error.PDH_INVALID_HANDLE;
            lock (Counters)
            {
                var counters = Counters.Values.Where(counter => counter.Query == hQuery.DangerousGetHandle()).ToList();
                counters.ForEach(counter => counter.Collect());
                return counters.Any() ? Win32Error.ERROR_SUCCESS : Win32Error.PDH_NO_DATA;
            }
        }

        public static Win32Error PdhGetFormattedCounterValue(SafePDH_HCOUNTER hCounter, PDH_FMT dwFormat, out uint lpdwType, out PDH_FMT_COUNTERVALUE pValue)
        {
            var counter = Find(hCounter);
            var values = counter?.Values;
            lpdwType = 0;
            pValue = values?.Count == 1
                ? new PDH_FMT_COUNTERVALUE { CStatus = Win32Error.PDH_CSTATUS_VALID_DATA, doubleValue = values.Values.Single() }
                : new PDH_FMT_COUNTERVALUE { CStatus = Win32Error.PDH_CSTATUS_INVALID_DATA };
            return counter == null ? Win32Error.PDH_INVALID_HANDLE : values?.Count == 1 ? Win32Error.ERROR_SUCCESS : Win32Error.PDH_INVALID_DATA;
        }

        // The items, then their names (UTF-16), in the caller's buffer, as PDH lays them out.
        public static Win32Error PdhGetFormattedCounterArray(SafePDH_HCOUNTER hCounter, PDH_FMT dwFormat, ref uint lpdwBufferSize, out uint lpdwItemCount, IntPtr ItemBuffer)
        {
            var counter = Find(hCounter);
            var values = counter?.Values ?? new Dictionary<string, double>();
            var itemSize = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM>();
            var size = (uint)(values.Count * itemSize + values.Keys.Sum(name => (name.Length + 1) * 2));
            lpdwItemCount = (uint)values.Count;
            if (counter == null)
                return Win32Error.PDH_INVALID_HANDLE;
            if (ItemBuffer == IntPtr.Zero || lpdwBufferSize < size)
            {
                lpdwBufferSize = size;
                return Win32Error.PDH_MORE_DATA;
            }
            IntPtr item = ItemBuffer, text = ItemBuffer + values.Count * itemSize;
            foreach (var pair in values)
            {
                Marshal.WriteIntPtr(item, text);
                Marshal.Copy((pair.Key + "\0").ToCharArray(), 0, text, pair.Key.Length + 1);
                Marshal.StructureToPtr(new PDH_FMT_COUNTERVALUE { CStatus = Win32Error.PDH_CSTATUS_VALID_DATA, doubleValue = pair.Value },
                    item + Marshal.OffsetOf<PDH_FMT_COUNTERVALUE_ITEM>(nameof(PDH_FMT_COUNTERVALUE_ITEM.FmtValue)).ToInt32(), false);
                item += itemSize;
                text += (pair.Key.Length + 1) * 2;
            }
            lpdwBufferSize = size;
            return Win32Error.ERROR_SUCCESS;
        }

        private static Counter Find(SafePDH_HCOUNTER hCounter)
        {
            lock (Counters)
                return hCounter != null && Counters.TryGetValue(hCounter.DangerousGetHandle(), out var counter) ? counter : null;
        }
    }
}

// Stand-in for Vanara.PInvoke.Pdh (package Vanara.PInvoke.Pdh, not served): Windows performance counters. This machine
// has no performance-counter provider: a query opens, but no counter path names an object here, so a counter
// cannot be added (PDH_CSTATUS_NO_OBJECT) and reading one gives no data (PDH_INVALID_HANDLE).
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Vanara.PInvoke
{
    public static class Pdh
    {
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

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle() => true;
        }

        public static Win32Error PdhOpenQuery(string szDataSource, IntPtr dwUserData, out SafePDH_HQUERY phQuery)
        {
            phQuery = new SafePDH_HQUERY((IntPtr)Interlocked.Increment(ref _lastHandle));
            return Win32Error.ERROR_SUCCESS;
        }

        public static Win32Error PdhCloseQuery(PDH_HQUERY hQuery) => Win32Error.ERROR_SUCCESS;

        public static Win32Error PdhAddEnglishCounter(SafePDH_HQUERY hQuery, string szFullCounterPath, IntPtr dwUserData, out SafePDH_HCOUNTER phCounter)
        {
            phCounter = new SafePDH_HCOUNTER();
            return Win32Error.PDH_CSTATUS_NO_OBJECT;
        }

        public static Win32Error PdhCollectQueryData(SafePDH_HQUERY hQuery) =>
            hQuery == null || hQuery.IsInvalid ? Win32Error.PDH_INVALID_HANDLE : Win32Error.PDH_NO_DATA;

        public static Win32Error PdhGetFormattedCounterValue(SafePDH_HCOUNTER hCounter, PDH_FMT dwFormat, out uint lpdwType, out PDH_FMT_COUNTERVALUE pValue)
        {
            lpdwType = 0;
            pValue = new PDH_FMT_COUNTERVALUE { CStatus = Win32Error.PDH_CSTATUS_NO_OBJECT };
            return Win32Error.PDH_INVALID_HANDLE;
        }

        public static Win32Error PdhGetFormattedCounterArray(SafePDH_HCOUNTER hCounter, PDH_FMT dwFormat, ref uint lpdwBufferSize, out uint lpdwItemCount, IntPtr ItemBuffer)
        {
            lpdwBufferSize = 0;
            lpdwItemCount = 0;
            return Win32Error.PDH_INVALID_HANDLE;
        }
    }
}

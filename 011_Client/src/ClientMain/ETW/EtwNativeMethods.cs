using System;
using System.Runtime.InteropServices;

namespace Tvsu.ETW
{
    /// <summary>
    /// The event tracing (ETW) provider functions of advapi32 (evntprov.h) that ETWLib writes its events with.
    /// </summary>
    internal static class EtwNativeMethods
    {
        internal delegate void EtwEnableCallback(ref Guid sourceId, uint isEnabled, byte level, ulong matchAnyKeywords, ulong matchAllKeywords, ref EventFilterDescriptor filterData, IntPtr callbackContext);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int EventRegister(ref Guid providerId, EtwEnableCallback enableCallback, IntPtr callbackContext, out ulong regHandle);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint EventUnregister(ulong regHandle);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int EventWrite(ulong regHandle, ref EventDescriptor eventDescriptor, uint userDataCount, IntPtr userData);
    }

    /// <summary>
    /// EVENT_DATA_DESCRIPTOR: one item of an event's payload
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct EventDataDescriptor
    {
        public ulong DataPointer;
        public uint Size;
        public uint Reserved;
    }

    /// <summary>
    /// EVENT_FILTER_DESCRIPTOR: the filter data a session hands the enable callback
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct EventFilterDescriptor
    {
        public ulong Ptr;
        public uint Size;
        public uint Type;
    }
}

// Stand-in for Vanara.PInvoke.SetupAPI (package Vanara.PInvoke.SetupAPI, not served): the Windows device-installation
// API's device lists. No Windows device class has members here: every device list is empty.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class SetupAPI
    {
        public static readonly Guid GUID_DEVCLASS_USB = new Guid("36fc9e60-c465-11cf-8056-444553540000");
        public static readonly Guid GUID_DEVCLASS_BLUETOOTH = new Guid("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");

        [Flags]
        public enum DIGCF : uint
        {
            DIGCF_PRESENT = 0x2
        }

        public enum SPDRP : uint
        {
            SPDRP_CONTAINERID = 0x24
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        /// <summary>A device information set: the devices of one class.</summary>
        public class SafeHDEVINFO : SafeHandle
        {
            public SafeHDEVINFO() : base(IntPtr.Zero, true)
            {
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle() => true;
        }

        public static SafeHDEVINFO SetupDiGetClassDevs(Guid ClassGuid, string Enumerator, HWND hwndParent, DIGCF Flags) => new SafeHDEVINFO();

        public static bool SetupDiDestroyDeviceInfoList(SafeHDEVINFO DeviceInfoSet)
        {
            DeviceInfoSet?.Dispose();
            return true;
        }

        public static bool SetupDiEnumDeviceInfo(SafeHDEVINFO DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData) => false;

        public static bool SetupDiGetDeviceRegistryProperty(SafeHDEVINFO DeviceInfoSet, in SP_DEVINFO_DATA DeviceInfoData, SPDRP Property,
            out REG_VALUE_TYPE PropertyRegDataType, IntPtr PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize)
        {
            PropertyRegDataType = REG_VALUE_TYPE.REG_NONE;
            RequiredSize = 0;
            return false;
        }
    }
}

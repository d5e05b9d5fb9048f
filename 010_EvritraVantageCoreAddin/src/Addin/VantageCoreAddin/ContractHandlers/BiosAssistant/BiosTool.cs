/*
 * Reads BIOS capability data stored in UEFI firmware variables through kernel32 calls. Each public
 * reader allocates an unmanaged buffer sized to a packed structure, lets GetDataFromUefi fill it,
 * and marshals it back into a managed value; the buffer is freed when the using block ends.
 * GetDataFromUefi returns 0 on machines found to be non-UEFI when the type is initialized. On UEFI
 * machines it enables the system-environment privilege around the firmware call. Failures are
 * logged and become a default structure or a null version rather than an exception.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Evritra.VantageService.Utilities;
using static Evritra.VantageService.Utilities.ProcessUtil.ProcPrivilegeHelper;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.BiosAssistant
{
    public class BiosTool
    {
        /// <summary>
        /// Holds the P/Invoke declarations, plus the layouts and flag values that must match the
        /// firmware data byte for byte.
        /// </summary>
        public class NativeMethods
        {
            [DllImport("kernel32.dll")]
            public static extern bool GetFirmwareType(ref FirmwareType firmwareType);

            [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern uint GetFirmwareEnvironmentVariableExW([MarshalAs(UnmanagedType.LPWStr)] string lpName,
                                                                        [MarshalAs(UnmanagedType.LPWStr)] string lpGuid,
                                                                        IntPtr pBuffer, int nSize,
                                                                        IntPtr pdwAttributes);

            #region Constants

            public const uint NonVolatile = 0x00000001;
            public const uint BootServiceAccess = 0x00000002;
            public const uint RuntimeAccess = 0x00000004;

            #endregion Constants

            #region Structures

            /// <summary>
            /// Pack = 1 and the default ANSI string marshaling give a 56-byte layout with no
            /// padding: 1 (bool as U1) + 2 + 1 (byte enum) + 4 + 8 + 16 + 16 + 8.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct EvritraBiosSyncInfo
            {
                [MarshalAs(UnmanagedType.U1)]
                public bool IsSupport;
                public ushort Version;
                public BiosFeatureFlags FeatureFlags;
                public uint BiosSyncAppFlag;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
                public string ACPITableVersion;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
                public string AMDPSPVersion;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
                public string IntelManagementEngineVersion;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
                public string UEFISpecificationVersion;
            }

            /// <summary>
            /// Packed to 40 bytes: a 4-byte version, 32 checksum bytes and 4 reserved bytes.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
            public struct EvritraPostLogoInfo
            {
                public uint Version;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] Checksum;
                public uint Reserved;
            }

            #endregion Structures

            #region Enums

            /// <summary>
            /// The enum is backed by a byte so it occupies one byte inside EvritraBiosSyncInfo.
            /// Only the low three bits are read as features.
            /// </summary>
            [Flags]
            public enum BiosFeatureFlags : byte
            {
                BiosSetupUtility    = 1,
                SecureWipe          = 1 << 1,
                StartupInterruptMenu = 1 << 2,
                Reserved1           = 1 << 3,
                Reserved2           = 1 << 4,
                Reserved3           = 1 << 5,
                Reserved4           = 1 << 6,
            }

            // the public value is defined is Win32API 'FIRMWARE_TYPE'. Do not change this value.
            public enum FirmwareType
            {
                Unknown = 0,
                Bios = 1,
                UEFI = 2,
                Max = 3,
            }

            #endregion Enums
        }

        /// <summary>
        /// Evaluated once when the type is first initialized, so later reads reuse this answer
        /// instead of querying the firmware type again.
        /// </summary>
        private static readonly bool IsUefi = IsFirmwareTypeUefi();

        public static NativeMethods.EvritraBiosSyncInfo GetBiosSyncInfo()
        {
            const string vcmGuid = "{FF424B14-BF81-48BE-D0F5-D4DCB813B93B}"; //LBSAVAR guid
            const string vcmName = "LBSAVAR"; //Evritra BIOS Sync Available Variable

            LogUtil.Logger.Info("call GetSupportFunction");

            try
            {
                // The buffer is sized from the marshaled layout, and the same size is passed to
                // the firmware call as its limit.
                var size = Marshal.SizeOf<NativeMethods.EvritraBiosSyncInfo>();
                var pBuffer = Marshal.AllocHGlobal(size);
                // The DisposeAction frees the buffer on every exit from the block, including the
                // early return and exceptions.
                using (new DisposeAction(() => Marshal.FreeHGlobal(pBuffer)))
                {
                    // A nonzero result is the byte count the firmware wrote. Zero, which includes
                    // the non-UEFI case, falls through to the default structure below.
                    if (GetDataFromUefi(vcmName, vcmGuid, pBuffer, size) != 0)
                    {
                        return Marshal.PtrToStructure<NativeMethods.EvritraBiosSyncInfo>(pBuffer);
                    }
                }
            }
            catch (Exception e)
            {
                // the exception may be thrown if the BIOS not support this feature.
                LogUtil.Logger.Error($"LBSAVAR get support function failed, exception: {e.Message}");
            }

            // If cannot get the value, then assume that the system is BIOS or old-version BIOS. so don't display BIOS Assistant feature.
            return new NativeMethods.EvritraBiosSyncInfo
            {
                IsSupport = false,
                Version = 0,
                FeatureFlags = 0,
                BiosSyncAppFlag = 0,
                ACPITableVersion = null,
                AMDPSPVersion = null,
                IntelManagementEngineVersion = null,
                UEFISpecificationVersion = null,
            };
        }

        /// <summary>
        /// Returns the Logo DIY version stored in firmware, or null when the variable cannot be
        /// read or an exception occurs.
        /// </summary>
        public static Version GetLogoDiyVersion()
        {
            const string vcmGuid = "{871455D1-5576-4FB8-9865-AF0824463C9F}"; //LBLDVC guid
            const string vcmName = "LBLDVC"; //Evritra BIOS Logo DIY Version Capability

            LogUtil.Logger.Info("call GetLogoDIYVersion");

            try
            {
                var size = Marshal.SizeOf<NativeMethods.EvritraPostLogoInfo>();
                var pBuffer = Marshal.AllocHGlobal(size);
                using (new DisposeAction(() => Marshal.FreeHGlobal(pBuffer)))
                {
                    if (GetDataFromUefi(vcmName, vcmGuid, pBuffer, size) != 0)
                    {
                        var data = Marshal.PtrToStructure<NativeMethods.EvritraPostLogoInfo>(pBuffer);
                        var value = data.Version;
                        // The 32-bit Version holds the major number in its high 16 bits and the
                        // minor number in its low 16 bits. For example, 0x00020003 gives 2 and 3,
                        // which is version 2.3.
                        uint version1 = (value & 0xFFFF0000) >> 16;
                        uint version2 = (value & 0x0000FFFF);

                        LogUtil.Logger.Info($"Logo DIY version: {version1}.{version2}");
                        return new Version((int)version1, (int)version2);
                    }
                }
            }
            catch (Exception e)
            {
                // the exception may be thrown if the BIOS not support this feature.
                LogUtil.Logger.Error($"LBLDVC read Logo VCM failed, exception: {e.Message}");
            }
            return null;
        }

        /// <summary>
        /// Fills pBuffer with the named variable under the given vendor GUID and returns the number
        /// of bytes written. It returns 0 on failure or when the firmware is not UEFI.
        /// </summary>
        private static uint GetDataFromUefi(string lpName, string lpGuid, IntPtr pBuffer, int nSize)
        {
            if (!IsUefi)
                return 0;
            // Reading firmware variables requires SeSystemEnvironmentPrivilege. It is enabled
            // here, and the DisposeAction disables it again when the block exits.
            SetProcessPrivilege("SeSystemEnvironmentPrivilege", true);
            using (new DisposeAction(() =>
            {
                SetProcessPrivilege("SeSystemEnvironmentPrivilege", false);
            }))
            {
                // The attribute value is placed in unmanaged memory because the API takes a
                // pointer for this argument and can write the variable's attributes there.
                uint attribute = NativeMethods.BootServiceAccess | NativeMethods.NonVolatile | NativeMethods.RuntimeAccess;
                var pAttribute = Marshal.AllocHGlobal(Marshal.SizeOf<uint>());
                Marshal.StructureToPtr(attribute, pAttribute, false);
                uint ret = NativeMethods.GetFirmwareEnvironmentVariableExW(lpName, lpGuid, pBuffer, nSize, pAttribute);
                if (ret == 0)
                {
                    // The error code is read straight after the call, which works because the
                    // import sets SetLastError.
                    var err = Marshal.GetLastWin32Error();
                    LogUtil.Logger.Error($"Failed to get Data from UEFI, error code: {err}");
                }
                Marshal.FreeHGlobal(pAttribute);
                return ret;
            }
        }

        private static bool IsFirmwareTypeUefi()
        {
            var firmwareType = NativeMethods.FirmwareType.Unknown;
            // If GetFirmwareType itself fails, the type is treated as Unknown. The machine then
            // counts as not UEFI, and every read returns 0.
            firmwareType = NativeMethods.GetFirmwareType(ref firmwareType) ? firmwareType : NativeMethods.FirmwareType.Unknown;
            if (firmwareType == NativeMethods.FirmwareType.UEFI)
                return true;
            LogUtil.Logger.Info("Not UEFI.");
            return false;
        }
    }
}

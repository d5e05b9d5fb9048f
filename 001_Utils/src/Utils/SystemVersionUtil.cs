/*
 * Reads the running OS version from ntdll's RtlGetVersion, which reports the real version whatever
 * the application manifest says. It then tells the startup code whether the build is 22621 or
 * later, the level at which App tries the formal Focus Assist query before its fallback.
 */
using System.Runtime.InteropServices;

namespace Utils
{
    internal class SystemVersionUtil
    {
        [DllImport("ntdll.dll")]
        public static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        public struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }

        public static bool IsFormalDNDAPISupported()
        {
            OSVERSIONINFOEX osInfo = new OSVERSIONINFOEX();
            // The size field must be filled in before the call, so that the function knows which
            // structure layout it has been given.
            osInfo.dwOSVersionInfoSize = Marshal.SizeOf(osInfo);
            RtlGetVersion(ref osInfo);

            // 10.0.22621.0 pre-release Windows 11 22H2
            // https://blogs.windows.com/windows-insider/2022/04/11/announcing-windows-11-insider-preview-build-22621-1105-22624-1105/
            if (osInfo.dwMajorVersion >= 10 && osInfo.dwMinorVersion >= 0 && osInfo.dwBuildNumber >= 22621) // for win11 22H2, FormalAPI is supported
            {
                // True for major version 10 or higher with build 22621 or later; for example
                // 10.0.22000 returns false.
                return true;
            }
            return false;
        }
    }
}

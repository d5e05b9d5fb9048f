/*
 * Wraps the Windows calls that turn WOW64 file-system redirection off and back on, and records the
 * outcome in a static flag that Wow64RegistryKey reads to decide whether to open the 64-bit
 * registry view. DisableRedirection stores the previous state in the shared Ptr field and
 * EnableRedirection hands it back, so they must be paired in that order; Windows applies this
 * redirection per thread. ConvertPathOnOS64 maps system32 and Program Files paths to their 32-bit
 * counterparts.
 */
using System;
using System.Runtime.InteropServices;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsu.Gur
{
    public class Wow64
    {
        private const string SYSTEM32 = "system32";

        private const string SYSWOW64 = "syswow64";

        private const string PROGRAMFILES = "program files";

        private const string PROGRAMFILESX86 = "program files (x86)";


        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern uint GetSystemWow64Directory([MarshalAs(UnmanagedType.LPTStr)] string path, uint size);

        private static bool isOldDescriptorOnOS64 = false;

        private static bool isWow64RedirectionEnabled = true;

        private static TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// Old redirection value written by DisableRedirection and consumed by EnableRedirection;
        /// being static and shared, a second disable call overwrites it.
        /// </summary>
        private static IntPtr Ptr = IntPtr.Zero;

        private static string cpuAddressWidth = null;

        public static bool IsOldDescriptorOnOS64
        {
            get
            {
                return Wow64.isOldDescriptorOnOS64;
            }

            set
            {
                Wow64.isOldDescriptorOnOS64 = value;
            }
        }

        public static bool IsWow64RedirectionEnabled
        {
            get
            {
                return Wow64.isWow64RedirectionEnabled;
            }

            set
            {
                Wow64.isWow64RedirectionEnabled = value;
            }
        }


        /// <summary>
        /// On 64-bit Windows the flag becomes false when disabling succeeds; on a 32-bit OS nothing
        /// changes.
        /// </summary>
        public static void DisableRedirection()
        {
            try
            {
                if (System.Environment.Is64BitOperatingSystem)
                {
                    Wow64.isWow64RedirectionEnabled = !Wow64DisableWow64FsRedirection(ref Ptr);
                }
            }
            catch (System.Exception e)
            {
                Wow64.logger.Logger.Log(Telrevex.Util.Log.Level.WARN, "Disable Wow64Redirection failed!", e);
            }
        }

        public static void EnableRedirection()
        {
            try
            {
                if (System.Environment.Is64BitOperatingSystem)
                {
                    // The flag takes the revert result, so a failed revert leaves it false.
                    Wow64.isWow64RedirectionEnabled = Wow64RevertWow64FsRedirection(Ptr);
                }
            }
            catch (System.Exception e)
            {
                Wow64.logger.Logger.Log(Telrevex.Util.Log.Level.WARN, "Disable Wow64Redirection failed!", e);
            }
        }

        /// <summary>
        /// Returns the lower-cased path with "system32" replaced by "syswow64" when it lies under
        /// the system folder, or "program files" replaced by "program files (x86)" when under
        /// Program Files and not yet converted; any other path yields an empty string.
        /// "C:\Windows\System32\x.dll" becomes "c:\windows\syswow64\x.dll".
        /// </summary>
        public static string ConvertPathOnOS64(string path)
        {
            path = path.ToLower();
            string convertedPath = "";
            string windowsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System).ToLower();
            string programFilesPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).ToLower();

            if (path.IndexOf(windowsPath) >= 0)
            {
                convertedPath = path.Replace(Wow64.SYSTEM32, Wow64.SYSWOW64);
            }
            //If "\\program files\\" is in the path then is a x64 application
            //we convert the path to install x86 application
            //If other "program files" is in the path the App has already bin converted
            else if (path.IndexOf(programFilesPath) >= 0)
            {
                convertedPath = path.IndexOf(Wow64.PROGRAMFILESX86) >= 0 ? path : path.Replace(Wow64.PROGRAMFILES, Wow64.PROGRAMFILESX86);
            }

            return convertedPath;
        }

        public static void Main()
        {
            string s = System.Console.ReadLine();

            Wow64.GetSystemWow64Directory(s, 500);
            System.Console.WriteLine(s);

            System.Console.ReadLine();
        }
    }
}

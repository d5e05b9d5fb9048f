using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace Telrevex.Util
{
    /// <summary>
    /// Facts about the machine the engine runs on: the files that failed their CRC check in this run,
    /// the repositories that failed, the Evritra apps installed and the account's rights.
    /// </summary>
    public class EnvironmentUtilities
    {
        private const string VANTAGE_FAMILY = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string VANTAGE_LE_FAMILY = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        private const string BAIYING_NAME = "联想百应";
        private const string APPX_APPLICATIONS = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications";
        private static readonly string[] UNINSTALL_KEYS = {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };

        /// <summary>
        /// Files whose CRC did not match: path -> { computed SHA-256, package name }
        /// </summary>
        private static readonly Dictionary<string, string[]> crcFailedFiles = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Repositories that could not be reached in this run, by location
        /// </summary>
        public static Hashtable FailedRepository = new Hashtable();

        public static void RecordCrcFailedFileInCache(string filePath)
        {
            RecordCrcFailedFileInCache(filePath, string.Empty, string.Empty);
        }

        /// <summary>
        /// Remembers a file that failed its CRC check; without a hash given, the hash of the file is taken
        /// </summary>
        public static void RecordCrcFailedFileInCache(string filePath, string computedCrc, string packageName)
        {
            if (string.IsNullOrEmpty(computedCrc) && File.Exists(filePath))
            {
                computedCrc = CrcGenerator.GetSHA256Hash(filePath);
            }
            lock (crcFailedFiles)
            {
                crcFailedFiles[filePath] = new string[] { computedCrc ?? string.Empty, packageName ?? string.Empty };
            }
        }

        public static bool IsCrcFailedFile(string filePath)
        {
            lock (crcFailedFiles)
            {
                return crcFailedFiles.ContainsKey(filePath);
            }
        }

        public static string GetFailedComputedCrc(string filePath)
        {
            return GetFailedEntry(filePath, 0);
        }

        public static string GetFailedCrcPackageName(string filePath)
        {
            return GetFailedEntry(filePath, 1);
        }

        public static void ClearCrcFailedFileCache()
        {
            lock (crcFailedFiles)
            {
                crcFailedFiles.Clear();
            }
        }

        private static string GetFailedEntry(string filePath, int index)
        {
            string[] entry;
            lock (crcFailedFiles)
            {
                return crcFailedFiles.TryGetValue(filePath, out entry) ? entry[index] : string.Empty;
            }
        }

        public static bool IsVantageInstalled()
        {
            return IsAppPackageInstalled(VANTAGE_FAMILY);
        }

        public static bool IsVantageLEInstalled()
        {
            return IsAppPackageInstalled(VANTAGE_LE_FAMILY);
        }

        public static bool IsBaiyingInstalled()
        {
            return BaiyingVersion() != null;
        }

        /// <summary>
        /// The version Baiying registered at its install, or null when it is not installed
        /// </summary>
        public static string BaiyingVersion()
        {
            foreach (string path in UNINSTALL_KEYS)
            {
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (uninstall == null)
                    {
                        continue;
                    }
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey program = uninstall.OpenSubKey(name))
                        {
                            if (program != null && BAIYING_NAME.Equals(program.GetValue("DisplayName") as string))
                            {
                                return program.GetValue("DisplayVersion") as string ?? string.Empty;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The app whose name the update runs show when no app asked for them
        /// </summary>
        public static string AutoUpdateCurrentAppName
        {
            get
            {
                if (IsVantageLEInstalled())
                {
                    return "Evritra Commercial Vantage";
                }
                if (IsVantageInstalled())
                {
                    return "Evritra Vantage";
                }
                return IsBaiyingInstalled() ? BAIYING_NAME : string.Empty;
            }
        }

        public static bool IsWindows2KorPrevious
        {
            get
            {
                OperatingSystem os = Environment.OSVersion;
                return os.Platform == PlatformID.Win32NT && os.Version < new Version(5, 1);
            }
        }

        public static bool IsAdministrator
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>
        /// True if an app package of the family (name_publisherId) is installed for all users
        /// </summary>
        private static bool IsAppPackageInstalled(string familyName)
        {
            int split = familyName.LastIndexOf('_');
            string name = familyName.Substring(0, split + 1);
            string publisher = familyName.Substring(split);
            using (RegistryKey applications = Registry.LocalMachine.OpenSubKey(APPX_APPLICATIONS))
            {
                if (applications != null)
                {
                    foreach (string package in applications.GetSubKeyNames())
                    {
                        if (package.StartsWith(name, StringComparison.OrdinalIgnoreCase) && package.EndsWith(publisher, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}

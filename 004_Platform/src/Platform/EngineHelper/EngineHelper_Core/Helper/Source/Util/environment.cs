/*
 * Holds process-wide settings: the install folder, snapshot count and comparison flag read from
 * the registry, and machine identity read from WMI. The first Instance call sets the process
 * current directory to the install folder, which relative file names elsewhere depend on.
 * Configuration is read once in the constructor, while vendor, model and serial are fetched lazily
 * on first use and cached.
 */
using System;
using System.Linq;
using System.Management;
using System.Reflection;
using System.IO;
using Microsoft.Win32;

namespace Source.Util
{
    /// <summary>
    /// Single instance created lazily by Instance without locking.
    /// </summary>
    public class GlobalSetting
    {
        /// <summary>
        /// Holds the EnableComparison flag and SnapshotCount read from one registry key.
        /// </summary>
        public class ConfigInfo
        {
            public bool comparison;
            public int snapcount;
            public ConfigInfo()
            {}
        }
        private static GlobalSetting envir;
        private string path;
        private ConfigInfo config;
        private Vpd vpd;
        private string[] parameters;
        /// <summary>
        /// CodeBase is a file URI, so GetDirectoryName yields "file:\C:\dir". Dropping 5 characters
        /// and leading backslashes leaves "C:\dir".
        /// </summary>
        private GlobalSetting()
        {
            path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            path = path.Substring(5).TrimStart('\\');
            // Changing the process directory here makes relative names such as metadata.xml and
            // level.xml resolve against the install folder.
            Directory.SetCurrentDirectory(path);
            config = GetConfigInfo();
        }
        public static GlobalSetting Instance()
        {
            if (envir == null)
            {
                envir = new GlobalSetting();
            }
            return envir;
        }
        public string GetFullPath(string name)
        {
            // Backslashes are turned into the platform separator before the name is combined with
            // the install folder.
            return Path.Combine(path, name.Replace('\\', Path.DirectorySeparatorChar));
        }
        public string GetVendor()
        {
            GetVpd();
            return vpd.vendor;
        }
        public string GetModel()
        {
            GetVpd();
            return vpd.model;
        }
        public string GetSerial()
        {
            GetVpd();
            return vpd.serial;
        }
        /// <summary>
        /// Fixed 17-character stamp: date, underscore, then hours, minutes, seconds and hundredths,
        /// used in scan and temp file names.
        /// </summary>
        public string GetTimestamp()
        {
            return DateTime.Now.ToString("yyyyMMdd_HHmmssff");
        }
        public int GetSnapCount()
        {
            return config.snapcount;
        }
        /// <summary>
        /// Stores a copy so later changes to the caller's array have no effect.
        /// </summary>
        public void SetParameter(string[] psm) 
        {
            string[] para = new string[psm.Length];
            for (int i = 0; i < para.Length; i++ )
            {
                para[i] = psm[i];
            }
            parameters = para;
        }
        /// <summary>
        /// Returns null when the key is missing, EnableComparison is not 0 or 1, SnapshotCount is
        /// absent, or a value is not an int (the cast throws). A SnapshotCount of zero or less
        /// becomes 3.
        /// </summary>
        private ConfigInfo ReadConfigInfo(RegistryKey root, string subKeyName)
        {
            RegistryKey key = root.OpenSubKey(subKeyName);
            if (key == null)
            {
                return null;
            }
            ConfigInfo config = new ConfigInfo();
            try
            {
                int comparison = (int)key.GetValue("EnableComparison", -1);
                if (comparison != 0 && comparison != 1)
                {
                    key.Close();
                    return null;
                }
                config.comparison = (comparison != 0);
                // int.MaxValue is the missing-value marker, so a stored int.MaxValue is also
                // treated as absent.
                int snapcount = (int)key.GetValue("SnapshotCount", int.MaxValue);
                if (snapcount == int.MaxValue)
                {
                    key.Close();
                    return null;
                }
                config.snapcount = (snapcount > 0) ? snapcount : 3;
            }
            catch (Exception)
            {
                key.Close();
                return null;
            }
            key.Close();
            return config;
        }
        /// <summary>
        /// Tries policy keys first (machine, then user), then the regular settings (machine, then
        /// user), then machine user defaults. The first complete key wins; otherwise comparison is
        /// on with 3 snapshots.
        /// </summary>
        private ConfigInfo GetConfigInfo()
        {
            ConfigInfo config;
            config = ReadConfigInfo(Registry.LocalMachine, @"Software\Policies\Evritra\ThinkVantage\Inventory Agent\1.0");
            if (config == null)
            {
                config = ReadConfigInfo(Registry.CurrentUser, @"Software\Policies\Evritra\ThinkVantage\Inventory Agent\1.0");
            }
            if (config == null)
            {
                config = ReadConfigInfo(Registry.LocalMachine, @"Software\Evritra\ThinkVantage\Inventory Agent\1.0");
            }
            if (config == null)
            {
                config = ReadConfigInfo(Registry.CurrentUser, @"Software\Evritra\ThinkVantage\Inventory Agent\1.0");
            }
            if (config == null)
            {
                config = ReadConfigInfo(Registry.LocalMachine, @"Software\Evritra\ThinkVantage\Inventory Agent\1.0\user defaults");
            }
            if (config == null)
            {
                config = new ConfigInfo();
                config.comparison = true;
                config.snapcount = 3;
            }
            return config;
        }
        /// <summary>
        /// Replaces the characters Windows forbids in file names with '_' because these values go
        /// into scan file names. Example: "A/B:C" becomes "A_B_C", and null becomes "".
        /// </summary>
        private string ReplaceIlc(string input)
        {
            if (input == null) return "";
            return input.Replace('\\', '_').Replace('/', '_').Replace(':', '_').Replace('*', '_').Replace('?', '_').Replace('"', '_').Replace('<', '_').Replace('>', '_').Replace('|', '_');
        }
        /// <summary>
        /// The cache is assigned before querying, so a failed query still leaves a cached object
        /// and later calls do not retry.
        /// </summary>
        private void GetVpd()
        {
            if (vpd != null)
                return;

            vpd = new Vpd();

            ManagementObjectSearcher _searcher_cs = new ManagementObjectSearcher("select Manufacturer, Model from Win32_ComputerSystem");
            try
            {
                // If there are several rows, the last row's values win; with no rows, the fields
                // keep the empty strings from the Vpd constructor.
                foreach (ManagementObject w in _searcher_cs.Get())
                {
                    try
                    {
                        object temp_mf = w.Properties["Manufacturer"].Value;
                        vpd.vendor = (temp_mf == null) ? "Unknown" : temp_mf.ToString();
                        if (vpd.vendor.Length == 0) vpd.vendor = @"Unknown";
                        vpd.vendor = ReplaceIlc(vpd.vendor);
                    }
                    catch (Exception)
                    {
                        vpd.vendor = "Unknown";
                    }
                    try
                    {
                        object temp_m = w.Properties["Model"].Value;
                        vpd.model = (temp_m == null) ? "Unknown" : temp_m.ToString();
                        if (vpd.model.Length == 0) vpd.model = @"Unknown";
                        vpd.model = ReplaceIlc(vpd.model);
                    }
                    catch (Exception)
                    {
                        vpd.model = "Unknown";
                    }
                }

                _searcher_cs = new ManagementObjectSearcher("select SerialNumber from Win32_BIOS");
                foreach (ManagementObject w in _searcher_cs.Get())
                {
                    try
                    {
                        object temp_s = w.Properties["SerialNumber"].Value;
                        string ssn = (temp_s == null) ? "Unknown" : temp_s.ToString();
                        if (ssn.Length == 0) ssn = @"Unknown";
                        // A serial made only of spaces is treated as missing.
                        if (ssn.Replace(" ", "").Length == 0) ssn = "Unknown";
                        vpd.serial = ssn;
                        vpd.serial = ReplaceIlc(vpd.serial);
                    }
                    catch (Exception)
                    {
                        vpd.serial = "Unknown";
                    }
                }
            }
            catch (Exception)
            {}
            finally
            {
                if (_searcher_cs != null)
                    _searcher_cs.Dispose();
            }
            return;
        }
    }
}

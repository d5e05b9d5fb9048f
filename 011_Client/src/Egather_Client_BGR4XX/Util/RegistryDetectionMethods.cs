using System;
using System.Linq;
using Microsoft.Win32;
using Telrevex.Util;
using Telrevex.Util.Log;
using Tvsu.Util.Log;

namespace Tvsu.Gur
{
    /// <summary>
    /// The registry detection methods (_RegistryKey, _RegistryKeyValue, the registry DetectVersion): a key is named
    /// with its hive, "HKLM\SOFTWARE\..." or "HKEY_LOCAL_MACHINE\SOFTWARE\...", and is looked up in the 64-bit view,
    /// then in the 32-bit view.
    /// </summary>
    public class RegistryDetectionMethods
    {
        private static TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// The hive of a key path, by its full name (HKEY_LOCAL_MACHINE, ...); empty when the path names none.
        /// </summary>
        public static string getOpenKey(string key)
        {
            string hive = (key ?? string.Empty).Trim();
            int slash = hive.IndexOf('\\');
            if (slash >= 0)
            {
                hive = hive.Substring(0, slash);
            }
            switch (hive.ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    return "HKEY_LOCAL_MACHINE";
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    return "HKEY_CURRENT_USER";
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    return "HKEY_CLASSES_ROOT";
                case "HKU":
                case "HKEY_USERS":
                    return "HKEY_USERS";
                case "HKCC":
                case "HKEY_CURRENT_CONFIG":
                    return "HKEY_CURRENT_CONFIG";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The path of a key below its hive.
        /// </summary>
        public static string getKeyLocation(string key)
        {
            string path = (key ?? string.Empty).Trim();
            int slash = path.IndexOf('\\');
            return slash < 0 ? string.Empty : path.Substring(slash + 1).Trim('\\');
        }

        /// <summary>
        /// A value as text (a number in decimal, a list joined by spaces, bytes in hex); null when the key or value is missing.
        /// </summary>
        public static string GetRegistryValueAsString(string openKey, string keyLocation, string valueName)
        {
            object value = GetValue(openKey, keyLocation, valueName);
            if (value is string[])
            {
                return string.Join(" ", (string[])value);
            }
            if (value is byte[])
            {
                return BitConverter.ToString((byte[])value).Replace("-", " ");
            }
            return value == null ? null : value.ToString();
        }

        public bool EvalRegistryKey(string key)
        {
            bool result = false;
            using (RegistryKey regKey = OpenKey(getOpenKey(key), getKeyLocation(key)))
            {
                result = regKey != null;
            }
            logger.Logger.Log(Level.INFO, "Evaluating registry key " + key + ": " + result);
            return result;
        }

        public bool EvalRegistryKeyValueByValue(string key, string valueName, byte[] expected)
        {
            byte[] value = GetValue(getOpenKey(key), getKeyLocation(key), valueName) as byte[];
            return Log(key, valueName, value != null && value.SequenceEqual(expected));
        }

        public bool EvalRegistryKeyValueByValue(string key, string valueName, int expected)
        {
            object value = GetValue(getOpenKey(key), getKeyLocation(key), valueName);
            return Log(key, valueName, value is int && (int)value == expected);
        }

        /// <summary>
        /// A text value equal to the expected one, or a list of texts that holds it (case ignored).
        /// </summary>
        public bool EvalRegistryKeyValueByValue(string key, string valueName, string expected)
        {
            object value = GetValue(getOpenKey(key), getKeyLocation(key), valueName);
            string[] values = value is string[] ? (string[])value : value == null ? new string[0] : new string[] { value.ToString() };
            return Log(key, valueName, values.Any(item => string.Equals(item, expected, StringComparison.OrdinalIgnoreCase)));
        }

        public bool EvalRegistryValueByLevel(string key, string valueName, string level)
        {
            string value = GetRegistryValueAsString(getOpenKey(key), getKeyLocation(key), valueName);
            return Log(key, valueName, value != null && LevelVersionParser.parseLevel(level, value));
        }

        public bool EvalRegistryValueByVersion(string key, string valueName, string version)
        {
            string value = GetRegistryValueAsString(getOpenKey(key), getKeyLocation(key), valueName);
            return Log(key, valueName, value != null && LevelVersionParser.parseVersion(version, value));
        }

        private static bool Log(string key, string valueName, bool result)
        {
            logger.Logger.Log(Level.INFO, "Evaluating registry value " + key + "\\" + valueName + ": " + result);
            return result;
        }

        private static object GetValue(string openKey, string keyLocation, string valueName)
        {
            using (RegistryKey regKey = OpenKey(openKey, keyLocation))
            {
                return regKey == null ? null : regKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
        }

        private static RegistryKey OpenKey(string openKey, string keyLocation)
        {
            RegistryHive hive;
            switch (openKey)
            {
                case "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; break;
                case "HKEY_CURRENT_USER": hive = RegistryHive.CurrentUser; break;
                case "HKEY_CLASSES_ROOT": hive = RegistryHive.ClassesRoot; break;
                case "HKEY_USERS": hive = RegistryHive.Users; break;
                case "HKEY_CURRENT_CONFIG": hive = RegistryHive.CurrentConfig; break;
                default: return null;
            }
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                RegistryKey regKey = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(keyLocation ?? string.Empty);
                if (regKey != null)
                {
                    return regKey;
                }
            }
            return null;
        }
    }
}

// Stand-in for the Vantage service SDK's registry helpers (Evritra.VantageService.Utilities.RegistryUtil):
// reads and writes values by a full key path ("HKLM\..." or "HKEY_LOCAL_MACHINE\...") through
// Microsoft.Win32.Registry (Mono keeps the registry in files; it has no 32/64-bit views, the flag is passed on).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    public enum RegistryValueType
    {
        String,
        SZ,
        REG_SZ,
        REG_DWORD
    }

    public interface IRegistryQuery
    {
        string QueryValue(string keyPath, string valueName, bool isTvRoot = true);
        Dictionary<string, string> QueryAll(string keyPath, bool isTvRoot = true);
        string[] QuerySubKeys(string keyPath, bool isTvRoot = true);
        bool WriteValue(string keyPath, string valueName, object value, bool isTvRoot = true, RegistryValueType type = RegistryValueType.REG_SZ, bool createIfNotPresent = true);
        bool DeleteValue(string keyPath, string valueName, bool isTvRoot = true);
    }

    /// <summary>isTvRoot: true reads the 64-bit (native) view, false the 32-bit view.</summary>
    public class RegistryHelper : IRegistryQuery
    {
        public string QueryValue(string keyPath, string valueName, bool isTvRoot = true)
        {
            using (RegistryKey key = Open(keyPath, isTvRoot, false))
                return key?.GetValue(valueName)?.ToString();
        }

        public Dictionary<string, string> QueryAll(string keyPath, bool isTvRoot = true)
        {
            using (RegistryKey key = Open(keyPath, isTvRoot, false))
                return key?.GetValueNames().ToDictionary(name => name, name => key.GetValue(name)?.ToString());
        }

        public string[] QuerySubKeys(string keyPath, bool isTvRoot = true)
        {
            using (RegistryKey key = Open(keyPath, isTvRoot, false))
                return key?.GetSubKeyNames();
        }

        public bool WriteValue(string keyPath, string valueName, object value, bool isTvRoot = true, RegistryValueType type = RegistryValueType.REG_SZ, bool createIfNotPresent = true)
        {
            try
            {
                using (RegistryKey key = Open(keyPath, isTvRoot, true, createIfNotPresent))
                {
                    if (type == RegistryValueType.REG_DWORD)
                        key.SetValue(valueName, Convert.ToInt32(value), RegistryValueKind.DWord);
                    else
                        key.SetValue(valueName, value?.ToString() ?? string.Empty, RegistryValueKind.String);
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"WriteValue {keyPath}\\{valueName}: {e.Message}");
                return false;
            }
        }

        public bool DeleteValue(string keyPath, string valueName, bool isTvRoot = true)
        {
            try
            {
                using (RegistryKey key = Open(keyPath, isTvRoot, true))
                    key.DeleteValue(valueName, false);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"DeleteValue {keyPath}\\{valueName}: {e.Message}");
                return false;
            }
        }

        internal static RegistryKey Open(string keyPath, bool view64, bool writable, bool create = true)
        {
            int slash = keyPath.IndexOf('\\');
            string hiveName = (slash < 0 ? keyPath : keyPath.Substring(0, slash)).ToUpperInvariant();
            string subKey = slash < 0 ? string.Empty : keyPath.Substring(slash + 1);
            RegistryHive hive;
            switch (hiveName)
            {
                case "HKLM": case "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; break;
                case "HKCU": case "HKEY_CURRENT_USER": hive = RegistryHive.CurrentUser; break;
                case "HKU": case "HKEY_USERS": hive = RegistryHive.Users; break;
                case "HKCR": case "HKEY_CLASSES_ROOT": hive = RegistryHive.ClassesRoot; break;
                default: throw new ArgumentException("Unknown registry hive in " + keyPath);
            }
            RegistryKey root = RegistryKey.OpenBaseKey(hive, view64 ? RegistryView.Registry64 : RegistryView.Registry32);
            return !writable ? root.OpenSubKey(subKey) : create ? root.CreateSubKey(subKey) : root.OpenSubKey(subKey, true);
        }
    }

    /// <summary>The service's reads of the logged-on user's keys from the system context: here the process's own user hive.</summary>
    public static class SystemContextRegistrySystemManager
    {
        public static bool IsKeyPathExsit(string keyPath)
        {
            try
            {
                using (RegistryKey key = RegistryHelper.Open(keyPath, true, false))
                    return key != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

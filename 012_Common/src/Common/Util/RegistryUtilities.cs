using Microsoft.Win32;

namespace Telrevex.Util
{
    /// <summary>
    /// Reads and deletes registry values.
    /// </summary>
    public class RegistryUtilities
    {
        /// <summary>
        /// The root keys, under the names the callers use
        /// </summary>
        public enum REGUTIL_KEYS
        {
            HKLM,
            HKEY_LOCAL_MACHINE = HKLM,
            LocalMachine = HKLM,
            REGUTIL_KEY_LOCAL_MACHINE = HKLM,
            KeyLMSYSOPTPluginVer = HKLM
        }

        /// <summary>
        /// The string value, or null when the key or the value does not exist
        /// </summary>
        public static string ReadSZ(REGUTIL_KEYS root, string path, string name)
        {
            using (RegistryKey key = Root(root).OpenSubKey(path))
            {
                object value = key?.GetValue(name);
                return value?.ToString();
            }
        }

        /// <summary>
        /// The DWORD value, or 0 when the key or the value does not exist
        /// </summary>
        public static int ReadDWORD(REGUTIL_KEYS root, string path, string name)
        {
            using (RegistryKey key = Root(root).OpenSubKey(path))
            {
                object value = key?.GetValue(name);
                return value is int ? (int)value : 0;
            }
        }

        public static void DeleteRegName(REGUTIL_KEYS root, string path, string name)
        {
            using (RegistryKey key = Root(root).OpenSubKey(path, true))
            {
                key?.DeleteValue(name, false);
            }
        }

        private static RegistryKey Root(REGUTIL_KEYS root)
        {
            return Registry.LocalMachine;
        }
    }
}

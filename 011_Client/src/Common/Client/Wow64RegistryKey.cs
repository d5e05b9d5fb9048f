/*
 * Reads registry keys and values through the ANSI advapi32 functions, adding KEY_WOW64_64KEY to
 * each open when the OS is 64-bit and Wow64 reports redirection off, so the 64-bit view is read.
 * TransferKeyName maps root names to predefined handles; each query opens the key, reads into a
 * 256-byte buffer and closes the handle in a finally block. QueryRegValue first checks the stored
 * type through GetRegValueType, which falls back to a level-based default from
 * EnvironmentManager.RegistryLevelTable. ExistsValueName instead uses the managed Microsoft.Win32
 * registry classes.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsu.Gur
{
    public class Wow64RegistryKey
    {
        private static UIntPtr HKEY_CLASSES_ROOT = (UIntPtr)(0x80000000L);

        private static UIntPtr HKEY_CURRENT_USER = (UIntPtr)(0x80000001L);

        private static UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)(0x80000002L);

        private static UIntPtr HKEY_USERS = (UIntPtr)(0x80000003L);

        private static UIntPtr HKEY_CURRENT_CONFIG = (UIntPtr)(0x80000005L);

        private const Int32 KEY_QUERY_VALUE = 0x1;       // Required to query a key's values

        private const Int32 KEY_WOW64_64KEY = 0x0100;    // Access from 64-bit registry
        
        /// <summary>
        /// Query right plus the 64-bit view flag, 0x101, used instead of KEY_QUERY_VALUE only on a
        /// 64-bit OS with redirection off.
        /// </summary>
        private const Int32 KEY_ALL_WOW64 = KEY_QUERY_VALUE | KEY_WOW64_64KEY;

        private const UInt32 ERROR_MORE_DATA = 234;     // Data buffer too small; type and size still returned

        private static TvsuLogger logger = TvsuLogger.Instance;

        //hKey is a RegistryRootValue
        /*HKEY_CLASSES_ROOT     = 0x80000000
                                HKEY_CURRENT_USER     = 0x80000001
                                HKEY_LOCAL_MACHINE    = 0x80000002
                                HKEY_USERS            = 0x80000003
                                HKEY_CURRENT_CONFIG   = 0x80000005
        */

        [DllImport("Advapi32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private extern static UInt32 RegOpenKeyExA
                                        (
                                            UIntPtr hKey,
                                            string lpSubKey,
                                            UInt32 ulOptions,
                                            Int32 samDesired,
                                            out IntPtr phkResult
                                        );

        [DllImport("Advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private extern static UInt32 RegCloseKey
                                        (
                                            IntPtr hKey
                                        );

        [DllImport("Advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private extern static UInt32 RegQueryValueExA
                                        (
                                            IntPtr hKey,
                                            string lpValueName,
                                            UInt32 lpReserved,
                                            ref UInt32 lpType,
                                            byte[] lpData,
                                            ref Int32 lpcbData
                                        );


        public Wow64RegistryKey()
        {

        }

        /// <summary>
        /// Matches root names case-insensitively; an unrecognised name falls back to
        /// HKEY_CLASSES_ROOT rather than failing.
        /// </summary>
        private static UIntPtr TransferKeyName(string keyName)
        {
            switch (keyName.ToUpper())
            {
                case "HKEY_CLASSES_ROOT":
                    return Wow64RegistryKey.HKEY_CLASSES_ROOT;
                case "HKEY_CURRENT_USER":
                    return Wow64RegistryKey.HKEY_CURRENT_USER;
                case "HKEY_LOCAL_MACHINE":
                    return Wow64RegistryKey.HKEY_LOCAL_MACHINE;
                case "HKEY_USERS":
                    return Wow64RegistryKey.HKEY_USERS;
                case "HKEY_CURRENT_CONFIG":
                    return Wow64RegistryKey.HKEY_CURRENT_CONFIG;
                default:
                    return Wow64RegistryKey.HKEY_CLASSES_ROOT;
            }
        }

        /// <summary>
        /// Joins root and subkey with a backslash and tests table entries at integer keys 1 to
        /// Count in order; the first entry that is a prefix gives the level whose enum value equals
        /// that key. For "HKEY_LOCAL_MACHINE" and "SOFTWARE\X", an entry 2 of
        /// "HKEY_LOCAL_MACHINE\SOFTWARE" gives level 2 if entry 1 did not match. The test is
        /// case-sensitive, and no match gives InvalidLevel.
        /// </summary>
        private static RegistryLevel GetRegistryValueLevel(string keyName, string subKeyName)
        {
            Hashtable registryLevelTable = EnvironmentManager.RegistryLevelTable;
            System.Text.StringBuilder fullRegKeyName = new System.Text.StringBuilder();
            fullRegKeyName.Append(keyName).Append("\\").Append(subKeyName);

            for (int i = 1; i <= registryLevelTable.Count; i++)
            {
                string rootLevel = (string)registryLevelTable[i];

                if (fullRegKeyName.ToString().StartsWith(rootLevel))
                {
                    return (RegistryLevel)Enum.ToObject(typeof(RegistryLevel), i);
                }
            }

            return RegistryLevel.InvalidLevel;
        }

        /// <summary>
        /// Get the value's type on Registry key
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="subKeyName"></param>
        /// <param name="valueName"></param>
        /// <returns>value's type</returns>
        private static RegType GetRegValueType(string keyName, string subKeyName, string valueName)
        {
            // The buffer only has to let the call report the type; larger values return
            // ERROR_MORE_DATA, which is accepted below.
            byte[] valueData = new byte[256];
            UInt32 regtype = 0;
            Int32 valuedatalen = valueData.Length;
            UIntPtr ptrKeyName = TransferKeyName(keyName);
            IntPtr hKey = IntPtr.Zero;
            Int32 readRight = KEY_QUERY_VALUE;

            // The level is found before opening because it decides the fallback type when the
            // value cannot be read.
            RegistryLevel registryLevel = GetRegistryValueLevel(keyName, subKeyName);

            if (System.Environment.Is64BitOperatingSystem && !Wow64.IsWow64RedirectionEnabled)
            {
                readRight = KEY_ALL_WOW64;
            }

            if (RegOpenKeyExA(ptrKeyName, subKeyName, 0, readRight, out hKey) == 0)
            {
                try
                {
                    UInt32 queryResult = RegQueryValueExA(hKey, valueName, 0, ref regtype, valueData, ref valuedatalen);
                    if (queryResult == 0 || queryResult == ERROR_MORE_DATA)
                    {
                        // The type code is parsed from its decimal text, so a code with no named
                        // RegType member still converts to that number.
                        return (RegType)Enum.Parse(typeof(RegType), regtype.ToString(), true);
                    }
                }
                catch (Exception ex)
                {
                    Wow64RegistryKey.logger.Logger.Log(Telrevex.Util.Log.Level.WARN, "RegQueryValueExA exception: " + ex.Message);
                }
                finally
                {
                    RegCloseKey(hKey);
                }
            }

            // A missing key or value, or a failed query, ends here: values under the
            // ComputerPreferences level report UNKNOWN and all others STRING, so a missing value
            // passes a STRING check.
            if (registryLevel == RegistryLevel.ComputerPreferences)
            {
                return RegType.UNKNOWN;
            }
            else
            {
                return RegType.STRING;
            }
        }

        private Microsoft.Win32.RegistryKey GetRegistryKeyObject(string keyName)
        {
            switch (keyName.ToUpper())
            {
                case "HKEY_CLASSES_ROOT":
                    return Microsoft.Win32.Registry.ClassesRoot;
                case "HKEY_CURRENT_USER":
                    return Microsoft.Win32.Registry.CurrentUser;
                case "HKEY_LOCAL_MACHINE":
                    return Microsoft.Win32.Registry.LocalMachine;
                case "HKEY_USERS":
                    return Microsoft.Win32.Registry.Users;
                case "HKEY_CURRENT_CONFIG":
                    return Microsoft.Win32.Registry.CurrentConfig;
                default:
                    return Microsoft.Win32.Registry.ClassesRoot;
            }
        }


        /// <summary>
        /// Determines whether the specified key exist.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="subKeyName"></param>
        /// <returns>true or false</returns>
        public static bool OpenRegKey(string keyName, string subKeyName)
        {
            // Existence test only: the key is closed straight away, and any open error, such as a
            // missing key or denied access, gives false.
            UIntPtr ptrKeyName = TransferKeyName(keyName);
            IntPtr hKey;
            Int32 readRight = KEY_QUERY_VALUE;
            
            if (System.Environment.Is64BitOperatingSystem && !Wow64.IsWow64RedirectionEnabled)
            {
                readRight = KEY_ALL_WOW64;
            }

            //retValue = 0: it means that opened success else errors
            if (RegOpenKeyExA(ptrKeyName, subKeyName, 0, readRight, out hKey) == 0)
            {
                RegCloseKey(hKey);
                return true;
            }
            else
            {
                Marshal.GetLastWin32Error();
                return false;
            }
        }

        /// <summary>
        /// Determines whether the specified key, subkey and value exist.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="subKeyName"></param>
        /// <param name="valueName"></param>
        /// <returns>true or false</returns>
        public static bool OpenRegKey(string keyName, string subKeyName, string valueName)
        {
            // True when the value can be queried, even if it exceeds the 256-byte buffer; a
            // missing key, a missing value or a thrown exception gives false.
            UIntPtr ptrKeyName = TransferKeyName(keyName);
            IntPtr hKey;
            Int32 readRight = KEY_QUERY_VALUE;

            Int32 valuedatalen;
            byte[] valueData = new byte[256];
            UInt32 regtype = 7;
            valuedatalen = valueData.Length;

            if (System.Environment.Is64BitOperatingSystem && !Wow64.IsWow64RedirectionEnabled)
            {
                readRight = KEY_ALL_WOW64;
            }
            
            //retValue = 0: it means that opened success else errors
            if (RegOpenKeyExA(ptrKeyName, subKeyName, 0, readRight, out hKey) == 0)
            {
                try
                {
                    UInt32 queryResult = RegQueryValueExA(hKey, valueName, 0, ref regtype, valueData, ref valuedatalen);
                    if (queryResult == 0 || queryResult == ERROR_MORE_DATA)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Wow64RegistryKey.logger.Logger.Log(Telrevex.Util.Log.Level.WARN, "RegQueryValueExA exception: " + ex.Message);
                }
                finally
                {
                    RegCloseKey(hKey);
                }
            }

            Marshal.GetLastWin32Error();
            return false;
        }

        /// <summary>
        /// Query the Registry value and get the value out in a
        /// byte array
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="subKeyName"></param>
        /// <param name="valueName"></param>
        /// <param name="expectedType"></param>
        /// <returns>Byte Array of Value</returns>
        public static byte[] QueryRegValue(string keyName, string subKeyName, string valueName, RegType expectedType)
        {
            byte[] value = new byte[] { };
            byte[] valueData = new byte[256];
            UInt32 regtype = 7;
            Int32 valuedatalen = valueData.Length;
            UIntPtr ptrKeyName = TransferKeyName(keyName);
            IntPtr hKey = IntPtr.Zero;
            Int32 readRight = KEY_QUERY_VALUE;

            if (System.Environment.Is64BitOperatingSystem && !Wow64.IsWow64RedirectionEnabled)
            {
                readRight = KEY_ALL_WOW64;
            }

            // The type check opens the key a second time and throws on mismatch before any data is
            // read; a missing value still passes a STRING check and reaches the query below.
            if (expectedType != GetRegValueType(keyName, subKeyName, valueName))
            {
                throw new Exception("The type is not matched");
            }

            //retValue = 0: it means that opened success else errors
            if (RegOpenKeyExA(ptrKeyName, subKeyName, 0, readRight, out hKey) == 0)
            {
                try
                {
                    UInt32 queryResult = RegQueryValueExA(hKey, valueName, 0, ref regtype, valueData, ref valuedatalen);
                    // A value over 256 bytes first returns ERROR_MORE_DATA with valuedatalen set
                    // to the size needed, so a buffer of that size is allocated and queried again;
                    // a 300-byte value gets a 300-byte buffer on the second call.
                    if (queryResult == ERROR_MORE_DATA)
                    {
                        valueData = new byte[valuedatalen];
                        queryResult = RegQueryValueExA(hKey, valueName, 0, ref regtype, valueData, ref valuedatalen);
                    }
                    // Only the valuedatalen bytes actually written are copied out. The result is
                    // an empty array if the key could not be opened or the query threw, null if
                    // the query failed, and the data otherwise.
                    if (queryResult == 0)
                    {
                        value = new byte[valuedatalen];
                        Array.Copy(valueData, 0, value, 0, valuedatalen);
                    }
                    else
                    {
                        value = null;
                    }
                }
                catch (Exception ex)
                {
                    Wow64RegistryKey.logger.Logger.Log(Telrevex.Util.Log.Level.WARN, "RegQueryValueExA exception: " + ex.Message);
                }
                finally
                {
                    RegCloseKey(hKey);
                }
            }

            return value;
        }

        /// <summary>
        /// Query Value Type
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="subKeyName"></param>
        /// <param name="valueName"></param>
        /// <returns>"String", "Byte[]", "Int32" or "String[]"</returns>
        public static string QueryRegValueType(string keyName, string subKeyName, string valueName)
        {
            // Maps the stored type to a .NET type name; unlisted types, a missing key or value, or
            // a failed query all give an empty string. ERROR_MORE_DATA counts as success here
            // because the data itself is discarded.
            string value = "";
            byte[] valueData = new byte[256];
            UInt32 regtype = 0;
            Int32 valuedatalen = valueData.Length;
            UIntPtr ptrKeyName = TransferKeyName(keyName);
            IntPtr hKey = IntPtr.Zero;
            Int32 readRight = KEY_QUERY_VALUE;

            if (System.Environment.Is64BitOperatingSystem && !Wow64.IsWow64RedirectionEnabled)
            {
                readRight = KEY_ALL_WOW64;
            }

            if (RegOpenKeyExA(ptrKeyName, subKeyName, 0, readRight, out hKey) == 0)
            {
                try
                {
                    UInt32 queryResult = RegQueryValueExA(hKey, valueName, 0, ref regtype, valueData, ref valuedatalen);
                    if (queryResult == 0 || queryResult == ERROR_MORE_DATA)
                    {
                        switch (regtype)
                        {
                            case (UInt32)RegType.STRING:
                                value = "String";
                                break;
                            case (UInt32)RegType.BINARY:
                                value = "Byte[]";
                                break;
                            case (UInt32)RegType.DWORD:
                                value = "Int32";
                                break;
                            case (UInt32)RegType.MULTI_SZ:
                                value = "String[]";
                                break;
                            default:
                                value = "";
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Wow64RegistryKey.logger.Logger.Log(Telrevex.Util.Log.Level.WARN, "RegQueryValueExA exception: " + ex.Message);
                }
                finally
                {
                    RegCloseKey(hKey);
                }
            }

            return value;
        }

        /// <summary>
        /// Uses the managed registry classes, so unlike the methods above it never adds the 64-bit
        /// view flag and opens keys in the process's default view. Value names are compared
        /// case-insensitively via ToLower.
        /// </summary>
        public bool ExistsValueName(string root, string key, string name)
        {
            bool result = false;
            Microsoft.Win32.RegistryKey regkRoot = GetRegistryKeyObject(root);

            if (regkRoot == null)
            {
                return false;
            }
            
            // Opens the subkey read-only; a missing subkey returns null and the method gives
            // false.
            Microsoft.Win32.RegistryKey regkSubKey = regkRoot.OpenSubKey(key);

            if (regkSubKey != null)
            {
                string[] nameArray = regkSubKey.GetValueNames();

                if (nameArray != null)
                {
                    foreach (string tempName in nameArray)
                    {
                        if (tempName.ToLower() == name.ToLower())
                        {
                            result = true;
                            break;
                        }
                    }
                }

                regkSubKey.Close();
            }

            regkRoot.Close();
            return result;
        }
    }
}

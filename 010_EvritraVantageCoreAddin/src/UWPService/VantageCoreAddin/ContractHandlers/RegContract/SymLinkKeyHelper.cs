/*
 * Decides whether a registry path, written as a root name such as HKCU or HKEY_LOCAL_MACHINE
 * followed by a backslash and a subkey, is a registry symbolic link or lies under one.
 * IsSymlinkRegistryKey maps the root through KeyMap, rewrites HKCU paths to the impersonated
 * user's hive under HKEY_USERS, then checks the full subkey and each of its parents through
 * IsSymlinkKey. IsSymlinkKey opens a key without following links and tests the type of its
 * SymbolicLinkValue value.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Impersonate;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using Vanara.PInvoke;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.RegContract
{
    public class SymLinkKeyHelper
    {
        private static readonly Dictionary<string, HKEY> KeyMap = new Dictionary<string, HKEY>()
            {
                { "HKCR", HKEY.HKEY_CLASSES_ROOT },
                { "HKEY_CLASSES_ROOT", HKEY.HKEY_CLASSES_ROOT },
                { "HKCU", HKEY.HKEY_CURRENT_USER },
                { "HKEY_CURRENT_USER", HKEY.HKEY_CURRENT_USER },
                { "HKLM", HKEY.HKEY_LOCAL_MACHINE },
                { "HKEY_LOCAL_MACHINE", HKEY.HKEY_LOCAL_MACHINE },
                { "HKUS", HKEY.HKEY_USERS },
                { "HKEY_USERS", HKEY.HKEY_USERS },
                { "HKCC", HKEY.HKEY_CURRENT_CONFIG },
                { "HKEY_CURRENT_CONFIG", HKEY.HKEY_CURRENT_CONFIG },
            };

        public static bool IsSymlinkRegistryKey(string registryKey)
        {
            try
            {
                // A path with no backslash, or a root not found in KeyMap, returns false, so a
                // bare root name is never reported as a link.
                var nextSep = registryKey.IndexOf('\\');
                if (nextSep < 0)
                {
                    return false;
                }
                if (!KeyMap.TryGetValue(registryKey.Substring(0, nextSep), out var hKey))
                {
                    return false;
                }
                var subKey = registryKey.Substring(nextSep + 1);
                // HKCU start with user's home key,
                // HKU subkeys start with related user's SID key
                // so we should try to find user's SID according to the user of current process
                if (hKey == HKEY.HKEY_CURRENT_USER)
                {
                    using (new ImpersonateHelper())
                    {
                        using (var identity = WindowsIdentity.GetCurrent())
                        {
                            // When identity.User is null the path is left under HKEY_CURRENT_USER
                            // unchanged.
                            var sid = identity.User?.Value;
                            if (sid != null)
                            {
                                hKey = HKEY.HKEY_USERS;
                                subKey = sid + "\\" + subKey;
                            }
                        }
                    }
                }
                // Example: "HKCU\SOFTWARE\Evritra\A" becomes "<sid>\SOFTWARE\Evritra\A" under
                // HKEY_USERS, and the loop tests that path, then "<sid>\SOFTWARE\Evritra",
                // "<sid>\SOFTWARE" and finally "<sid>" alone, stopping at the first link.
                var currentSubKey = subKey;

                // if any parent key is symlink, the key will be treated as symlink
                while (!string.IsNullOrEmpty(currentSubKey))
                {
                    if (IsSymlinkKey(hKey, currentSubKey))
                    {
                        return true;
                    }
                    var tailIndex = currentSubKey.LastIndexOf('\\');
                    if (tailIndex < 0)
                    {
                        break;
                    }
                    currentSubKey = currentSubKey.Substring(0, tailIndex);
                }
            } catch (Exception e)
            {
                // Any exception during the check is logged as a warning and the path is treated as
                // not a link.
                LogUtil.Logger.Warn(e.Message);
            }
            return false;
        }

        private static bool IsSymlinkKey(HKEY hKey, string subKey)
        {
            // REG_OPTION_OPEN_LINK opens the link key itself rather than the key it points to,
            // which is what lets its link value be read; an open failure, such as a missing key,
            // counts as not a link.
            var openKeyErr = AdvApi32.RegOpenKeyEx(
                hKey,
                subKey,
                AdvApi32.RegOpenOptions.REG_OPTION_OPEN_LINK,
                AdvApi32.REGSAM.KEY_READ, out var rKey);
            using (rKey)
            {
                if (openKeyErr == Win32Error.ERROR_SUCCESS)
                {
                    uint size = 0;
                    // With a null data buffer only the value's type is fetched, and a REG_LINK
                    // type on SymbolicLinkValue marks the key as a link.
                    var queryValueErr = AdvApi32.RegQueryValueEx(
                        (HKEY)rKey,
                        "SymbolicLinkValue",
                        IntPtr.Zero,
                        out REG_VALUE_TYPE valueType,
                        IntPtr.Zero,
                        ref size);
                    if (queryValueErr == 0 && valueType == REG_VALUE_TYPE.REG_LINK)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}

/*
 * Checks used to detect whether an application is installed: a file existing on disk, a registry
 * value equal to an expected string, or a packaged app present by family name. Each check logs any
 * exception and reports false instead of throwing, so one bad check does not stop the logic tree.
 */
using Common.telrevex_util;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using System;
using System.IO;
using System.Xml.Serialization;

namespace Telrevex.DataTypes
{
    [Serializable]
    public class FileExistsValidation : IValidationMethod
    {
        [XmlAttribute]
        public string FileName { get; set; }

        public bool Validate()
        {
            string filePath = string.Empty;
            // The logged-in user's SID picks that user's shell folders under HKEY_USERS, so
            // AppData paths resolve to that user's profile rather than the current process's.
            string userSid = UserInformationProvider.GetLoggedInUserSID();
            try
            {
                string shellFoldersKey = Constants.RegKeyFolders.Replace("<SID>", userSid);
                string localAppData = Registry.GetValue(shellFoldersKey, Constants.RegValueLocalAppData, null) as string;
                string appData = Registry.GetValue(shellFoldersKey, Constants.RegValueAppData, null) as string;

                // The prefix test upper-cases the name, so %localappdata% also matches. The rest
                // of the name is appended unchanged. For example, "%LOCALAPPDATA%\X\a.exe" with
                // folder "C:\U\AppData\Local" becomes "C:\U\AppData\Local\X\a.exe".
                if (FileName.ToUpper().StartsWith("%LOCALAPPDATA%"))
                {
                    filePath = localAppData + FileName.Substring("%LOCALAPPDATA%".Length);
                }
                else if (FileName.ToUpper().StartsWith("%APPDATA%"))
                {
                    filePath = appData + FileName.Substring("%APPDATA%".Length);
                }
                else
                {
                    filePath = Environment.ExpandEnvironmentVariables(FileName);
                    // If the expanded path is missing, the check retries once in the other Program
                    // Files folder. For example, "C:\Program Files\App\a.exe" is retried as
                    // "C:\Program Files (x86)\App\a.exe". Any path containing "x86" anywhere takes
                    // the reverse swap.
                    if (File.Exists(filePath))
                    {
                        return true;
                    }

                    if (!filePath.Contains("x86"))
                    {
                        filePath = filePath.Replace("Program Files", "Program Files (x86)");
                    }
                    else
                    {
                        filePath = filePath.Replace("Program Files (x86)", "Program Files");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            // If an exception occurs before filePath is set, it is still empty and File.Exists
            // returns false.
            return File.Exists(filePath);
        }
    }

    [Serializable]
    public class RegistryValidation : IValidationMethod
    {
        [XmlAttribute("Key")]
        public string Key { get; set; }

        [XmlAttribute("ValueName")]
        public string ValueName { get; set; }

        [XmlAttribute("Value")]
        public string Value { get; set; }

        public bool Validate()
        {
            bool isMatch = false;
            // All three attributes are required. If any is null or empty, the check fails without
            // touching the registry.
            if (string.IsNullOrEmpty(Key) || string.IsNullOrEmpty(ValueName) || string.IsNullOrEmpty(Value))
            {
                return false;
            }

            try
            {
                RegistryContainer container = new SystemContextRegistrySystem().LoadContainer(Key);
                if (container != null)
                {
                    IContainerValue containerValue = container.GetValue(ValueName);
                    // The comparison is exact and case-sensitive against the value's string form.
                    if (containerValue != null && containerValue.GetValueAsString() == Value)
                    {
                        isMatch = true;
                    }
                }
            }
            catch (Exception)
            {
                Logger.Error("Exception while validating the " + Key + "\\" + ValueName + "=" + Value);
            }
            return isMatch;
        }
    }

    [Serializable]
    public class AppFamilyNameValidation : IValidationMethod
    {
        [XmlAttribute]
        public string Value { get; set; }

        public bool Validate()
        {
            // An empty family name fails at once. Otherwise the result comes entirely from
            // PackageLocator.IsUWPInstalled, and an exception counts as not installed.
            bool isInstalled = false;
            if (string.IsNullOrEmpty(Value))
            {
                return false;
            }

            try
            {
                isInstalled = new PackageLocator().IsUWPInstalled(Value);
            }
            catch (Exception)
            {
                Logger.Error("Exception while validating the " + Value);
            }
            return isInstalled;
        }
    }
}

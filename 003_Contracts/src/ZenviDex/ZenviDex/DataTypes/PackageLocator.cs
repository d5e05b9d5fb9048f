using System;
using Microsoft.Win32;

namespace Telrevex.DataTypes
{
    /// <summary>
    /// An installed app package: its version
    /// </summary>
    public class PackageInformation
    {
        public Version AppVersion { get; set; }
    }

    /// <summary>
    /// Finds the app packages installed for all users, by family name (Name_PublisherId), from the packages
    /// Windows lists (Name_Version_Architecture_ResourceId_PublisherId) under the all-user store
    /// </summary>
    public class PackageLocator
    {
        private const string APPX_APPLICATIONS = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications";

        public bool IsUWPInstalled(string familyName)
        {
            return GetInstalledPackagesByFmailyName(familyName) != null;
        }

        public PackageInformation GetInstalledPackagesByFmailyName(string familyName)
        {
            int split = familyName.LastIndexOf('_');
            string name = familyName.Substring(0, split + 1);
            string publisher = familyName.Substring(split);
            PackageInformation found = null;
            using (RegistryKey applications = Registry.LocalMachine.OpenSubKey(APPX_APPLICATIONS))
            {
                if (applications != null)
                {
                    foreach (string package in applications.GetSubKeyNames())
                    {
                        if (package.StartsWith(name, StringComparison.OrdinalIgnoreCase) && package.EndsWith(publisher, StringComparison.OrdinalIgnoreCase))
                        {
                            Version version;
                            Version.TryParse(package.Substring(name.Length).Split('_')[0], out version);
                            if (found == null || (version != null && (found.AppVersion == null || version > found.AppVersion)))
                            {
                                found = new PackageInformation { AppVersion = version };
                            }
                        }
                    }
                }
            }
            return found;
        }
    }
}

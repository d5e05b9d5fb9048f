/*
 * Finds a client's bundled "offline" folder: the first directory named offline under the client's
 * install location that directly holds a .zip file. The install location comes from one of three
 * sources chosen by the client's cloud settings. These are a packaged app's family name, an
 * addin's manifest, or uninstall registry keys searched across both machine views and every loaded
 * user hive. Lookup failures give null instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Windows.Management.Deployment;
using Windows.ApplicationModel;
using Microsoft.Win32;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    internal class OfflineFolderHelper
    {
        private const string UninstallKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        /// <summary>
        /// Built once at type initialization and keyed by lowercase id. Two ids that differ only in
        /// case make ToDictionary throw there, and a missing setting leaves this null.
        /// </summary>
        private static readonly Dictionary<string, ClientInfo> SupportedClients = UpdateScheduler.GetClientsCloudSettings()?.ToDictionary(it => it.Id.ToLowerInvariant());

        public static string GetForClient(string clientId)
        {
            try
            {
                // Keys are lowercase and the lookup is case-sensitive, so callers must pass a
                // lowercased id; unknown ids give null.
                if (SupportedClients?.ContainsKey(clientId) != true)
                    return null;

                var clientInfo = SupportedClients[clientId];

                // The first non-null setting decides the source even if its lookup finds nothing;
                // later sources are not tried.
                if (clientInfo.PackageFamilyName != null)
                    return GetOfflineFolderPath(GetUwpInstallLocation(clientInfo.PackageFamilyName));

                if (clientInfo.AddinName != null)
                    return GetOfflineFolderPath(GetAddinInstallLocation(clientInfo.AddinName));

                if (clientInfo.UninstallKeys != null)
                    return GetOfflineFolderPath(GetWin32AppInstallLocation(clientInfo.UninstallKeys));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Failed to get offline folder, error:" + e.Message);
            }

            return null;
        }

        private static string GetAddinInstallLocation(string addinName)
        {
            try
            {
                var addinManifestPath = Path.Combine(VantageConfigUtil.AddinRootFolder, addinName, "AddinManifest.xml");
                if (File.Exists(addinManifestPath))
                {
                    var addinManifest = AddinManifest.FromXml(File.ReadAllText(addinManifestPath));
                    // The install folder is the addin folder plus the manifest version, so addin
                    // "X" with version "1.2.0" gives <AddinRootFolder>\X\1.2.0.
                    return Path.Combine(VantageConfigUtil.AddinRootFolder, addinName, addinManifest.Version);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
            return null;
        }

        private static string GetUwpInstallLocation(string packageFamilyName)
        {
            // The first package whose installed location can be read wins; a package that throws
            // is logged and the next one is tried. Exceptions from FindPackages itself reach
            // GetForClient's catch.
            foreach (var package in new PackageManager().FindPackages(packageFamilyName))
            {
                try
                {
                    return package.InstalledLocation.Path;
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            }
            return null;
        }

        private static string GetWin32AppInstallLocation(string[] clientUninstallKeys)
        {
            string path;

            // The search runs through the machine 32-bit view, then the machine 64-bit view, then
            // each hive under HKEY_USERS; the first location found ends it.
            using (var localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var localMachine32UninstallKey = localMachine32.OpenSubKey(UninstallKeyPath))
            {
                path = QueryInstallLocation(localMachine32UninstallKey, clientUninstallKeys);
                if (path != null)
                    return path;
            }
            using (var localMachine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var localMachine64UninstallKey = localMachine64.OpenSubKey(UninstallKeyPath))
            {
                path = QueryInstallLocation(localMachine64UninstallKey, clientUninstallKeys);
                if (path != null)
                    return path;
            }
            using (var usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                foreach (var usersSubKeyName in usersKey.GetSubKeyNames())
                using (var subRegistryKey = usersKey.OpenSubKey(usersSubKeyName))
                {
                    // A hive that cannot be opened is skipped.
                    if (subRegistryKey == null)
                        continue;

                    using (var userUninstallKey = subRegistryKey.OpenSubKey(UninstallKeyPath))
                    {
                        path = QueryInstallLocation(userUninstallKey, clientUninstallKeys);
                        if (path != null)
                            return path;
                    };
                }
            }

            return path;
        }

        private static string QueryInstallLocation(RegistryKey uninstallKey, string[] clientUninstallKeys)
        {
            if (uninstallKey == null)
                return null;

            // The first listed key present under Uninstall decides; if it has no InstallLocation,
            // null is returned without trying the remaining keys.
            foreach (var clientUninstallKey in clientUninstallKeys)
            {
                using (var appKey = uninstallKey.OpenSubKey(clientUninstallKey))
                {
                    if (appKey == null)
                        continue;

                    return appKey.GetValue("InstallLocation")?.ToString();
                }
            }

            return null;
        }

        private static string GetOfflineFolderPath(string installLocation)
        {
            try
            {
                if (installLocation != null)
                {
                    // The search is recursive; an inaccessible subfolder makes it throw, which is
                    // logged and gives null.
                    var offlineFolderList = Directory.GetDirectories(installLocation, "offline", SearchOption.AllDirectories);

                    if (offlineFolderList.Any())
                    {
                        // Offline folders with no .zip directly inside are ignored; the result is
                        // null if none qualifies.
                        return offlineFolderList
                            .FirstOrDefault(dir => Directory.GetFiles(dir, "*.zip").Any());
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Failed to get offlineFolder,exception:" + e.Message + ".");
            }
            return null;
        }
    }
}

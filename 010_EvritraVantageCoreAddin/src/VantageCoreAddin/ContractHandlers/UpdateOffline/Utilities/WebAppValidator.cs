/*
 * Checks each downloaded web app zip under UpdateManager.AppsLocation against the hash in its
 * sidecar XML or in a legacy hash list. For each client folder it loads the legacy list from
 * subscription.xml and validates every top-level zip. It deletes the unpacked folder and links of
 * any zip that fails, then calls LinkFileHelper.LockFile on every top-level file. Zips that pass,
 * and their XML, are kept open as read streams in TrustedFiles, keyed by lowercase full path. They
 * stay open until the same path is validated again or ReleaseLockedFolder closes them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public static class WebAppValidator
    {
        /// <summary>
        /// File.OpenRead shares for reading only, so while a stream here is open, other attempts to
        /// write or delete that file fail.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<FileStream>> TrustedFiles =
            new ConcurrentDictionary<string, List<FileStream>>();

        public static Dictionary<string, Version> LegacyFilesConfig { get; private set; } =
            new Dictionary<string, Version>();

        public static void ValidateAllFoldersForInstalledClients()
        {
            try
            {
                if (!Directory.Exists(UpdateManager.AppsLocation))
                    return;

                var appFoldersInstallLocation = Directory.GetDirectories(UpdateManager.AppsLocation);
                foreach (var appLocation in appFoldersInstallLocation)
                {
                    var subscriptionFile = Path.Combine(appLocation, "subscription.xml");
                    if (File.Exists(subscriptionFile))
                    {
                        try
                        {
                            LegacyFilesConfig = GetLegacyFilesConfig(subscriptionFile);
                        }
                        catch (Exception e)
                        {
                            // An unreadable or rejected subscription leaves an empty map, so in
                            // that folder only sidecar XML hashes can pass.
                            LegacyFilesConfig = new Dictionary<string, Version>();
                            LogUtil.Logger.Warn("Failed to load legacy files config, " + e.Message);
                        }
                    }

                    // Validation runs first, so the links of rejected zips are already removed
                    // when the locking pass runs.
                    ValidateClientWebApps(appLocation);
                    LockAllLinkFiles(appLocation);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(
                    $"Failed to get validation folders, ex message: {e}");
            }
        }

        public static bool ValidateWebApp(string appPath)
        {
            try
            {
                ValidateApp(appPath);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            LogUtil.Logger.Warn(appPath + " is invalidated!");
            return false;
        }

        public static void ReleaseLockedFolder(string dir)
        {
            foreach (var file in Directory.GetFiles(dir))
            {
                var path = Path.GetFullPath(file).ToLowerInvariant();
                // Only files directly inside dir are released; their entries stay in TrustedFiles,
                // holding disposed streams, until they are replaced.
                if (string.IsNullOrEmpty(path) || !TrustedFiles.ContainsKey(path))
                    continue;

                foreach (var trustedFile in TrustedFiles[path])
                    trustedFile.Dispose();
            }
        }

        public static void ValidateApp(string appPath)
        {
            appPath = Path.GetFullPath(appPath);

            if (!File.Exists(appPath))
                throw new Exception("app:" + appPath + " is not exists!");

            var fList = new List<FileStream>();
            var trusted = false;

            // The callback runs when the block exits, including by an exception. On success it
            // disposes any streams kept from an earlier validation of the same path and stores the
            // new ones. Otherwise it closes every stream opened here.
            using (new DisposeAction(() =>
            {
                if (trusted)
                {
                    if (TrustedFiles.TryGetValue(appPath.ToLowerInvariant(), out var existedTrustedFiles))
                        foreach (var trustedFile in existedTrustedFiles)
                            trustedFile.Dispose();

                    TrustedFiles[appPath.ToLowerInvariant()] = fList;
                }
                else
                {
                    foreach (var trustedFile in fList)
                        trustedFile.Dispose();
                }
            }))
            {
                // Opening the zip before hashing keeps other writers out between the hash and the
                // lock.
                fList.Add(File.OpenRead(appPath));

                var appName = Path.GetFileName(appPath);
                var fileHash = CvHelper.GetFileHash(appPath);

                var webAppConfig = GetWebAppConfig(appPath, ref fList);
                // Both hashes are lowercase hex, because AppComponent.Hash and GetFileHash both
                // lowercase their values.
                if (webAppConfig?.Hash == fileHash || LegacyFilesConfig.ContainsKey($"{appName}_{fileHash}".ToLowerInvariant()))
                {
                    LogUtil.Logger.Info("File : " + appPath + " is validated!");
                    trusted = true;
                }

                if (!trusted)
                    throw new Exception("app:" + appPath + " is invalidated!");
            }
        }

        private static void LockAllLinkFiles(string clientFolder)
        {
            var lnkFiles = Directory.GetFiles(clientFolder);
            foreach (var file in lnkFiles)
            {
                LogUtil.Logger.Info("Try to lock link file: " + file);
                LinkFileHelper.LockFile(file);
            }
        }

        private static void ValidateClientWebApps(string clientFolder)
        {
            var zipFiles = Directory.GetFiles(clientFolder, "*.zip", SearchOption.TopDirectoryOnly);
            foreach (var zipFile in zipFiles)
            {
                LogUtil.Logger.Info("Validate App:" + zipFile);
                var result = ValidateWebApp(zipFile);
                if (!result)
                    RemoveInvalidFiles(clientFolder, zipFile);
            }
        }

        private static void RemoveInvalidFiles(string clientFolder, string zipFile)
        {
            try
            {
                // The directory holding the link's source file is taken as the unpacked copy and
                // deleted with its contents; an empty source path skips this step.
                var unpackedFolder = LinkFileHelper.GetSourceFile(zipFile) is var sourceFile && sourceFile.Length > 0 ? Path.GetDirectoryName(sourceFile) : null;
                if (!string.IsNullOrEmpty(unpackedFolder) && Directory.Exists(unpackedFolder))
                    Directory.Delete(unpackedFolder, true);

                LinkFileHelper.RemoveSymbolicLink(zipFile);
                // The sidecar XML link shares the zip's base name, so "ui.zip" pairs with
                // "ui.xml".
                var xmlFile = Path.Combine(clientFolder, Path.GetFileNameWithoutExtension(zipFile) + ".xml");
                if (File.Exists(xmlFile))
                    LinkFileHelper.RemoveSymbolicLink(xmlFile);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while remove invalidated files, " + e.Message);
            }
        }

        private static Dictionary<string, Version> GetLegacyFilesConfig(string subscriptionFile)
        {
            LogUtil.Logger.Info("Validate Legacy Files.");

            if (!File.Exists(subscriptionFile))
                return new Dictionary<string, Version>();

            var subscriptionContent = File.ReadAllText(subscriptionFile);

            // A rejected subscription throws, and the caller falls back to an empty map.
            if (!CvHelper.IsXmlStringTrusted(subscriptionContent, out string debugInfo))
                throw new Exception("subscription not trusted:" + subscriptionContent + ", " + debugInfo);

            var subscription = WebAppConfig.FromXml(subscriptionContent);
            return subscription.GetAllSubscriptions();
        }

        private static AppComponent GetWebAppConfig(string appPath, ref List<FileStream> fList)
        {
            var xmlFile = Path.ChangeExtension(appPath, ".xml");

            AppComponent webAppConfig = null;

            if (File.Exists(xmlFile))
            {
                var webAppConfigContent = File.ReadAllText(xmlFile);

                if (!CvHelper.IsXmlStringTrusted(webAppConfigContent, out string debugInfo))
                {
                    // An XML that fails the check throws, so the zip fails even if the legacy list
                    // holds its hash.
                    throw new Exception("app:" + appPath + " is invalid!");
                }
                // The XML stream is added to fList next to the zip's stream, so both are kept or
                // closed together.
                fList.Add(File.OpenRead(xmlFile));
                webAppConfig = Serialization<AppComponent>.FromXml(webAppConfigContent);

            }

            return webAppConfig;
        }
    }
}

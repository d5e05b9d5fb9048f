/*
 * Runs the offline update of web apps for one client and keeps the client's ui-Versions.json index
 * in step. A run first passes a switch check and a per-client AutoResetEvent that allows one run
 * per client at a time. It then reads the client's subscription and compares each app's target
 * version with the newer of the offline package version and the installed version. Newer apps are
 * downloaded through AppDownloader, other version folders are pruned, and the index is rewritten.
 * Installed versions come from where each link in the client folder points
 * (Packages/<app>/<version>/), or, for legacy zips, from a hash lookup table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.StringUtil;
using Microsoft.Win32;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline
{
    public static class UpdateManager
    {
        /// <summary>
        /// AppsLocation ends with a directory separator, so RemoveOldBundle can append to it by
        /// plain string concatenation.
        /// </summary>
        public static readonly string AppsLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lenovo", "Vantage", "WebApps") + Path.DirectorySeparatorChar;
        /// <summary>
        /// One event per client id, created signalled; WaitOne(0) takes it for a run, and the run's
        /// dispose action sets it again.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AutoResetEvent> EventDict = new ConcurrentDictionary<string, AutoResetEvent>();
        private const string VantageCoreAddinSettings = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\VantageService\AddinData\VantageCoreAddin";

        /// <summary>
        /// Per-client result of the last run: cleared at the start of each run and by the folder
        /// query, and set to true only when at least one app was downloaded.
        /// </summary>
        public static ConcurrentDictionary<string, bool> AnyUpdate { get; set; } = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Throws when updates are switched off, when another run for the same client holds the
        /// event, when the subscription can't be read, or when any download fails. A throw leaves
        /// AnyUpdate false even if earlier apps in the loop were downloaded, and the version file
        /// is not rewritten.
        /// </summary>
        public static void PerformWebAppUpdate(string clientId, Func<AppGroup, bool> groupFilter = null)
        {
            if (!ShouldUpdate(clientId))
            {
                throw new Exception("Offline Update switch is set to false, no updates will be performed.");
            }

            var wakeHandle = GetAutoResetEvent(clientId);
            // WaitOne(0) does not block; it returns false at once when another run for this client
            // holds the event.
            if (!wakeHandle.WaitOne(0))
            {
                throw new Exception($"{clientId} already updating...");
            }

            // Setting the event in a dispose action releases it on every exit from the block,
            // exceptions included, so one failed run does not lock out later runs.
            using (new DisposeAction(() => { wakeHandle.Set(); }))
            {
                LogUtil.Logger.Info("client:" + clientId + " start to download config for Updating offline resource.");
                AnyUpdate[clientId] = false;
                var apps = GetAppComponents(clientId, groupFilter);

                var updated = false;
                foreach (var app in apps)
                {
                    if (!NeedDownload(clientId, app))
                    {
                        LogUtil.Logger.Info("WebAppsUpdate: No need update " + app.FileName);
                        continue;
                    }

                    if (!AppDownloader.DownloadApp(clientId, app))
                    {
                        throw new Exception("WebAppsUpdate: Download apps: " + app.FileName + " failed.");
                    }

                    // Old version folders are removed only after the new one has been moved into
                    // place and linked.
                    RemoveOldBundle(clientId, app);
                    updated = true;
                }

                // The version file is rewritten even when nothing was downloaded, which also picks
                // up legacy cleanup done while the versions are extracted.
                UpdateVersionFile(clientId);
                if (updated)
                {
                    TimeSettings.UpdateLastUpdateTime(clientId, DateTime.Now);
                    AnyUpdate[clientId] = true;
                    LogUtil.Logger.Info("client:" + clientId + " finished download!");
                }
            }
        }

        /// <summary>
        /// Empty or missing subscription content throws. Otherwise the XML is parsed and narrowed
        /// to the apps valid for this client, optionally filtered by group.
        /// </summary>
        public static List<AppComponent> GetAppComponents(string clientId, Func<AppGroup, bool> groupFilter = null)
        {
            var subscriptionContent = new WebAppConfigFetcher(clientId).LatestSubscription;
            if (string.IsNullOrEmpty(subscriptionContent))
            {
                throw new Exception("Can not get the WebApp's latest subscription.");
            }

            var subscription = WebAppConfig.FromXml(subscriptionContent);
            return subscription.GetValidSubscription(clientId, groupFilter);
        }

        public static Version ComposeTargetVersion(AppComponent app)
        {
            try
            {
                if (app.RollbackFrom != null)
                {
                    var from = AppComponent.ExtractVersionFromString(app.RollbackFrom);
                    var revision = from.Revision + 1;
                    return new Version(from.Major, from.Minor, from.Build, revision);
                }
                else
                {
                    return AppComponent.ExtractVersionFromString(app.Version);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception when get " + app.Name + " version info." + e.Message);
            }

            return new Version("0.0.0");
        }

        /// <summary>
        /// Writes the app-name-to-version map as indented JSON to ui-Versions.json in the client
        /// folder. Exceptions, including a missing client folder, are logged and swallowed.
        /// </summary>
        public static void UpdateVersionFile(string clientId)
        {
            try
            {
                var appVersions = ExtractAppVersion(clientId);
                if (appVersions == null)
                {
                    return;
                }

                var newContent = appVersions.ToIntentedJson();
                var path = Path.Combine(AppsLocation, clientId, "ui-Versions.json");
                WriteIfChanged(newContent, path);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while update ui-Versions.json." + e.Message);
            }
        }

        /// <summary>
        /// Maps each client folder name under AppsLocation to the app versions read from the
        /// manifests in that folder. The result is empty when AppsLocation is missing, and an
        /// exception while listing any folder also leaves it empty.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> GetComponentsInfo()
        {
            Dictionary<string, Dictionary<string, string>> validatedComponents = new Dictionary<string, Dictionary<string, string>>();

            try
            {
                if (Directory.Exists(AppsLocation))
                {
                    var webapps = new DirectoryInfo(AppsLocation);

                    validatedComponents = webapps.GetDirectories().ToDictionary(it => it.Name, it => GetAppVersionsFromDir(it.FullName));
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message ?? "");
            }

            return validatedComponents;
        }

        private static Dictionary<string, string> GetAppVersionsFromDir(string clientDir)
        {
            var versions = new Dictionary<string, string>();
            foreach (var appConfigFile in Directory.GetFiles(clientDir, "*.xml", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    // Each manifest's text is checked before deserialization; rejected files are
                    // skipped with only a debug log.
                    if (!CvHelper.IsXmlStringTrusted(File.ReadAllText(appConfigFile), out var resultDescription))
                    {
                        LogUtil.Logger.Debug(resultDescription);
                        continue;
                    }

                    var msg = Serialization<AppComponent>.FromXml(File.ReadAllText(appConfigFile));
                    // Versions are normalized through ExtractVersionFromString, and a later
                    // manifest with the same Name overwrites an earlier one.
                    versions[msg.Name] = AppComponent.ExtractVersionFromString(msg.Version).ToString();
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message ?? "");
                }
            }

            return versions;
        }

        /// <summary>
        /// An unreadable or missing file counts as empty content, so it gets written. The held lock
        /// handle is released before the write and a new one is taken after it, so the file stays
        /// held open between updates. Nothing happens when the folder can't be created.
        /// </summary>
        private static void WriteIfChanged(string configContent, string filePath)
        {
            var folder = Path.GetDirectoryName(filePath);
            if (folder != null && SystemSecureFolder.CreateFolder(folder))
            {
                var lastConfigContent = string.Empty;
                try
                {
                    lastConfigContent = File.ReadAllText(filePath);
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }

                if (!lastConfigContent.Equals(configContent))
                {
                    if (File.Exists(filePath))
                    {
                        LinkFileHelper.UnLockFile(filePath);
                    }

                    File.WriteAllText(filePath, configContent);
                    LinkFileHelper.LockFile(filePath);
                }
            }
        }

        /// <summary>
        /// Only a strictly greater target counts as newer. Example: target 1.5.0 against offline
        /// 1.4.0 and installed 1.3.0 downloads, while against offline 1.5.0 it does not.
        /// </summary>
        private static bool NeedDownload(string clientId, AppComponent app)
        {
            var targetVersion = UpdateManager.ComposeTargetVersion(app);
            var offlinePackageVersion = GetOfflinePackageVersion(clientId, app.Name);
            var serverVersion = GetLocalAppVersion(clientId, app.FileName);
            var localVersion = offlinePackageVersion >= serverVersion ? offlinePackageVersion : serverVersion;

            return targetVersion > localVersion;
        }

        /// <summary>
        /// The version is first taken from the name of the folder the manifest link resolves to.
        /// Otherwise the zip's name and hash are looked up in the legacy table. Any failure,
        /// including a folder name that is not a version, gives 0.0.0.
        /// </summary>
        private static Version GetLocalAppVersion(string clientId, string appName)
        {
            try
            {
                // Example: app file "home.zip" gives the manifest link path
                // AppsLocation\clientId\home.xml.
                var localAppConfig = Path.ChangeExtension(Path.Combine(AppsLocation, clientId, appName), ".xml");
                if (File.Exists(localAppConfig))
                {
                    var sourcePath = Path.GetDirectoryName(LinkFileHelper.GetSourceFile(localAppConfig));
                    if (sourcePath != null)
                    {
                        return new Version(Path.GetFileName(sourcePath));
                    }
                }
                var zipHash = CvHelper.GetFileHash(Path.Combine(AppsLocation, clientId, appName));
                if (WebAppValidator.LegacyFilesConfig.TryGetValue(appName + "_" + zipHash, out var version))
                {
                    return version;
                }
            }
            catch
            {
            }

            return new Version("0.0.0");
        }

        /// <summary>
        /// Reads the app's version from ui-Versions.json in the client's offline package folder; no
        /// folder, no file or no entry gives 0.0.0. Malformed JSON or a bad version string is not
        /// caught here, so it ends the whole update run.
        /// </summary>
        private static Version GetOfflinePackageVersion(string clientId, string appName)
        {
            var offlineVersion = new Version("0.0.0");
            var packageFolder = OfflineFolderHelper.GetForClient(clientId);
            var uiVersionsFile = packageFolder == null ? null : Path.Combine(packageFolder, "ui-Versions.json");
            // File.Exists returns false for a null path, which also covers a client with no
            // offline package folder.
            if (!File.Exists(uiVersionsFile))
            {
                return offlineVersion;
            }

            var appsWithVersion = Serialization<Dictionary<string, string>>.FromJson(File.ReadAllText(uiVersionsFile).Trim());
            if (appsWithVersion.TryGetValue(appName, out var version))
            {
                offlineVersion = new Version(version);
            }

            return offlineVersion;
        }

        /// <summary>
        /// Updates are refused only when both conditions hold: the client's fetch server is judged
        /// an internal host, and the registry switch disables updates.
        /// </summary>
        private static bool ShouldUpdate(string clientId)
        {
            if (CvHelper.IsInternalHost(AppDownloader.GetFetchServer(clientId)) && IsUpdateDisabled())
            {
                LogUtil.Logger.Info("UpdateDisabled or InternalHost, Should not update!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The string value WebAppOfflineUpdate set to "false" (any case) disables updates. A
        /// missing, non-string or unparsable value, or any registry error, leaves updates enabled.
        /// </summary>
        private static bool IsUpdateDisabled()
        {
            try
            {
                if (!(Registry.GetValue(VantageCoreAddinSettings, "WebAppOfflineUpdate", null) is string addinKeyValue))
                {
                    return false;
                }

                var disabled = !bool.Parse(addinKeyValue);
                return disabled;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The per-name lock serializes creation of a client's event. The event is created
        /// signalled, so the first run can start at once.
        /// </summary>
        private static AutoResetEvent GetAutoResetEvent(string clientName)
        {
            lock (StringLocker.GetLockObject(clientName))
            {
                if (EventDict.TryGetValue(clientName, out var autoReset))
                {
                    return autoReset;
                }

                var ev = new AutoResetEvent(true);
                EventDict.TryAdd(clientName, ev);
                return EventDict[clientName];
            }
        }

        private static void RemoveOldBundle(string clientId, AppComponent app)
        {
            // Built with '/' separators appended to AppsLocation, which already ends with a
            // separator.
            var packageFolder = AppsLocation + "/" + clientId + "/Packages/" + app.Name + "/";
            if (!Directory.Exists(packageFolder))
            {
                return;
            }

            foreach (var d in new DirectoryInfo(packageFolder).GetDirectories())
            {
                try
                {
                    // Every version folder except the current target is deleted, including newer
                    // ones. Each failure is logged and the remaining folders are still processed.
                    var targetVersion = ComposeTargetVersion(app);
                    if (d.Name.Equals(targetVersion.ToString()))
                    {
                        continue;
                    }

                    Directory.Delete(d.FullName, true);
                    LogUtil.Logger.Info("delete unused folder: " + d.FullName);
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn("Exception while remove unused app version, Exception message: " + e.Message + ".");
                }
            }
        }

        /// <summary>
        /// For each zip in the client folder, a matching .xml link gives the version from the
        /// link's source folder name. Without that link, and only when a legacy subscription.xml
        /// exists, the version comes from the legacy hash table. If no zip needed the legacy path,
        /// the legacy package folder and subscription link are removed. A missing client folder
        /// throws to the caller.
        /// </summary>
        private static Dictionary<string, string> ExtractAppVersion(string clientId)
        {
            var appDir = Path.Combine(AppsLocation, clientId);
            var zipFiles = new DirectoryInfo(appDir).GetFiles("*.zip", SearchOption.TopDirectoryOnly);
            var appVersions = new Dictionary<string, string>();
            var legacySubscriptionFile = Path.Combine(appDir, "subscription.xml");
            var hasLegacyConfig = File.Exists(legacySubscriptionFile);
            var hasLegacyApp = false;
            foreach (var file in zipFiles)
            {
                try
                {
                    var appLocationConfig = file.FullName.Replace(".zip", ".xml");
                    if (File.Exists(appLocationConfig))
                    {
                        GetAppVersionFromSourceLocation(appLocationConfig, ref appVersions);
                    }
                    else if (hasLegacyConfig)
                    {
                        hasLegacyApp = true;
                        GetAppVersionFromLegacy(file, ref appVersions);
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn("Exception while extract app " + file.Name + " version. " + e.Message);
                }
            }

            if (!hasLegacyApp)
            {
                RemoveLegacyFiles(clientId, legacySubscriptionFile);
            }

            return appVersions;
        }

        /// <summary>
        /// The lookup key is the zip file name, "_" and the content hash; a pair not in the table
        /// adds nothing.
        /// </summary>
        private static void GetAppVersionFromLegacy(FileInfo zipFile, ref Dictionary<string, string> appVersions)
        {
            var zipHash = CvHelper.GetFileHash(zipFile.FullName);
            if (!WebAppValidator.LegacyFilesConfig.TryGetValue(zipFile.Name + "_" + zipHash, out var version))
            {
                return;
            }

            var appName = ExtractAppName(zipFile.Name);
            if (appName != null)
            {
                appVersions[appName] = version.ToString();
            }
        }

        private static void GetAppVersionFromSourceLocation(string appConfigPath, ref Dictionary<string, string> appVersions)
        {
            var sourceFile = LinkFileHelper.GetSourceFile(appConfigPath);
            var sourceFolder = Path.GetDirectoryName(sourceFile);
            if (sourceFolder == null)
            {
                return;
            }

            var dir = new DirectoryInfo(sourceFolder);
            var version = dir.Name;
            if (dir.Parent == null)
            {
                return;
            }

            var appName = dir.Parent.Name;
            appVersions[appName] = version;
        }

        private static void RemoveLegacyFiles(string clientId, string legacyConfigFile)
        {
            try
            {
                var legacyFolder = Path.Combine(AppsLocation, clientId, "Packages", "Legacy");
                if (!Directory.Exists(legacyFolder))
                {
                    return;
                }

                WebAppValidator.ReleaseLockedFolder(legacyFolder);
                Directory.Delete(legacyFolder, true);
                LinkFileHelper.RemoveSymbolicLink(legacyConfigFile);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while remove legacy files. " + e.Message);
            }
        }

        /// <summary>
        /// Takes the text after the second hyphen and before ".zip": "a-b-home.zip" gives "home"
        /// and "a-b-my-app.zip" gives "my-app". Names with fewer than two hyphens give null.
        /// </summary>
        private static string ExtractAppName(string fileName)
        {
            var rx = new Regex("[^-]+-[^-]+-(.*?)\\.zip");
            var m = rx.Match(fileName);
            if (m.Success)
            {
                return m.Groups[1].Value;
            }

            return null;
        }
    }
}
